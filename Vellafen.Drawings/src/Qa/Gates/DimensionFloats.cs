using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Families;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// Flags dimensions whose dimension line is placed farther out from the part than its row
/// allows.
///
/// A dimension's line is measured along its extension lines, from where they leave the
/// view's ink. The room it is allowed is the first dimension offset, one pitch for each
/// parallel dimension of the same view stacked inside it, and one pitch more.
/// </summary>
public static class DimensionFloats
{
    private const double MetresToMm = 1000.0;

    /// <summary>
    /// How far along an extension line, in metres, the view's ink must lie before it counts
    /// as the part the line leaves.
    /// </summary>
    private const double TheFeatureItselfMetres = 0.0005;

    /// <summary>
    /// The cosine at or above which two extension lines are held parallel, so that their
    /// dimensions stand one over the other.
    /// </summary>
    private const double StackedDimensionCosine = 0.95;

    /// <summary>
    /// The cross product below which two lines are not two lines.
    /// </summary>
    private const double ParallelLines = 1e-15;

    private static readonly double FirstLineMetres = FamilyTables.Default.Metres(FamilyClauses.DimensionFirstOffsetDrawnMm);

    private static readonly double PitchMetres = FamilyTables.Default.Metres(FamilyClauses.DimensionPitchMm);

    /// <summary>
    /// A warning for every dimension whose line is placed past the room its row allows.
    /// </summary>
    internal static IEnumerable<GateFinding> Findings(DrawingDocumentModel ddm) =>
        SeatsOf(ddm).Where(seat => seat.PastItsRow > 0d).Select(seat => new GateFinding(
            "G8",
            "legibility.dimension_floats",
            GateStatus.Warn,
            $"dimension {seat.Dimension.Id} in {seat.Dimension.View}: its dimension line sits {seat.FreeRun * MetresToMm:0} mm out from " +
            $"where its extension lines leave the part, past the {seat.Allowed * MetresToMm:0} mm a dimension {(seat.Stacked == 0 ? "in the first row" : $"behind {seat.Stacked} other(s)")} needs, so it floats away from what it measures",
            seat.Dimension.Sheet,
            seat.Dimension.View,
            [seat.Dimension.Id]));

