/*
 * Mines view-layout conventions from reference drawings, measuring bounding boxes read as [minX,
 * minY, maxX, maxY] in metres and converted with MetresToMm. For each sheet that has a front view,
 * LayoutRules records the gaps between the front view and the side and top/bottom views, each
 * view's centre offset from the front view, view extents relative to the largest view, the
 * isometric view's nearest sheet corner and margins, and the front view's centre as a fraction of
 * the sheet. From these samples it adds one observed rule. OffsetPerRole and GapPerRole summarise
 * the samples per role, with keys in ordinal order.
 */
using System.Text.Json.Nodes;

using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Learning;

public sealed partial class RuleMiner
{
    private void LayoutRules(StandardRuleSet set, string? scope, List<MinedReference> inScope)
    {
        var gapFromFront = new List<(ReferenceRecord R, string Role, double Mm)>();
        var gapToTop = new List<(ReferenceRecord R, string Role, double Mm)>();
        var cornerOffsets = new List<(ReferenceRecord R, string Corner, double[] OffsetMm)>();
        var frontCentreFraction = new List<(ReferenceRecord R, double[] Centre)>();
        var offsetsFromFrontMm = new List<(ReferenceRecord R, string Role, double[] OffsetMm)>();
        var extentsOfSpan = new List<(ReferenceRecord R, string Role, double[] Extent)>();

        foreach (var (r, ddm, _) in inScope)
        {
            foreach (var sheet in ddm.Sheets)
            {
                // Views without decoded polylines or a sheet bounding box are dropped here, so
                // they count toward no sample, including the front lookup.
                var views = ddm.Views.Where(v => v.Sheet == sheet.Id && v.Polylines is { Decoded: true, BboxSheetM: not null }).ToList();

                // If several views classify as front, the first in list order is used; a sheet
                // with none contributes nothing, not even a front-centre fraction.
                var front = views.FirstOrDefault(v => ViewRole(v, ddm) == "front");
                if (front is null) continue;
                var fb = front.Polylines.BboxSheetM!;
                // The span is the longest box side across all views on the sheet, not just the
                // front view; a 0.2 by 0.15 m box gives 200 mm. With no boxes it is 0, which
                // suppresses extent samples below.
                var frontSpan = views.Select(v => v.Polylines?.BboxView).Where(box => box is not null && box.Length >= 4)
                    .Select(box => Math.Max(box![2] - box[0], box[3] - box[1]) * MetresToMm).DefaultIfEmpty(0).Max();

                foreach (var v in views)
                {
                    var role = LayoutRole(v, ddm);
                    var b = v.Polylines!.BboxSheetM!;
                    // The gap is measured between facing edges, e.g. the right view's left edge at
                    // 0.27 m minus the front's right edge at 0.25 m gives 20.0 mm; Abs makes
                    // overlaps count as positive.
                    if (role is "right" or "left")
                        gapFromFront.Add((r, role, Math.Round(Math.Abs((role == "right" ? b[0] - fb[2] : fb[0] - b[2])) * MetresToMm, 1)));
                    if (role is "top" or "bottom")
                        gapToTop.Add((r, role, Math.Round(Math.Abs((role == "top" ? b[1] - fb[3] : fb[1] - b[3])) * MetresToMm, 1)));
                    if (role is { Length: > 0 } && frontSpan > 0)
                    {
                        var vb = v.Polylines?.BboxView;
                        if (vb is not null && vb.Length >= 4)
                            extentsOfSpan.Add((r, role, [Math.Round((vb[2] - vb[0]) * MetresToMm / frontSpan, 4), Math.Round((vb[3] - vb[1]) * MetresToMm / frontSpan, 4)]));
                    }
                    // Halving the difference of edge sums gives the difference between the two box
                    // centres, in mm.
                    if (role is { Length: > 0 } && role != "front" && !ReferenceEquals(v, front))
                        offsetsFromFrontMm.Add((r, role, [
                            Math.Round(((b[0] + b[2]) - (fb[0] + fb[2])) / 2 * MetresToMm, 1),
                            Math.Round(((b[1] + b[3]) - (fb[1] + fb[3])) / 2 * MetresToMm, 1)]));
                    // The corner is chosen by which half of the sheet holds the box centre, and
                    // the margins are taken to the nearest edges. E.g. on a 0.42 m wide sheet, a
                    // box ending at 0.40 m is "right" with a 20.0 mm margin.
                    if (role == "isometric" && sheet.WidthM is double sw && sheet.HeightM is double sh)
                    {
                        var cx = (b[0] + b[2]) / 2;
                        var cy = (b[1] + b[3]) / 2;
                        var horizontal = cx < sw / 2 ? "left" : "right";
                        var vertical = cy < sh / 2 ? "bottom" : "top";
                        var corner = vertical + "-" + horizontal;
                        cornerOffsets.Add((r, corner, [
                            Math.Round((horizontal == "left" ? b[0] : sw - b[2]) * MetresToMm, 1),
                            Math.Round((vertical == "bottom" ? b[1] : sh - b[3]) * MetresToMm, 1)]));
                    }
                }

                // Positive sheet dimensions are required before dividing; one centre fraction is
                // recorded per sheet.
                if (sheet.WidthM is double sheetW && sheet.HeightM is double sheetH && sheetW > 0 && sheetH > 0)
                    frontCentreFraction.Add((r, [Math.Round(((fb[0] + fb[2]) / 2) / sheetW, 3), Math.Round(((fb[1] + fb[3]) / 2) / sheetH, 3)]));
            }
        }

        // Offsets, extents and centre fractions alone do not produce a rule.
        if (gapFromFront.Count == 0 && gapToTop.Count == 0 && cornerOffsets.Count == 0) return;
        var debugPayload = new JsonObject
        {
            ["gapFrontToSideMm"] = Stats(gapFromFront.Select(g => g.Mm)),
            ["gapFrontToTopMm"] = Stats(gapToTop.Select(g => g.Mm)),
            ["gapFrontToMm"] = GapPerRole(gapFromFront.Concat(gapToTop)),
            ["offsetFromFrontMm"] = OffsetPerRole(offsetsFromFrontMm),
            ["extentOfSpan"] = OffsetPerRole(extentsOfSpan, 4),
            ["isometricCorner"] = cornerOffsets.Count == 0 ? null : new JsonObject
            {
                ["corner"] = cornerOffsets.GroupBy(g => g.Corner, StringComparer.Ordinal).OrderByDescending(g => g.Count()).First().Key,
                ["offsetMm"] = new JsonArray(cornerOffsets.Select(g => (JsonNode)new JsonArray(g.OffsetMm.Select(o => (JsonNode)JsonValue.Create(o)!).ToArray())).ToArray())
            },
            ["frontCentreFractionOfSheet"] = new JsonArray(frontCentreFraction.Select(f => (JsonNode)new JsonArray(f.Centre.Select(o => (JsonNode)JsonValue.Create(o)!).ToArray())).ToArray())
        };
        // The support count is the number of distinct references that gave a gap or corner sample,
        // compared against every reference in scope.
        var refs = gapFromFront.Concat(gapToTop).Select(o => o.R).Concat(cornerOffsets.Select(o => o.R))
            .Distinct().ToList();
        set.Rules.Add(Observed("learn.views.layout", scope,
            $"Views are spaced {Describe(gapFromFront.Select(h => h.Mm))} mm between the front and side views and {Describe(gapToTop.Select(v => v.Mm))} mm between the front and top views" +
            (cornerOffsets.Count > 0
                ? "; the isometric sits at the " +
                  cornerOffsets.GroupBy(i => i.Corner, StringComparer.Ordinal).OrderByDescending(g => g.Count()).First().Key + "."
                : "."),
            debugPayload, refs, refs.Count, inScope.Count, "the gaps between aligned views and where the isometric is placed"));
    }

