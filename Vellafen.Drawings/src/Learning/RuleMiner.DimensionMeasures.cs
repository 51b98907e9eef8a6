using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Learning;

public sealed partial class RuleMiner
{
    /// <summary>
    /// A dimension's feature class: the first attached feature type, else the owning model feature of a model item,
    /// else the kind of the first resolved attachment.
    /// </summary>
    private static string? FeatureClass(DdmDimension dim)
    {
        // Precedence runs from an explicit feature type, to the owning feature of a model item, to
        // the kind of the first resolved attachment. Only when none applies is the result null.
        var fromAttachment = dim.Attachments.Select(a => a.FeatureType).FirstOrDefault(t => !string.IsNullOrEmpty(t));
        if (fromAttachment is not null) return fromAttachment;
        if (dim.AttachmentStatus == "model_item" && dim.OwningFeature is not null) return "model:" + dim.OwningFeature;
        var resolved = dim.Attachments.FirstOrDefault(attachment => attachment.Resolved);
        return resolved is null ? null : "attached:" + resolved.Kind;
    }

    /// <summary>
    /// A view's role as a word — plan, front, … — not its position in the file, which differs from drawing to drawing.
    /// </summary>
    private static string RoleOf((ReferenceRecord Record, DrawingDocumentModel? Ddm, DdmDimension Dimension) d)
    {
        // Ddm must be non-null here. A dimension whose view name matches no view keeps that raw
        // name as its role.
        var viewNode = d.Ddm!.Views.FirstOrDefault(v => v.Name == d.Dimension.View);
        return viewNode is not null ? ViewRole(viewNode, d.Ddm) : d.Dimension.View;
    }

    /// <summary>
    /// Where the dimension's drawn chain sits from the nearer edge of its view's own ink, in millimetres — or nothing
    /// where the corpus recorded no measured ink, or the chain has no drawn horizontal or vertical segment.
    /// </summary>
    private static double? FirstOffsetMm(DdmDimension dim, DrawingDocumentModel ddm)
    {
        var polylines = ddm.Views.FirstOrDefault(v => v.Name == dim.View)?.Polylines;
        // Without a decoded ink box of at least four numbers, or without display data, there is
        // nothing to measure against.
        if (polylines is not { Decoded: true, BboxSheetM: { Length: >= 4 } bbox } || dim.DisplayData is null) return null;
        double? nearest = null;
        foreach (var raw in dim.DisplayData.Lines)
        {
            var line = DisplayLine.Of(raw);
            if (line is null) continue;
            var (x1, y1, x2, y2) = (line.StartX, line.StartY, line.EndX, line.EndY);
            // A segment counts only if it is flat along one axis and longer than AxisIsFlat along
            // the other. Diagonal or zero-length segments contribute no gap.
            var horizontal = Math.Abs(y2 - y1) < AxisIsFlat && Math.Abs(x2 - x1) > AxisIsFlat;
            var vertical = Math.Abs(x2 - x1) < AxisIsFlat && Math.Abs(y2 - y1) > AxisIsFlat;
            // A horizontal segment is measured by its y against box entries 1 and 3, and a
            // vertical one by its x against entries 0 and 2. Either way the nearer of the two
            // edges wins.
            double? gap = horizontal ? Math.Min(Math.Abs(y1 - bbox[3]), Math.Abs(y1 - bbox[1]))
                : vertical ? Math.Min(Math.Abs(x1 - bbox[2]), Math.Abs(x1 - bbox[0]))
                : null;
            if (gap is { } g && (nearest is null || g < nearest)) nearest = g;
        }
        // Gaps of 0.0005 m (0.5 mm) or less count as no offset, so a chain lying on the ink edge
        // yields nothing rather than 0. Otherwise metres become millimetres at one decimal: a
        // 0.0123 m gap gives 12.3.
        return nearest is > 0.0005 ? Math.Round(nearest.Value * MetresToMm, 1) : null;
    }

    /// <summary>
    /// The distribution of a measurement across the corpus — a rule states a range when it is not yet a constant.
    /// </summary>
    private static JsonNode? Stats(IEnumerable<double> values)
    {
        var list = values.OrderBy(v => v).ToList();
        if (list.Count == 0) return null;
        // The median is rounded to one decimal. Min and max are the raw extremes.
        return new JsonObject { ["min"] = list[0], ["median"] = Math.Round(Percentile(list, 0.5), 1), ["max"] = list[^1], ["samples"] = list.Count };
    }

    /// <summary>
    /// The median and the spread of a measurement across the corpus.
    /// </summary>
    private static JsonNode? MedianAndRange(IEnumerable<double> values, int decimals)
    {
        var list = values.OrderBy(v => v).ToList();
        if (list.Count == 0) return null;
        return new JsonObject
        {
            ["median"] = Math.Round(Percentile(list, 0.5), decimals),
            ["range"] = new JsonArray(list[0], list[^1]),
            ["samples"] = list.Count,
        };
    }