    /// <summary>
    /// For every view with measured geometry, the farthest any dimension's line reaches past
    /// its row — zero where none does.
    /// </summary>
    public static IReadOnlyDictionary<string, double> FarthestPastItsRowByView(DrawingDocumentModel ddm)
    {
        ArgumentNullException.ThrowIfNull(ddm);
        // Views are grouped by name regardless of case, so same-named views on different sheets
        // share one entry holding the farthest reach of any of them.
        var byView = ddm.Views
            .Where(ViewGeometry.HasMeasuredGeometry)
            .GroupBy(view => view.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(views => views.Key, _ => 0d, StringComparer.OrdinalIgnoreCase);
        foreach (var seat in SeatsOf(ddm))
        {
            // Only views with measured geometry are reported; a seat whose view is absent from
            // that set is passed over.
            if (byView.TryGetValue(seat.Dimension.View, out var reached))
            {
                // Starting each view at zero keeps views whose dimensions all sit within their
                // rows at zero rather than negative.
                byView[seat.Dimension.View] = Math.Max(reached, seat.PastItsRow);
            }
        }
        return byView;
    }

    /// <summary>
    /// Where every measured dimension's line is: the metres its line is placed past where
    /// its extension lines leave the part, the row it would take, and how many of the view's
    /// own dimensions stand inside that row.
    /// </summary>
    public static IEnumerable<DimensionSeat> SeatsOf(DrawingDocumentModel ddm)
    {
        ArgumentNullException.ThrowIfNull(ddm);
        // Views are keyed by sheet and name; a duplicate pair makes ToDictionary throw.
        var views = ddm.Views
            .Where(ViewGeometry.HasMeasuredGeometry)
            .ToDictionary(
                view => (view.Sheet, view.Name),
                view => ViewGeometry.SheetSegments(view).ToList());
        var measured = ddm.Dimensions
            .Select(dimension => new Measured(dimension, ViewGeometry.ExtensionLines(dimension)))
            .Where(entry => entry.Lines.Count > 0)
            .ToList();
        foreach (var entry in measured)
        {
            // Dimensions whose view has no measured geometry are skipped.
            if (!views.TryGetValue((entry.Dimension.Sheet, entry.Dimension.View), out var ink))
            {
                continue;
            }
            // Only the same view's measured dimensions on the same sheet can stack with this one.
            var siblings = measured.Where(other =>
                other != entry
                && other.Dimension.Sheet == entry.Dimension.Sheet
                && other.Dimension.View == entry.Dimension.View).ToList();
            // Of a dimension's extension lines, the one with the shortest free run is taken, so a
            // dimension is judged by the side nearest its part.
            var line = entry.Lines.OrderBy(each => FreeRun(each, ink)).First();
            // The stack count is the smallest over all its extension lines, so a sibling counts
            // only if it stands inside the row on every side.
            var stacked = entry.Lines.Min(each => StackedBetween(entry, each, siblings, ink));
            var lineM = Length(line);
            // A zero-length line has no direction to normalise, so the dimension yields no seat.
            if (lineM <= 0d)
            {
                continue;
            }
            // Row grows one pitch per stacked sibling: were the first offset 10 mm and the pitch 7
            // mm, two stacked siblings give a row of 24 mm and, with Allowed adding a pitch, 31 mm
            // of room.
            yield return new DimensionSeat(entry.Dimension,
                OutwardX: (line.Tip[0] - line.Origin[0]) / lineM,
                OutwardY: (line.Tip[1] - line.Origin[1]) / lineM,
                FreeRun: FreeRun(line, ink),
                Row: FirstLineMetres + stacked * PitchMetres,
                Pitch: PitchMetres,
                Stacked: stacked);
        }
    }

    /// <summary>
    /// The metres of its extension line the dimension places past the part: the line's
    /// length less where the line leaves the part's ink. With no ink reaching it, the whole
    /// line.
    /// </summary>
    private static double FreeRun(ExtensionLine line, IReadOnlyList<(double X1, double Y1, double X2, double Y2)> ink) =>
        Length(line) - LeavesThePartAt(line, ink);

    /// <summary>
    /// Where a line leaves the part it measures, in metres from its origin: the farthest
    /// crossing with the view's ink beyond the feature itself. Zero where nothing reaches it.
    /// </summary>
    private static double LeavesThePartAt(ExtensionLine line, IReadOnlyList<(double X1, double Y1, double X2, double Y2)> ink)
    {
        var length = Length(line);
        return ink
            .Select(segment => Crossing(line, segment))
            .Where(along => along is { } beyond && beyond * length > TheFeatureItselfMetres)
            .Select(along => along!.Value * length)
            .DefaultIfEmpty(0d)
            .Max();
    }

    private static int StackedBetween(
        Measured entry,
        ExtensionLine line,
        IReadOnlyList<Measured> siblings,
        IReadOnlyList<(double X1, double Y1, double X2, double Y2)> ink)
    {
        var lineM = Length(line);
        // The unit vector pointing from the line's origin towards its tip, away from the part.
        var outward = new[] { (line.Tip[0] - line.Origin[0]) / lineM, (line.Tip[1] - line.Origin[1]) / lineM };
        var exit = LeavesThePartAt(line, ink);
        var span = Across(entry.Lines, outward);
        // A sibling counts as stacked inside this row only when its first extension line is
        // parallel, its tip falls between where this line leaves the part and this line's tip, and
        // the two dimensions overlap across the outward direction.
        return siblings.Count(other =>
            Parallel(other.Lines[0], line)
            && other.Lines[0].Tip is var tip
            && (tip[0] - line.Origin[0]) * outward[0] + (tip[1] - line.Origin[1]) * outward[1] is var along
            && along > exit
            && along < lineM
            && Across(other.Lines, outward) is var extent
            && extent.Min < span.Max
            && span.Min < extent.Max);
    }

    private static (double Min, double Max) Across(IReadOnlyList<ExtensionLine> lines, double[] outward)
    {
        // Each tip is projected onto the direction perpendicular to outward, giving where a
        // dimension lies sideways along its row.
        var across = lines
            .Select(line => line.Tip[0] * -outward[1] + line.Tip[1] * outward[0])
            .ToList();
        return (across.Min(), across.Max());
    }

    private static bool Parallel(ExtensionLine a, ExtensionLine b)
    {
        var lengthA = Length(a);
        var lengthB = Length(b);
        if (lengthA <= 0d || lengthB <= 0d)
        {
            return false;
        }
        var cos = ((a.Tip[0] - a.Origin[0]) * (b.Tip[0] - b.Origin[0])
            + (a.Tip[1] - a.Origin[1]) * (b.Tip[1] - b.Origin[1])) / (lengthA * lengthB);
        // The absolute value lets lines running in opposite directions still count as parallel.
        return Math.Abs(cos) >= StackedDimensionCosine;
    }

    /// <summary>
    /// Where a line crosses a segment, as a fraction along the line; null where they are
    /// parallel or do not meet.
    /// </summary>
    private static double? Crossing(ExtensionLine line, (double X1, double Y1, double X2, double Y2) segment)
    {
        var wx = line.Tip[0] - line.Origin[0];
        var wy = line.Tip[1] - line.Origin[1];
        var sx = segment.X2 - segment.X1;
        var sy = segment.Y2 - segment.Y1;
        var cross = wx * sy - wy * sx;
        // With a near-zero cross product the line and segment have no single crossing, and
        // dividing by it would blow up.
        if (Math.Abs(cross) < ParallelLines)
        {
            return null;
        }
        var dx = segment.X1 - line.Origin[0];
        var dy = segment.Y1 - line.Origin[1];
        var along = (dx * sy - dy * sx) / cross;
        var over = (dx * wy - dy * wx) / cross;
        // The tests are negated so that a NaN fraction also yields null; a crossing counts only
        // when both fractions lie in [0, 1], on the extension line and on the ink segment
        // together.
        return !(along >= 0d) || !(along <= 1d) || !(over >= 0d) || !(over <= 1d) ? null : along;
    }

    private static double Length(ExtensionLine line) =>
        Math.Sqrt(Math.Pow(line.Tip[0] - line.Origin[0], 2d) + Math.Pow(line.Tip[1] - line.Origin[1], 2d));

    private sealed record Measured(DdmDimension Dimension, IReadOnlyList<ExtensionLine> Lines);
}

/// <summary>
/// One dimension's floating distance: the direction its extension lines run, the metres its
/// line is placed past the part, the row that line would take, and how many of the view's
/// own dimensions stand inside that row.
/// </summary>
public sealed record DimensionSeat(
    DdmDimension Dimension,
    double OutwardX,
    double OutwardY,
    double FreeRun,
    double Row,
    double Pitch,
    int Stacked)
{
    /// <summary>
    /// The room a dimension is allowed: its row and one pitch beyond it.
    /// </summary>
    public double Allowed => Row + Pitch;

    /// <summary>
    /// The metres past the allowed room a dimension is placed; negative where it is within it.
    /// </summary>
    public double PastItsRow => FreeRun - Allowed;
}

/// <summary>
/// The two rectangles a sheet is reasoned about inside, in sheet metres: the area a drawing
/// is drawn in, and the inner edge of the border, together with the format's blocks.
/// </summary>
public sealed record DrawingArea(SheetBox Drawable, SheetBox Border, IReadOnlyList<SheetBox> Format)
{
    /// <summary>
    /// The drawing area of a sheet, or null where the sheet's size does not read. A border
    /// declared by the sheet's format is preferred; otherwise the sheet margin from the
    /// options defines the drawing area, and
    /// <see cref="CheckOptions.UnreadBorderAtTheStockMargin"/> decides whether the border
    /// sits at that margin or at the sheet's edge.
    /// </summary>
    public static DrawingArea? Of(DdmSheet sheet, CheckOptions options)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(options);
        // A missing or non-positive width or height leaves no sheet to reason about.
        if (sheet is not { WidthM: > 0, HeightM: > 0 })
        {
            return null;
        }
        var format = FormatRuling.Of(sheet);
        // A format whose border does not read is treated as no format, and the margin fallback
        // applies.
        if (format is not null && SheetBox.Of(format.Border) is { } definedByFormat)
        {
            // Blocks that do not read are dropped rather than failing the whole area.
            var blocks = (format.Blocks
                .Select(SheetBox.Of))
                .OfType<SheetBox>()
                .ToList();
            // A border declared by the format serves as both the drawing area and the border.
            return new DrawingArea(definedByFormat, definedByFormat, blocks);
        }
        var margin = options.SheetMarginM;
        // The fallback drawing area lies the options' margin in from every edge of the sheet.
        var fallback = new SheetBox(
            margin,
            margin,
            sheet.WidthM.Value - margin,
            sheet.HeightM.Value - margin);
        return new DrawingArea(
            Drawable: fallback,
            Border: options.UnreadBorderAtTheStockMargin
                ? fallback
                : new SheetBox(0d, 0d, sheet.WidthM.Value, sheet.HeightM.Value),
            Format: Array.Empty<SheetBox>());
    }

    /// <summary>Whether any of the box runs past the border, within the tolerance.</summary>
    public bool RunsPastTheBorder(SheetBox box, double tolerance) => !Border.Contains(box, tolerance);

    /// <summary>
    /// Whether the box is past the drawing area but still within the border.
    /// </summary>
    public bool InTheUnreadMargin(SheetBox box, double tolerance) =>
        !Drawable.Contains(box, tolerance) && Border.Contains(box, tolerance);
}
