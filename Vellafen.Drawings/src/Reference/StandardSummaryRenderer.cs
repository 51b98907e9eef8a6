using System.Text;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Renders the <b>plain-English digest</b> of a learned standard — the short answer shown right
/// after "Learn my standard".
///
/// <para>Technical users can read JSON; everyone else should not have to. The digest is the
/// same <see cref="CompanyDrawingStandard"/> rendered as sentences and short lists: what was
/// learned, from which sheets, which references failed, what changes between drawing
/// families, and how many notes still need human review.</para>
/// </summary>
public static class StandardSummaryRenderer
{
    /// <summary>A designation is a short phrase of at most this many words. Only such a phrase
    /// is named as "the stated standard".</summary>
    private const int DesignationWords = 6;

    # region The short answer

    /// <summary>The top summary shown right after learning.</summary>
    public static string RenderShort(CompanyDrawingStandard std)
    {
        ArgumentNullException.ThrowIfNull(std);

        // The empty message is shown only when neither a pattern nor a counted reference exists; a
        // standard with failed references but no patterns still gets the full digest so the
        // failures are named.
        if (std.SourcePatterns.Count == 0 && std.CreatedFromReferenceCount == 0)
            return
                "No drawing patterns could be extracted from the attached files. Attach a " +
                ".SLDDRW drawing or a PDF of one — parts and assemblies alone carry no " +
                "drawing conventions, and .DWG/.DXF cannot be read.";

        var sb = new StringBuilder();
        sb.AppendLine(
            $"**Learned your drawing standard** from {std.CreatedFromReferenceCount} " +
            $"reference drawing(s).");

        // Every failed reference is named, never stopping at the first failure — naming one
        // and eliding that the rest went wrong too is how "partial" started to read like "worked".
        var failed = std.FailedReferences;
        // A null list and an empty one both skip the warning block.
        if (failed is { Count: > 0 })
        {
            // Every failed reference is joined into one list, so two failures read as "a, b"
            // rather than only the first.
            var names = string.Join(", ", failed.Select(f => f.Reference));
            sb.AppendLine();
            sb.AppendLine(
                $"> ⚠ {failed.Count} reference(s) were not learned: {names}. Nothing " +
                $"drawn from this standard uses them; retry each one from Settings > " +
                $"Drawing standards.");
        }

        // Without drawing corroboration a note rule does not constrain output, so the
        // summary must not present the note list as if it were obeyed — it is observations.
        var notice = NoteClassifier.UncorroboratedNotice(
            std.Common.Notes.Count(n => string.Equals(n.Scope, "part_specific", StringComparison.Ordinal)),
            std.CreatedFromReferenceCount);
        // A null notice means there is nothing to warn about, so no blank quote line is written.
        if (notice is not null)
        {
            sb.AppendLine();
            sb.AppendLine($"> {notice}");
        }

        var conventions = DescribeConventions(std.Common);
        if (conventions.Count > 0)
        {
            sb.AppendLine();
            foreach (var line in conventions) sb.AppendLine($"- {line}");
        }

        // One line per reference sheet — dedup happens before a count can be reported.
        foreach (var group in std.SourcePatterns.GroupBy(p => p.Fingerprint))
        {
            var taughtBy = LearnedReferences.SheetsTaughtBy(group.ToList());
            // A group that taught no sheet type is left out rather than listed as "learned from"
            // nothing.
            if (taughtBy is not { Count: > 0 }) continue;

            // Every pattern in the group shares the fingerprint, so the first one's reference
            // names the group.
            var pat = group.First();
            sb.AppendLine($"- {pat.Reference}: learned from {LearnedSheetType.SaidTogether(taughtBy)}");
        }

        foreach (var (partType, rule) in std.PartTypeRules)
        {
            // A family with nothing learned about its views gets no line at all.
            var views = DescribeViews(rule);
            if (views is not null)
                sb.AppendLine($"- {FamilyLabel(partType)}: {views}");
        }

        var notes = std.Common.Notes;
        if (notes.Count > 0)
        {
            // The review count is appended only when it is non-zero, so "(0 with wording…)" never
            // appears.
            var review = notes.Count(n => n.NeedsHumanReview);
            sb.AppendLine(
                $"- {notes.Count} standard note(s) captured" +
                (review > 0 ? $" ({review} with wording that needs your review)" : ""));
        }

        sb.AppendLine();
        sb.AppendLine("_Ask \"what did you learn?\" anytime for the full breakdown._");
        // TrimEnd drops the final newline from the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    private static List<string> DescribeConventions(CommonRules common)
    {
        var lines = new List<string>();

        var wording = new List<string>();
        var standard = NamedStandard(common.Standard?.Value?.ToString());
        if (standard is not null) wording.Add(standard);

        // Supplied.Text screens the raw value; null means no projection is reported.
        var projection = Supplied.Text(common.Projection?.Value?.ToString());
        // Underscores become spaces, so for example "third_angle" reads "third angle projection".
        if (projection is not null) wording.Add(Friendly(projection.Trim()) + " projection");

        var units = Supplied.Text(common.Units?.Value?.ToString());
        if (units is not null) wording.Add("dimensions in " + UnitsNamed(units.Trim()));

        if (wording.Count > 0)
            lines.Add("Conventions: " + string.Join(", ", wording));

        var policy = common.LayoutPolicy;
        var layout = new List<string>();
        // Orientation may be blank; the Trim removes the trailing space, so "A3 " plus " sheets"
        // becomes "A3 sheets".
        if (!string.IsNullOrWhiteSpace(policy?.SheetSizeClass))
            layout.Add($"{policy!.SheetSizeClass} {policy.Orientation}".Trim() + " sheets");
        if (!string.IsNullOrWhiteSpace(policy?.IsoCorner))
            layout.Add($"isometric at {policy!.IsoCorner!.Replace('_', ' ')}");
        if (layout.Count > 0)
            lines.Add("Layout: " + string.Join(", ", layout));

        // A null TitleBlockFields counts as zero fields, and the title-block line is skipped.
        var tb = common.TitleBlockFields?.Values.Count ?? 0;
        if (tb > 0)
            lines.Add(
                $"Title block: {tb} field(s) recognized" +
                (common.TitleBlockAmbiguousFields.Count > 0
                    ? $" ({common.TitleBlockAmbiguousFields.Count} ambiguous — needs review)"
                    : ""));

        var note = common.Typography?.NoteFont;
        // A note font with a blank typeface is not reported.
        if (note is not null && !string.IsNullOrWhiteSpace(note.TypeFace))
            lines.Add($"Text style: {note.TypeFace}");

        // Style returns null for a style it has no words for, and then no arrow line is written.
        var arrows = DimensionArrowWords.Style(common.DimensionPolicy?.Arrows?.Style);
        if (arrows is not null) lines.Add($"Arrows: {arrows}");

        return lines;
    }

    /// <summary>What one part family's drawings contain, or <c>null</c> when nothing was
    /// learned about it.</summary>
    private static string? DescribeViews(PartTypeRule rule)
    {
        // ViewPolicy takes precedence; RequiredViews is consulted only when ViewPolicy is empty.
        if (rule.ViewPolicy.Count > 0)
        {
            var roles = rule.ViewPolicy
                .Select(v => v.Required ? Friendly(v.Role) : $"{Friendly(v.Role)} (when needed)")
                .ToList();
            return string.Join(", ", roles);
        }
        if (rule.RequiredViews.Count > 0)
            return string.Join(", ", rule.RequiredViews.Select(Friendly));
        return null;
    }

    #endregion

    # region Internals

    /// <summary>
    /// The learned standard's wording when it reads as the name of a standard: one that
    /// <c>PlanMetaBuilder.StatedStandard</c> accepts, short, and not clause-shaped.
    /// </summary>
    private static string? NamedStandard(string? value)
    {
        var wording = Supplied.Text(value)?.Trim();
        if (wording is null) return null;

        // A designation is a short phrase; anything clause-shaped ("Unless otherwise
        // specified, dimensions…") or sentence-sized is wording for a standard's page, not
        // the name of one.
        if (PlanMetaBuilder.StatedStandard(wording) is null || Clause.IsMatch(wording) ||
            wording.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > DesignationWords)
            return null;
        return wording;
    }

    /// <summary>A recognized unit as its canonical token, and an unrecognized token echoed
    /// verbatim — a learned value is wording to show, not one this vocabulary merely failed
    /// to spell.</summary>
    private static string UnitsNamed(string units)
    {
        var medium = LinearUnitVocabulary.Canonical(units);
        // An unrecognized unit is shown as the learned text, not replaced by a placeholder.
        return medium == LinearUnitKind.Unknown ? units : LinearUnitVocabulary.Token(medium);
    }

    /// <summary>A clause, or a span of sentences rather than a designation.</summary>
    private static readonly Regex Clause = new(@";|:(\s|$)");

    /// <summary>The display label of a part family, or its token in words when no label is
    /// known.</summary>
    private static string FamilyLabel(string partType)
    {
        // The lookup ignores case, so "Machined" finds "Machined parts"; a family missing from the
        // table falls back to its token with underscores as spaces.
        return FamilyLabels.TryGetValue(partType, out var label) ? label : Friendly(partType);
    }
    #endregion

    private static readonly IReadOnlyDictionary<string, string> FamilyLabels =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["machined"] = "Machined parts",
            ["sheet_metal"] = "Sheet metal parts",
            ["weldment"] = "Weldment parts",
            ["molded"] = "Moulded parts",
            ["casting"] = "Cast parts",
            ["assembly"] = "Assemblies",
            ["assembly/weldment"] = "Welded assemblies",
            ["assembly/exploded"] = "Exploded assemblies",
        };

    private static string Friendly(string? token) =>
        string.IsNullOrWhiteSpace(token) ? token! : token.Replace('_', ' ');
}