    private static string Describe(IEnumerable<double> values)
    {
        var list = values.OrderBy(v => v).ToList();
        if (list.Count == 0) return "an unmeasured distance";
        // One value prints alone and several print as the lowest to the highest, such as
        // "10–12.5". The culture is invariant so the decimal mark is always a dot.
        return list.Count == 1
            ? list[0].ToString("0.#", CultureInfo.InvariantCulture)
            : string.Create(CultureInfo.InvariantCulture, $"{list[0]:0.#}–{list[^1]:0.#}");
    }

    private static double Percentile(IReadOnlyList<double> sorted, double p)
    {
        // The method sorts its own copy, so the result holds even when the caller's list is out of
        // order.
        var list = sorted.OrderBy(v => v).ToList();
        // An empty list yields 0, not an exception. The callers check for emptiness before they
        // get here.
        if (list.Count == 0) return 0;
        var rank = p * (list.Count - 1);
        var lo = (int)Math.Floor(rank);
        var hi = (int)Math.Ceiling(rank);
        // This is linear interpolation between neighbouring ranks. For 2, 4, 6, 10 at p = 0.5 the
        // rank is 1.5, giving 4 + (6 − 4) × 0.5 = 5. A p of 0 returns the smallest value and a p
        // of 1 the largest.
        return lo == hi ? list[lo] : list[lo] + (list[hi] - list[lo]) * (rank - lo);
    }

    private void DimensionRecordRules(StandardRuleSet set, List<MinedReference> refs)
    {
        foreach (var scope in Scopes(refs))
        {
            var dimensions = new JsonArray();
            var contributing = new List<ReferenceRecord>();
            foreach (var (record, ddm, _) in refs.Where(r => r.Ddm is not null && r.Scope == scope))
            {
                var sheets = new JsonArray();
                foreach (var dimension in ddm!.Dimensions)
                {
                    var entry = DimensionRecord(dimension, ddm);
                    if (entry is not null) sheets.Add(entry);
                }
                // A drawing is left out only when it has neither dimension records nor views.
                if (sheets.Count == 0 && ddm.Views.Count == 0) continue;
                // The first sheet is treated as the title sheet, and views, notes and tables are
                // limited to it. With no sheets at all, everything is kept.
                var title = ddm.Sheets.FirstOrDefault();
                var sheetInfo = new JsonArray(ddm.Views
                    .Where(v => title is null || v.Sheet == title.Name)
                    .Select(v => (JsonNode)new JsonObject
                    {
                        ["id"] = v.Id,
                        ["name"] = v.Name,
                        ["kind"] = ViewRole(v, ddm),
                        ["bboxMm"] = NearestTo(v.Polylines?.BboxSheetM, v.PositionM) is { } box ? new JsonArray(box.Select(x => (JsonNode?)Math.Round(x * MetresToMm, 1)).ToArray()) : null,
                        ["features"] = FeatureClasses(v.Features),
                    }).ToArray());
                var notes = new JsonArray(ddm.Notes
                    .Where(n => title is null || n.Sheet == title.Name)
                    .Select(n => (JsonNode)new JsonObject
                {
                    ["text"] = n.Text,
                    ["modelPath"] = n.ModelPath,
                }).ToArray());
                var tables = new JsonArray(ddm.Tables
                    .Where(t => title is null || t.Sheet == title.Name)
                    .Select(t => (JsonNode)new JsonObject
                {
                    // This holds "#" when any cell reads exactly that, and null otherwise.
                    ["unitGlyph"] = t.Cells.FirstOrDefault(c => c.Text == "#")?.Text,
                    ["headerRow"] = t.HeaderRowText is null ? null : new JsonArray(t.HeaderRowText.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()),
                }).ToArray());
                dimensions.Add(new JsonObject
                {
                    ["fingerprint"] = record.Fingerprint,
                    ["drawing"] = record.DrawingFileName,
                    ["model"] = record.ModelFileName,
                    ["notes"] = notes,
                    ["tables"] = tables,
                    ["sheet"] = title is null ? null : new JsonObject
                    {
                        ["paperSize"] = title.PaperSize,
                        ["widthMm"] = title.WidthM is { } w ? Math.Round(w * MetresToMm, 2) : null,
                        ["heightMm"] = title.HeightM is { } h ? Math.Round(h * MetresToMm, 2) : null,
                        ["scale"] = title.ScaleNumerator is { } n && n > 0 && title.ScaleDenominator is { } d && d > 0 ? (JsonNode?)Math.Round(n / d, 6) : null,
                    },
                    ["views"] = sheetInfo,
                    ["dimensions"] = sheets,
                });
                contributing.Add(record);
            }
            // A scope where no drawing contributed adds no rule.
            if (dimensions.Count == 0) continue;
            set.Rules.Add(Observed(
                "learn.dimensions.records", scope,
                $"{Cap(scope)} drawings' dimensions as drawn, kept for transfer to a matching part ({contributing.Count} reference{(contributing.Count == 1 ? "" : "s")}).",
                dimensions, contributing, contributing.Count, contributing.Count,
                "which dimensions a matching part receives, in which view and where", null));
        }
    }

