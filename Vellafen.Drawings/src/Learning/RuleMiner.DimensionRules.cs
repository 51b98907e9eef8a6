using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Learning;

public sealed partial class RuleMiner
{
    /// <summary>
    /// How dimensions are made, per scope - whether they are drawn on the sheet or imported from
    /// the model, which dimension type each feature kind gets in each view, how many dimensions
    /// each view carries and how far from the geometry the rows sit - and, across all drawings,
    /// how high the dimension text is. Each habit is recorded with its support rather than
    /// deciding which style is right.
    /// </summary>
    private void DimensionRules(StandardRuleSet set, List<MinedReference> refs)
    {
        foreach (var scope in Scopes(refs))
        {
            var inScope = refs.Where(r => r.Scope == scope).ToList();
            var dims = inScope.SelectMany(r => r.Ddm.Dimensions.Select(d => (r.Record, r.Ddm, d))).ToList();
            // A scope with no dimensions is skipped entirely, including its reference-scheme
            // rules. This also keeps the per-drawing averages below from being computed for a
            // scope with nothing to count.
            if (dims.Count == 0)
            {
                continue;
            }

            // Whether dimensions are drawn on the sheet or imported from the model is a style
            // choice, so it is learned rather than required.
            int authored = dims.Count(d => DdmAttachmentStatus.NamesAnEntity(d.Item3.AttachmentStatus));
            // Any status that is neither an entity name nor "model_item" is counted under "other".
            // That way authored, imported and other always add up to the total number of
            // dimensions.
            int imported = dims.Count(d => d.Item3.AttachmentStatus == "model_item");
            set.Rules.Add(Observed("learn.dimensions.authoring", scope,
                imported > authored
                    ? $"{Cap(scope)} drawings mostly import model dimensions ({imported} imported, {authored} drawn on the sheet)."
                    : $"{Cap(scope)} drawings mostly carry dimensions drawn on the sheet ({authored} drawn, {imported} imported).",
                new JsonObject
                {
                    ["authored"] = authored, ["modelItems"] = imported,
                    ["other"] = dims.Count - authored - imported
                },
                inScope.Select(r => r.Record), inScope.Count, inScope.Count,
                "whether dimensions are authored on geometry or imported from the model"));

            // Dimensions whose feature class is null are dropped here, so "dimensions" counts only
            // classified features. Feature groups are ordered from the most dimensions to the
            // fewest.
            var byFeature = dims
                .Select(d => (d.Record, FeatureClass(d.Item3), d.Item3.Type, RoleOf(d)))
                .Where(x => x.Item2 != null)
                .GroupBy(x => x.Item2!, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count())
                .Select(g => (JsonNode)new JsonObject
                {
                    // A dimension with no type is counted under UnknownDimensionType, so the
                    // byType counts always sum to the group's dimension count.
                    ["featureType"] = g.Key,
                    ["dimensions"] = g.Count(),
                    ["references"] = g.Select(x => x.Record).Distinct().Count(),
                    ["byType"] = new JsonObject(g.GroupBy(x => x.Item3 ?? UnknownDimensionType, StringComparer.Ordinal)
                        .OrderByDescending(t => t.Count())
                        .Select(t => new KeyValuePair<string, JsonNode?>(t.Key, t.Count()))),
                    ["byView"] = new JsonObject(g.GroupBy(x => x.Item4, StringComparer.Ordinal)
                        .OrderByDescending(t => t.Count())
                        .Select(t => new KeyValuePair<string, JsonNode?>(t.Key, t.Count())))
                })
                .ToArray();

            if (byFeature.Length > 0)
            {
                set.Rules.Add(Observed("learn.dimensions.habits", scope,
                    $"How {scope} features are dimensioned, by feature type ({byFeature.Length} feature types seen).",
                    new JsonArray(byFeature), inScope.Select(r => r.Record), inScope.Count, inScope.Count,
                    "which dimension type is used for each feature kind and in which view"));
            }

            var perView = dims
                .Select(d => (d.Record, RoleOf(d)))
                .GroupBy(x => x.Item2, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count())
                .Select(g => (JsonNode)new JsonObject
                {
                    ["view"] = g.Key,
                    ["dimensions"] = g.Count(),
                    ["perDrawing"] = System.Math.Round(g.Count() / (double)inScope.Count, 2)
                })
                .ToArray();
            set.Rules.Add(Observed("learn.dimensions.perView", scope,
                $"{Cap(scope)} drawings carry {System.Math.Round(dims.Count / (double)inScope.Count, 1)} dimensions per drawing.",
                new JsonArray(perView), inScope.Select(r => r.Record), inScope.Count, inScope.Count,
                "how many dimensions each view usually carries"));

            // Offset from the geometry it measures, in millimetres: the first row's offset and
            // the per row pitch.
            var offsets = dims
                .Select(d => FirstOffsetMm(d.Item3, d.Item2))
                .Where(o => o.HasValue)
                .Select(o => o!.Value)
                .ToList();
            // Offsets come only from dimensions where FirstOffsetMm returns a value. If none do,
            // the offsets rule is left out for this scope.
            if (offsets.Count > 0)
            {
                // Distinct before differencing, and after rounding, so equal offsets count once
                // and the zeros between them do not drag the pitch down.
                var distinct = offsets.Select(o => System.Math.Round(o, 0)).Distinct().OrderBy(o => o).ToList();
                // Only steps from 4 to 20 mm count as row pitch. Smaller gaps are treated as
                // rounding noise, larger ones as unrelated offsets. For example, distinct offsets
                // 8, 10, 18, 40 give gaps 2, 8, 22, and only 8 is kept.
                var pitch = distinct.Zip(distinct.Skip(1), (a, b) => b - a).Where(p => p is >= 4 and <= 20).ToList();
                set.Rules.Add(Observed("learn.dimensions.offsets", scope,
                    $"The first dimension row sits about {System.Math.Round(Percentile(offsets, 0.25), 1)} mm from the geometry"
                    + (pitch.Count > 0
                        ? $" and rows are about {System.Math.Round(Percentile(pitch, 0.5), 1)} mm apart"
                        : "") + ".",
                    new JsonObject { ["firstOffsetMm"] = Stats(offsets), ["pitchMm"] = pitch.Count > 0 ? Stats(pitch) : null },
                    inScope.Select(r => r.Record), inScope.Count, inScope.Count,
                    "how far from the geometry dimensions are placed"));
            }

            // This runs only for scopes that have at least one dimension.
            ReferenceSchemeRules(set, scope, inScope);
        }

        // Text height is learned across all scopes at once, not per scope. Only texts with a
        // positive height are used, so missing or zero heights never lower the result.
        var heights = refs.SelectMany(r => r.Ddm.Dimensions
            .SelectMany(d => d.DisplayData?.Texts ?? new List<DdmDisplayText>())
            .Where(t => t.HeightM is > 0)
            .Select(t => (r.Record, System.Math.Round(t.HeightM!.Value * MetresToMm, 2))))
            .ToList();
        if (heights.Count > 0)
        {
            // Heights are grouped by their value rounded to 0.01 mm, so tiny float differences
            // fall into one group. The most common height is the one reported, and up to three
            // runners-up are listed.
            var top = heights.GroupBy(h => h.Item2).OrderByDescending(g => g.Count()).ToList();
            set.Rules.Add(Observed("learn.dimensions.textHeightMm", "any",
                $"Dimension text is {top[0].Key} mm high" + (top.Count > 1
                    ? $" ({top[0].Count()} of {heights.Count} texts; also {string.Join(", ", top.Skip(1).Take(3).Select(g => $"{g.Key} mm x{g.Count()}"))})"
                    : "") + ".",
                JsonValue.Create(top[0].Key), heights.Select(h => h.Record).Distinct(),
                top[0].Select(h => h.Record).Distinct().Count(), refs.Count, "the height of every dimension text"));
        }
    }
}
