using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Alternative centres for a derived view, tried when the slot bound to its
/// parent collides.
///
/// <para>
/// Candidates around the parent keep the view's alignment with it: projected
/// views stay on their parent's row or column. Candidates across the drawable
/// area's free space are a grid of centres ordered by distance from a
/// preferred point, optionally locked to one axis.
/// </para>
/// </summary>
internal static class DerivedViewCandidates
{
    /// <summary>
    /// Samples per axis of the free-space scan: up to 24 × 24 = 576 candidate
    /// centres per slot.
    /// </summary>
    public const int FreeSpaceSamplesPerAxis = 24;

    /// <summary>
    /// Centres at the standard gap from the parent: only the free axis's two
    /// directions when one axis is free, otherwise both axes (horizontal first
    /// for a vertical cut, vertical first otherwise) followed by the four
    /// parent corners.
    /// </summary>
    public static IReadOnlyList<double[]> Around(
        double[] parentOutline, double width, double height, double gapMetres,
        bool verticalCut, ViewPlacementSolver.FreeAxis freeAxis)
    {
        // Boxes are laid out as left, bottom, right, top, so indices 0 and 2 are x and 1 and 3 are
        // y.
        var midX = (parentOutline[0] + parentOutline[2]) / 2;
        var midY = (parentOutline[1] + parentOutline[3]) / 2;
        // Each offset is a centre: the parent's edge plus the gap plus half the view, so the
        // view's near edge sits exactly one gap from the parent.
        var right = parentOutline[2] + gapMetres + width / 2;
        var left = parentOutline[0] - gapMetres - width / 2;
        var below = parentOutline[1] - gapMetres - height / 2;
        var above = parentOutline[3] + gapMetres + height / 2;

        // The first entry of each pair is tried first: right before left and below before above.
        double[][] horizontalAxis = [[right, midY], [left, midY]];
        double[][] verticalAxis = [[midX, below], [midX, above]];
        return freeAxis switch
        {
            ViewPlacementSolver.FreeAxis.X => horizontalAxis,
            ViewPlacementSolver.FreeAxis.Y => verticalAxis,
            _ => verticalCut
                ? [.. horizontalAxis, .. verticalAxis, .. Corners(right, left, below, above)]
                : [.. verticalAxis, .. horizontalAxis, .. Corners(right, left, below, above)],
        };
    }

    /// <summary>
    /// Diagonal slots lose alignment with the parent, so they come after all aligned slots.
    /// </summary>
    private static IReadOnlyList<double[]> Corners(double right, double left, double below, double above) =>
    [
        [right, below], [left, below], [right, above], [left, above],
    ];

    /// <summary>
    /// Box centres for a view across the drawable area, kept so that the whole
    /// box stays inside it, ORDERED by squared distance from
    /// <paramref name="preferNear"/>. <paramref name="lockedTo"/> holds one axis
    /// at its value when that axis is locked: the grid then runs along the other
    /// axis only. Empty when there is no drawable area or the view does not fit it.
    /// </summary>
    public static IReadOnlyList<double[]> AcrossFreeSpace(
        double[] drawableArea, double width, double height, double[] preferNear,
        ViewPlacementSolver.FreeAxis freeAxis, double[]? lockedTo)
    {
        // The declared type is non-null, but a null or short area is still tolerated and yields no
        // candidates.
        if (drawableArea is null || drawableArea.Length < 4)
        {
            return [];
        }
        // Bounds on the centre, not the box: for a 300-wide area and a 100-wide view, x runs from
        // 50 to 250 above the area's left edge.
        var minX = drawableArea[0] + width / 2;
        var maxX = drawableArea[2] - width / 2;
        var minY = drawableArea[1] + height / 2;
        var maxY = drawableArea[3] - height / 2;
        // A view wider or taller than the area has no centre that keeps it inside.
        if (minX > maxX || minY > maxY)
        {
            return [];
        }
        // 24 samples give 23 intervals, so both bounds are themselves samples.
        var span = FreeSpaceSamplesPerAxis - 1;
        var centres = new List<double[]>(FreeSpaceSamplesPerAxis * FreeSpaceSamplesPerAxis);
        // x is pinned when free movement is along y only, and y when it is along x only; the other
        // axis is sampled over its full span.
        foreach (var x in Samples(freeAxis, ViewPlacementSolver.FreeAxis.Y, lockedTo, 0, minX, maxX, span))
        {
            foreach (var y in Samples(freeAxis, ViewPlacementSolver.FreeAxis.X, lockedTo, 1, minY, maxY, span))
            {
                centres.Add([x, y]);
            }
        }
        // Ordering is stable, so equally distant centres keep grid order, x outer and y inner.
        return centres.OrderBy(centre => SquaredDistance(centre, preferNear)).ToList();
    }