    /// <summary>
    /// Stores the median of each offset component per role, rounded to decimals (4 for extent
    /// fractions); returns null when there are no samples.
    /// </summary>
    private static JsonObject? OffsetPerRole(List<(ReferenceRecord R, string Role, double[] OffsetMm)> offsets, int decimals = 1)
    {
        if (offsets.Count == 0) return null;
        var o = new JsonObject();
        foreach (var g in offsets.GroupBy(offset => offset.Role, StringComparer.Ordinal).OrderBy(group => group.Key, StringComparer.Ordinal))
            o[g.Key] = new JsonArray(
                (JsonNode?)Math.Round(Percentile(g.Select(offset => offset.OffsetMm[0]).ToList(), 0.5), decimals),
                (JsonNode?)Math.Round(Percentile(g.Select(offset => offset.OffsetMm[1]).ToList(), 0.5), decimals));
        return o;
    }

    /// <summary>
    /// Runs Stats over each role's gaps; returns null when no gaps were collected.
    /// </summary>
    private JsonObject? GapPerRole(IEnumerable<(ReferenceRecord R, string Role, double Mm)> gaps)
    {
        var groups = gaps.GroupBy(gap => gap.Role, StringComparer.Ordinal).OrderBy(group => group.Key, StringComparer.Ordinal).ToList();
        if (groups.Count == 0) return null;
        var o = new JsonObject();
        foreach (var g in groups) o[g.Key] = Stats(g.Select(gap => gap.Mm));
        return o;
    }
}