    /// <summary>
    /// Where an edge lies — the middle of a line the sheet drew for it, in the drawing's own metres — or nothing where
    /// nothing was drawn at the attachment, or the drawn shape is not recorded as a line.
    /// </summary>
    private static double[]? WhereTheEdgeIs(DdmAttachment attachment)
    {
        if (!string.Equals(attachment.Curve, "line", StringComparison.Ordinal)) return null;
        var p = attachment.CurveParams;
        // This is the midpoint of the line's start (params 0–2) and end (params 3–5). Shorter
        // parameter arrays give no position.
        return p is { Length: >= 6 } ? [(p[0] + p[3]) / 2, (p[1] + p[4]) / 2, (p[2] + p[5]) / 2] : null;
    }

    /// <summary>
    /// The model axis a dimension measures across, inferred from the first two of its points in the view's frame —
    /// the axis along which they lie further apart. Nothing where there are fewer than two points or they do not
    /// actually span a direction.
    /// </summary>
    private static int? AxisAcross(List<double[]> points, ViewFrame frame)
    {
        if (points.Count < 2) return null;
        var h = Math.Abs(points[1][frame.HorizontalAxis] - points[0][frame.HorizontalAxis]);
        var v = Math.Abs(points[1][frame.VerticalAxis] - points[0][frame.VerticalAxis]);
        // Two points closer than AxisIsFlat on both axes span no direction. When both spans are
        // equal, the horizontal axis is chosen.
        if (h <= AxisIsFlat && v <= AxisIsFlat) return null;
        return h >= v ? frame.HorizontalAxis : frame.VerticalAxis;
    }

    /// <summary>
    /// One documented dimension as a re-application record: what it reads, where its text sits relative to its view,
    /// in which view role, the axis it measures across where the view's frame is known and the dimension is not
    /// diametric, and the features it is attached to.
    /// </summary>
    internal static JsonObject? DimensionRecord(DdmDimension dim, DrawingDocumentModel ddm)
    {
        // Dimensions without a system value, or whose view cannot be found, are not recorded.
        if (dim.SystemValueMm is not { } valueMm) return null;
        var view = ddm.Views.FirstOrDefault(v => v.Name == dim.View);
        if (view is null) return null;
        var frame = DdmViewRoles.FrameOf(view, ddm);
        var modelItem = dim.AttachmentStatus == "model_item";
        var attached = dim.Attachments.Select(a => a.Feature ?? a.AdjacentFeatures.FirstOrDefault()).Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.Ordinal).ToList();
        // Each attachment contributes its own feature type or else its first adjacent one. Blanks
        // and duplicates are dropped.
        var types = dim.Attachments.Select(a => a.FeatureType ?? a.AdjacentFeatureTypes.FirstOrDefault()).Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.Ordinal).ToList();
        int? axis = null;
        if (frame is { } viewFrame && !(dim.Diametric ?? false))
        {
            var points = dim.Attachments.Where(a => a.PointM is { Length: >= 2 } p).Select(a => a.PointM!).ToList();
            // The first two attachment points are compared on their first two components when they
            // span more than AxisIsFlat. Otherwise the axis comes from the midpoints of the
            // attached line edges in the view's frame.
            axis = points.Count >= 2 && (Math.Abs(points[1][0] - points[0][0]) > AxisIsFlat || Math.Abs(points[1][1] - points[0][1]) > AxisIsFlat)
                ? Math.Abs(points[1][0] - points[0][0]) >= Math.Abs(points[1][1] - points[0][1]) ? viewFrame.HorizontalAxis : viewFrame.VerticalAxis
                : AxisAcross(dim.Attachments.Select(WhereTheEdgeIs).Where(p => p != null).Select(p => p!).ToList(), viewFrame);
        }
        double[]? textAtMm = null;
        // The text position is stored relative to the view's position in millimetres. A text at
        // 0.105 m in a view at 0.100 m gives 5.0.
        if (dim.PositionM is { Length: >= 2 } position && view.PositionM is { Length: >= 2 } origin)
            textAtMm = [Math.Round((position[0] - origin[0]) * MetresToMm, 1), Math.Round((position[1] - origin[1]) * MetresToMm, 1)];
        return new JsonObject
        {
            ["id"] = dim.Id,
            ["view"] = DdmViewRoles.RoleOf(view, ddm),
            ["type"] = dim.Type,
            ["valueMm"] = Math.Round(valueMm, 3),
            ["diametric"] = dim.Diametric ?? false,
            ["holeCallout"] = dim.IsHoleCallout ?? false,
            ["modelItem"] = modelItem,
            ["owningFeature"] = modelItem ? dim.OwningFeature : null,
            ["axis"] = axis,
            ["features"] = new JsonArray(attached.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
            ["featureTypes"] = new JsonArray(types.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
            ["textAtMm"] = textAtMm is null ? null : new JsonArray(textAtMm.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
        };
    }
}
