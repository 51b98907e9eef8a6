/*
 * Mines sheet conventions from the reference drawings into observed rules on a StandardRuleSet.
 * For each scope, SheetRules counts sheets by paper size, then by scale over the sheets whose
 * scale can be read. With the scales it records each sheet's largest view extent, so that a mix of
 * scales can be read against part size. ProjectionRule pools sheets from every scope under "any".
 * In each rule, the largest group's count is the support, set against the number of items
 * considered.
 */
using System.Text.Json.Nodes;

namespace Vellafen.Drawings.Learning;

using Contracts.Ddm;
using Contracts.Standard;

/// <summary>The only step that reads the corpus: turn how finished drawings are written into a <b>candidate</b> 
/// recipe - one proposed rule per convention the references show, each carrying the figures that promoted it. The 
/// result is a proposal awaiting acceptance, human or model.</summary>
public sealed partial class RuleMiner
{
    /// <summary>
    /// Formats match only when the typeface matches case-sensitively and the character height and
    /// all three style flags are exactly equal; there is no tolerance on height.
    /// </summary>
    private static bool SameFormat(DdmTextFormat a, DdmTextFormat b) =>
        string.Equals(a.TypeFace, b.TypeFace, StringComparison.Ordinal)
        && a.CharHeightMm == b.CharHeightMm && a.Bold == b.Bold && a.Italic == b.Italic && a.Underline == b.Underline;

    private void SheetRules(StandardRuleSet set, List<MinedReference> refs)
    {
        // Per scope: the paper sizes the sheets are on, then the scales of the sheets that state one, each with the
        // largest view extent so that a mixed set can be read as a choice of scale by part size
        foreach (var scope in Scopes(refs))
        {
            var sheets = refs.Where(r => r.Scope == scope).SelectMany(r => r.Ddm.Sheets.Select(s => (Record: r.Record, Sheet: s))).ToList();

            // Sheets with no paper size are grouped under UnknownDimensionType, so they still
            // count toward the total. Sorting by descending count puts the majority first, and
            // ties keep first-seen order.
            var byPaper = sheets.GroupBy(s => s.Sheet.PaperSize ?? UnknownDimensionType, StringComparer.Ordinal).OrderByDescending(g => g.Count());

            var paperCounts = byPaper.ToList();

            // For example, three A3 sheets and one A4 sheet give "use 2 sheet sizes (A3 x3, A4
            // x1)" with a support of 3 of 4.
            set.Rules.Add(
                Observed("learn.sheet.paper", scope,
                    paperCounts.Count == 1
                        ? Cap(scope) + " drawings are on " + paperCounts[0].Key + " sheets."
                        : $"{Cap(scope)} drawings use {paperCounts.Count} sheet sizes ({string.Join(", ", paperCounts.Select(p => $"{p.Key} x{p.Count()}"))}).",
                    new JsonArray([.. paperCounts.Select(p => (JsonNode)new JsonObject { ["paperSize"] = p.Key, ["seen"] = p.Count() })]),
                    [.. sheets.Select(s => s.Record)], paperCounts[0].Count(), sheets.Count,
                    "the sheet size chosen for a new drawing", null));

            // A null numerator or denominator fails the lifted comparison, which is what makes the
            // null-forgiving Value reads below sound. A scope with no readable scale gets a paper
            // rule but no scale rule.
            var readable = sheets.Where(s => s.Sheet.ScaleNumerator > 0 && s.Sheet.ScaleDenominator > 0).ToList();
            if (readable.Count == 0)
                continue;

            var observed = readable.Select(s => (
                s.Record,
                Scale: Trim(s.Sheet.ScaleNumerator!.Value) + ":" + Trim(s.Sheet.ScaleDenominator!.Value),
                Extent: LargestViewExtentMm(s.Sheet, refs.First(r => ReferenceEquals(r.Record, s.Record)).Ddm))).ToList();

            var byScale = observed.GroupBy(s => s.Scale, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ToList();

            set.Rules.Add(
                Observed("learn.sheet.scale", scope,
                    byScale.Count == 1
                        ? Cap(scope) + " sheets are drawn at " + byScale[0].Key + "."
                        : $"{Cap(scope)} sheets use {byScale.Count} scales ({string.Join(", ", byScale.Select(g => $"{g.Key} x{g.Count()}"))}), chosen by part size.",
                    new JsonArray([.. observed.Select(s => (JsonNode)new JsonObject { ["scale"] = s.Scale, ["largestViewExtentMm"] = s.Extent, ["fingerprint"] = s.Record.Fingerprint })]),
                    [.. observed.Select(s => s.Record)], byScale[0].Count(), observed.Count,
                    "the sheet scale chosen for a new drawing",
                    byScale.Count > 1 ? "largest view extent" : null));
        }
    }

    private void ProjectionRule(StandardRuleSet set, List<MinedReference> refs)
    {
        // Sheets that do not state an angle are skipped; true reads as first angle and false as
        // third.
        var observed = refs.SelectMany(r => r.Ddm.Sheets.Where(sheet => sheet.FirstAngle.HasValue)
            .Select(sheet => (Record: r.Record, Angle: sheet.FirstAngle.GetValueOrDefault() ? "first" : "third"))).ToList();

        if (observed.Count == 0)
            return;

        var byAngle = observed.GroupBy(a => a.Angle, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ToList();

        set.Rules.Add(
            Observed("learn.sheet.projection", "any",
                byAngle.Count == 1
                    ? "Views are projected in " + byAngle[0].Key + " angle, whatever the part."
                    : $"The references use both projection angles; {byAngle[0].Key} on {byAngle[0].Count()} of {observed.Count} sheets.",
                JsonValue.Create(byAngle[0].Key)!, [.. observed.Select(a => a.Record).Distinct()], byAngle[0].Count(), observed.Count,
                "which side of the front view a projected view is drawn on", null));
    }

    private static double? LargestViewExtentMm(DdmSheet sheet, DrawingDocumentModel ddm)
    {
        // The extent is the larger of the bounding box's width and height, taken from elements 2−0
        // and 3−1. Only views on this sheet whose polylines were decoded and have a box are
        // counted.
        var extents = ddm.Views.Where(v => v.Sheet == sheet.Id && v.Polylines is { Decoded: true, BboxView: not null })
            .Select(v => Math.Max(v.Polylines!.BboxView![2] - v.Polylines.BboxView[0], v.Polylines.BboxView[3] - v.Polylines.BboxView[1]) * MetresToMm).ToList();

        // The result is null when no view qualifies; otherwise it is the largest extent rounded to
        // 0.1 mm.
        return extents.Count == 0 ? null : Math.Round(extents.Max(), 1);
    }
}
