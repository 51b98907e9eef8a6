using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// Summarizes what the references show into candidate rules.
/// </summary>
public sealed partial class RuleMiner
{
    // Dimension text: how values, units, precision and trailing text are written on a new view

    /// <summary>
    /// Works out how the dimension text of the references is written and proposes it as that
    /// scope's dimension-text rule.
    /// </summary>
    /// <remarks>
    /// Every figure carries the number of dimensions and references it was counted over.
    /// </remarks>
    private void ReferenceSchemeRules(StandardRuleSet set, string scope, List<MinedReference> refs)
    {
        List<ReadDimension> dims = refs.SelectMany(r => r.Ddm.Dimensions.Select(d => new ReadDimension(r.Record, r.Ddm, d, DimensionText.Read(d.DisplayText)))).ToList();
        // Returning here with no dimensions adds no rule and no diagnostic for this scope.
        if (dims.Count == 0)
        {
            return;
        }

        // The display unit is the median ratio of measured value to the value read; texts that
        // do not agree with it are left out of the precision counts.
        List<double> scales = dims.Where(r => r.Reading.IsReadable && r.Dim.SystemValueMm is double value && value > 0)
            .Select(r => r.Dim.SystemValueMm!.Value / r.Reading.Value!.Value).ToList();
        // With no readable positive measurement the unit is 0, and Agrees is then judged against
        // 0. The median keeps a few misread texts from moving the unit: readings whose ratios are
        // 25.4, 25.4 and 1 give 25.4. The result is rounded to four places.
        double millimetresPerUnit = scales.Count == 0 ? 0 : Math.Round(Percentile(scales, 0.5), 4);
        // Only texts that agree with the unit feed the precision and style counts below. Reference
        // counts, unit marks, kinds and suffix classes still use every dimension.
        List<ReadDimension> read = dims.Where(r => r.Agrees(millimetresPerUnit)).ToList();
        if (read.Count < dims.Count)
        {
            set.Diagnostics.Add($"{dims.Count - read.Count} of {dims.Count} {scope} dimension texts " +
                $"did not read back as the value the host measured, so their precision was not counted");
        }

        // IsReference is nullable, so an unknown value is not counted as a reference dimension.
        List<ReadDimension> references = dims.Where(r => r.Dim.IsReference == true).ToList();
        List<ReadDimension> withUnit = dims.Where(r => r.Reading.UnitSymbol is not null).ToList();
        // A fraction reading counts only when its denominator is positive. The largest denominator
        // seen becomes the finest precision, so readings of 1/8 and 1/64 give 1/64.
        List<ReadDimension> fractions = read.Where(r => r.Reading.Denominator is > 0).ToList();
        // Decimal places count only for readings that are not fractions, so a text never adds to
        // both precisions.
        List<ReadDimension> decimals = read.Where(r => r.Reading.Denominator is null && r.Reading.Decimals is not null).ToList();
        // Styles are ordered by how often they occur. The first one is the proposed style, and
        // ties keep their first-seen order.
        List<IGrouping<string, ReadDimension>> styles = read.GroupBy(r => r.Reading.Style, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count()).ToList();

        // The unit mark reported is the one on the first dimension that carries a mark, not the
        // most common one.
        set.Rules.Add(Observed(
            "learn.dimensions.reference_scheme", scope,
            $"{references.Count} of {dims.Count} dimensions are reference dimensions" +
            $"; {(styles.Count == 0 ? "no dimension text read back as its measured value" : $"their text is written as {styles[0].Key}")}" +
            (fractions.Count > 0 ? $" down to 1/{fractions.Max(r => r.Reading.Denominator)}" : "") +
            (withUnit.Count > 0 ? $", carrying the {withUnit[0].Reading.UnitSymbol} unit mark" : "") + ".",
            new JsonObject
            {
                ["kinds"] = new JsonArray(dims.GroupBy(r => r.Dim.Type ?? UnknownDimensionType, StringComparer.Ordinal).OrderByDescending(g => g.Count()).Select(g => (JsonNode)new JsonObject
                {
                    ["kind"] = g.Key,
                    ["seen"] = g.Count(),
                    ["reference"] = g.Count(r => r.Dim.IsReference == true),
                    ["driven"] = g.Count(r => r.Dim.IsDriven == true)
                }).ToArray()),
                ["referenceParenthesis"] = new JsonObject
                {
                    ["shown"] = references.Count(r => r.Dim.ShowParenthesis == true),
                    ["ofReferenceDimensions"] = references.Count
                },
                ["unitsOverride"] = new JsonObject
                {
                    ["documentUnit"] = refs.Select(r => r.Ddm.Document.LinearUnit).FirstOrDefault(u => !string.IsNullOrEmpty(u)),
                    ["symbol"] = withUnit.Count == 0 ? null : withUnit[0].Reading.UnitSymbol,
                    ["symbolShown"] = withUnit.Count,
                    ["of"] = dims.Count,
                    ["millimetresPerDisplayUnit"] = millimetresPerUnit
                },
                ["precision"] = new JsonObject
                {
                    ["style"] = styles.Count == 0 ? "unreadable" : styles[0].Key,
                    ["denominator"] = fractions.Count == 0 ? (JsonNode?)null : fractions.Max(r => r.Reading.Denominator),
                    ["decimals"] = decimals.Count == 0 ? (JsonNode?)null : decimals.Max(r => r.Reading.Decimals),
                    ["validated"] = read.Count,
                    ["of"] = dims.Count
                },
                ["suffixClasses"] = new JsonArray(dims.GroupBy(r => r.Reading.SuffixClass, StringComparer.Ordinal).OrderByDescending(g => g.Count()).Select(g => (JsonNode)new JsonObject
                {
                    ["class"] = g.Key,
                    ["seen"] = g.Count(),
                    // Anything that reads as prose is part of the content, not of its type.
                    ["partSpecific"] = g.Key == "prose",
                    ["abbreviations"] = new JsonArray(g.SelectMany(r => r.Reading.Abbreviations)
                        .Distinct(StringComparer.Ordinal).OrderBy(a => a, StringComparer.Ordinal).Select(a => (JsonNode?)JsonValue.Create(a)).ToArray())
                }).ToArray()),
                ["viewRoles"] = new JsonArray(dims.GroupBy(RoleOfReading, StringComparer.Ordinal).OrderByDescending(g => g.Count()).Select(g => (JsonNode)new JsonObject
                {
                    ["role"] = g.Key,
                    ["dimensions"] = g.Count()
                }).ToArray())
            },
            dims.Select(r => r.Record), dims.Select(r => r.Record).Distinct().Count(), refs.Count,
            "how a dimension's value, units, precision and trailing text are written on a new drawing"));
    }

    /// <summary>
    /// This finds the view by name. If the name matches no view in the same document, the bare view
    /// name is used as the role.
    /// </summary>
    private static string RoleOfReading(ReadDimension reading)
    {
        DdmView? view = reading.Ddm.Views.FirstOrDefault(v => v.Name == reading.Dim.View);
        return view is null ? reading.Dim.View : DdmViewRoles.RoleOf(view, reading.Ddm);
    }

    // Tables, from those the reference recorded

    /// <summary>
    /// Proposes the table-type and bill-of-materials rules for each scope of the references.
    /// </summary>
    private void TableRules(StandardRuleSet set, List<MinedReference> allRefs)
    {
        // Each scope is mined only from its own references, so one scope's counts never mix with
        // another's.
        foreach (string scope in Scopes(allRefs))
        {
            List<MinedReference> refs = allRefs.Where(r => r.Scope == scope).ToList();
            TableTypeRules(set, scope, refs);
            BomRules(set, scope, refs);
        }
    }
}