    /// <summary>
    /// Sampled coordinates along one axis: a single sample at the locked value
    /// when this axis IS the locked one (<paramref name="freeAxis"/> equals
    /// <paramref name="lockedWhen"/>), the usual span otherwise. A locked value
    /// outside the bounds yields no sample.
    /// </summary>
    private static IEnumerable<double> Samples(
        ViewPlacementSolver.FreeAxis freeAxis,
        ViewPlacementSolver.FreeAxis lockedWhen,
        double[]? lockedTo,
        int component,
        double min,
        double max,
        int span)
    {
        // A lockedTo shorter than two entries is ignored and the axis is sampled in full as if
        // unlocked.
        if (freeAxis == lockedWhen && lockedTo is { Length: >= 2 })
        {
            var locked = lockedTo[component];
            if (locked >= min && locked <= max)
            {
                yield return locked;
            }
            yield break;
        }
        for (var sample = 0; sample <= span; sample++)
        {
            // When min equals max every sample is the same value, giving repeated centres rather
            // than none.
            yield return min + (max - min) * sample / span;
        }
    }

    private static double SquaredDistance(double[] a, double[] b) =>
        (a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]);

    public static double[] Box(double centreX, double centreY, double width, double height) =>
        [centreX - width / 2, centreY - height / 2, centreX + width / 2, centreY + height / 2];

    public static double[] Centre(double[] box) => [(box[0] + box[2]) / 2, (box[1] + box[3]) / 2];

    /// <summary>Whether every corner of <paramref name="box"/> is inside the drawable area.</summary>
    public static bool Inside(double[] box, double[]? drawableArea) =>
        drawableArea is null || drawableArea.Length < 4 || RectGeometry.Contains(drawableArea, box);

    /// <summary>
    /// <paramref name="box"/> translated just enough to lie inside the drawable area,
    /// its size unchanged; a box larger than the area comes back centred on it.
    /// </summary>
    public static double[] ClampInside(double[] box, double[]? drawableArea)
    {
        if (drawableArea is null || drawableArea.Length < 4)
        {
            return box;
        }
        var width = box[2] - box[0];
        var height = box[3] - box[1];
        var minX = drawableArea[0];
        var maxX = drawableArea[2] - width;
        var minY = drawableArea[1];
        var maxY = drawableArea[3] - height;
        if (minX > maxX || minY > maxY)
        {
            // Centred on the area, the box overhangs it equally on each side that is too small,
            // along both axes.
            return [(drawableArea[0] + drawableArea[2] - width) / 2, (drawableArea[1] + drawableArea[3] - height) / 2,
                (drawableArea[0] + drawableArea[2] + width) / 2, (drawableArea[1] + drawableArea[3] + height) / 2];
        }
        // Clamping the lower-left corner and rebuilding the upper-right from the size keeps width
        // and height unchanged.
        var snapped = new[]
        {
            Math.Clamp(box[0], minX, maxX),
            Math.Clamp(box[1], minY, maxY),
        };
        return new[] { snapped[0], snapped[1], snapped[0] + width, snapped[1] + height };
    }
}
