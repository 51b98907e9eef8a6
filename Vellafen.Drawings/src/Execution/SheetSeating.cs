namespace Vellafen.Drawings.Execution;

/// <summary>
/// Where a view's box may go on a sheet, and where the search starts looking:
/// the nearest whole-milli-metre origin at which the box of the
/// view's current size fits inside the sheet, clear of the title block, the border
/// and every other view's box.
/// </summary>
internal sealed record SeatingArea(double[] Drawable, IReadOnlyList<double[]> KeepOuts, double Step, double Gap);

internal static class SheetSeating
{
    /// <summary>
    /// Whether the box is inside the drawable area with at least a gap to every keep-out
    /// — so a view that keeps its size never needs to move.
    /// </summary>
    public static bool Clear(double[] box, SeatingArea area, IEnumerable<double[]> others)
    {
        // Containment is checked before overlap; a box poking past the drawable area fails however
        // clear it is.
        if (!RectGeometry.Contains(area.Drawable, box))
        {
            return false;
        }
        // Growing the box by the gap turns "at least a gap away" into a plain intersection test.
        double[] padded = RectGeometry.Inset(box, -area.Gap);
        return !area.KeepOuts.Concat(others).Any(other => RectGeometry.Intersect(padded, other));
    }

    /// <summary>
    /// The nearest centre, on the user-unit grid, at which a box of the view's current
    /// <paramref name="width"/> x <paramref name="height"/> sits clear — inside the work
    /// area and at least a gap from every keep-out and sibling. Null when none fits: the
    /// view is then refused rather than put where SolidWorks would keep dropping it.
    /// </summary>
    /// <param name="reach">
    /// How far from the view's own centre a seat may lie, metres. A box fits on the sheet
    /// exactly when it touches no sibling, so with no bound the search leaves a sibling
    /// exactly where that happens to fall — which is what moves the view when the sheet is
    /// refilled to its standard's scale. Every caller wants the view to stay where it was,
    /// and says how far it will let it go.
    /// </param>
    /// <param name="acceptable">
    /// Whether a candidate is honourable, judged after the cheap real-fit test: the
    /// leader-lead check asks SolidWorks to clamp its attach point onto the
    /// view's own outline, so it is far too expensive to run over the whole field.
    /// </param>
    public static double[]? NearestClear(
        double width,
        double height,
        double[] wanted,
        double reach,
        SeatingArea area,
        IReadOnlyCollection<double[]> others,
        Func<double[], bool>? acceptable = null)
    {
        // The centre's range shrinks by half the box on each side, so a 100 wide box on a 0..420
        // area has centres from 50 to 370.
        double cornerFromCenterX = width / 2;
        double cornerFromCenterY = height / 2;
        return Nearest(
                area.Drawable[0] + cornerFromCenterX, area.Drawable[2] - cornerFromCenterX,
                area.Drawable[1] + cornerFromCenterY, area.Drawable[3] - cornerFromCenterY,
                area.Step, wanted)
            .TakeWhile(centre => Distance(centre, wanted) <= reach)
            .Select(centre => Box(centre, width, height))
            .FirstOrDefault(candidate => Clear(candidate, area, others) && (acceptable?.Invoke(candidate) ?? true));
    }

    /// <summary>
    /// The offsets at which a view of the given extent keeps its whole box on the drawable
    /// area — containment in one axis brings it in from the other, so the result runs both
    /// ways and nowhere else. A view too large for the frame in either axis yields nothing.
    /// </summary>
    public static IEnumerable<double[]> OffsetsKeeping(double[] extent, double[] wantedOffset, SeatingArea area, double step, double reach = double.PositiveInfinity)
    {
        // Each bound is the tighter of the frame limit and the reach window around the wanted
        // offset; an empty range yields nothing.
        double xFrom = Math.Max(area.Drawable[0] - extent[0], wantedOffset[0] - reach);
        double xTo = Math.Min(area.Drawable[2] - extent[2], wantedOffset[0] + reach);
        double yFrom = Math.Max(area.Drawable[1] - extent[1], wantedOffset[1] - reach);
        double yTo = Math.Min(area.Drawable[3] - extent[3], wantedOffset[1] + reach);
        return Nearest(xFrom, xTo, yFrom, yTo, step, wantedOffset);
    }

    /// <summary>
    /// The points of a stepped grid, each nearest the wanted point first — the wanted
    /// point itself among them, so infeasible drops nothing.
    /// </summary>
    public static IEnumerable<double[]> Nearest(double xFrom, double xTo, double yFrom, double yTo, double step, double[] wanted)
    {
        // A range that is empty in either axis, such as a box wider than the frame, gives no
        // points at all.
        if (xFrom > xTo || yFrom > yTo)
        {
            return [];
        }
        // The far edge and the wanted point, clamped into range, are added so a step that does not
        // divide the span evenly still reaches the edge and the exact wanted point; Distinct drops
        // repeats.
        IEnumerable<double> xs = Steps(xFrom, xTo, step).Append(xTo).Append(Math.Clamp(wanted[0], xFrom, xTo)).Distinct();
        // Materialised because it is walked once for every x.
        List<double> ys = Steps(yFrom, yTo, step).Append(yTo).Append(Math.Clamp(wanted[1], yFrom, yTo)).Distinct().ToList();
        // Ordered by straight-line distance, so a diagonal candidate can come before one further
        // along a single axis.
        return xs.SelectMany(x => ys.Select(y => new[] { x, y })).OrderBy(point => Distance(point, wanted));
    }

    public static double[] Box(double[] centre, double width, double height) =>
        [centre[0] - width / 2, centre[1] - height / 2, centre[0] + width / 2, centre[1] + height / 2];

    private static double Distance(double[] a, double[] b) => Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2));

    private static IEnumerable<double> Steps(double from, double to, double step)
    {
        // Floating-point stepping can fall just short of the far edge; the edge is appended by the
        // caller for that reason.
        for (double value = from; value <= to; value += step)
        {
            yield return value;
        }
    }
}
