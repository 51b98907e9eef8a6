/*
 * Builds one newline-joined text block that summarizes a part model. It opens with a header naming
 * the file and document type. Optional lines follow for the model's identity, annotation sources,
 * sheet-metal k-factor, flat blank, weldment cut list, custom properties and geometry digest. Each
 * line appears only when its data is present and non-empty, so a bare summary renders as the
 * header alone. Render drives the order, and the two private helpers each format one line for it.
 */
using System.Globalization;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Model;

/// <summary>
/// The part model summary rendered for the model authoring an answer from it.
/// </summary>
public static class ModelAnswerFacts
{
    /// <summary>The custom properties a model summary lists before counting what it leaves out.</summary>
    public const int MaxCustomProperties = 12;

    /// <summary>The cut-list items a model summary describes before counting what it leaves out.</summary>
    public const int MaxCutListItems = 12;

    /// <summary>
    /// The model summary block, or the empty string where there is no summary to say.
    /// </summary>
    public static string Render(ModelContextSummary model)
    {
        // A null summary gives the empty string, not a header, so a caller can append the result
        // without a check.
        if (model == null)
        {
            return "";
        }
        var lines = new List<string> { $"MODEL {model.File} ({model.DocType})" };
        var identity = new List<string>();
        var material = model.Material;
        if (material is { Length: > 0 })
        {
            identity.Add($"material " + material);
        }
        var unit = model.LinearUnit;
        if (unit is { Length: > 0 })
        {
            identity.Add($"document unit " + unit);
        }
        if (model.Configurations.Count > 0)
        {
            identity.Add($"configurations " + string.Join(", ", model.Configurations));
        }
        var flatConfig = model.FlatPatternConfigName;
        if (flatConfig is { Length: > 0 })
        {
            identity.Add($"flat pattern config " + flatConfig);
        }
        var mirrorOf = model.MirrorOf;
        if (mirrorOf is { Length: > 0 })
        {
            identity.Add($"mirror of " + mirrorOf);
        }
        // The identity facts share one comma-joined line in the fixed order above, and the line is
        // left out when none of them is set.
        if (identity.Count > 0)
        {
            lines.Add(string.Join(", ", identity));
        }
        if (model.DimensionCandidates is { } candidates)
        {
            lines.Add(RenderCandidates(candidates));
        }
        // The line needs both an inventory and a k-factor, so a bend count without a k-factor is
        // never shown. With "0.####" and the invariant culture, 0.333333 prints as "0.3333" and
        // 0.5 as "0.5", always with a point.
        if (model.Inventory is { } inventory && inventory.KFactor is { } kFactor)
        {
            lines.Add(
                $"sheet metal k-factor " + kFactor.ToString("0.####", CultureInfo.InvariantCulture)
                                         + $", {inventory.BendCount} bend(s)");
        }
        // Only a two-element array is rendered, and a blank of any other length is dropped without
        // a word.
        if (model.FlatBlankMm is { Length: 2 } blank)
        {
            lines.Add("flat blank " + FlatBlank.Said(blank));
        }
        if (model.Weldment is { } weldment && weldment.CutList.Count > 0)
        {
            // With 15 items, this line describes the first 12 and says "CUT LIST 15 item(s)". The
            // next line adds "CUT LIST 3 further item(s) not listed". The structural-member count
            // rides on the first line.
            lines.Add(
                $"CUT LIST {weldment.CutList.Count} item(s): "
                + string.Join("; ", weldment.CutList.Take(MaxCutListItems).Select(RenderCutListItem))
                + (weldment.Members.Count > 0 ? $"; {weldment.Members.Count} structural member(s)" : ""));
            if (weldment.CutList.Count > MaxCutListItems)
            {
                lines.Add($"CUT LIST {weldment.CutList.Count - MaxCutListItems} further item(s) not listed");
            }
        }
        if (model.CustomProperties.Count > 0)
        {
            // Properties print as key=value in the collection's own order, and only the first
            // twelve are shown.
            var shown = string.Join("; ",
                model.CustomProperties.Take(MaxCustomProperties).Select(p => p.Key + "=" + p.Value));
            lines.Add("PROPERTIES " + shown);
            if (model.CustomProperties.Count > MaxCustomProperties)
            {
                lines.Add($"PROPERTIES {model.CustomProperties.Count - MaxCustomProperties} further properties not listed");
            }
        }
        var digest = model.GeometryDigest;
        if (digest is { Length: > 0 })
        {
            lines.Add(digest);
        }
        // Lines are joined by "\n" with no trailing newline.
        return string.Join("\n", lines);
    }

    /// <summary>One cut-list item: name, body count, description and length where given.</summary>
    private static string RenderCutListItem(CutListItem item)
    {
        var name = item.Name;
        // A null body count drops the " x" suffix, so "Plate" with 2 bodies, description "10 mm"
        // and an empty length renders "Plate x2 10 mm".
        var bodies = item.Bodies is { } count ? $" x{count}" : "";
        var description = item.Description;
        var detail = description is { Length: > 0 } ? " " + description : "";
        var length = item.Length;
        return name + bodies + detail + (length is { Length: > 0 } ? " length " + length : "");
    }

    private static string RenderCandidates(DimensionCandidates candidates)
    {
        // The model and marked counts are always stated, even at zero, while the other four appear
        // only when positive.
        var parts = new List<string>
        {
            $"{candidates.ModelDimensionCount} model dimensions",
            $"{candidates.MarkedForDrawingCount} marked for drawing"
        };
        if (candidates.TolerancedDimensionCount > 0)
        {
            parts.Add($"{candidates.TolerancedDimensionCount} toleranced");
        }
        if (candidates.GeometricToleranceCount > 0)
        {
            parts.Add($"{candidates.GeometricToleranceCount} geometric tolerances");
        }
        if (candidates.DatumCount > 0)
        {
            parts.Add($"{candidates.DatumCount} datums");
        }
        if (candidates.SurfaceFinishSymbolCount > 0)
        {
            parts.Add($"{candidates.SurfaceFinishSymbolCount} surface finish symbols");
        }
        return "ANNOTATION SOURCES " + string.Join(", ", parts);
    }
}
