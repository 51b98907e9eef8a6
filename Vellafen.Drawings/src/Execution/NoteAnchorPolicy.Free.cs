namespace Vellafen.Drawings.Execution;

public static partial class NoteAnchorPolicy
{
    /// <summary>
    /// A point asked for in sheet fractions ([0..1, 0..1]), as the sheet metres an annotation is
    /// written and read back at; a fraction off the sheet is brought onto its edge.
    /// </summary>
    public static (double X, double Y) AnnotationPoint(double[] normalized, double sheetW, double sheetH) =>
        SheetGeometry.ToSheetMetres(normalized, sheetW, sheetH);

    /// <summary>
    /// A box of the same size as <paramref name="box"/> that keeps <paramref name="standoff"/> clear
    /// of everything <paramref name="occupancy"/> holds and lies inside
    /// <paramref name="drawableArea"/> (when one is given): the very <paramref name="box"/> when it
    /// already does, else the nearest such box among the seats beside the host view's outline and
    /// beside each box in the way, no farther than <paramref name="maxTravel"/> from where it was.
    /// Null when none is in reach.
    /// </summary>
    public static double[]? FindFreeBox(double[] box, double[] hostOutline, double[]? drawableArea,
        SheetOccupancy occupancy, double standoff, double maxTravel)
    {
        if (box is not { Length: >= 4 }) return null;
        var taken = occupancy.Boxes.Where(other => other is { Length: >= 4 }).ToList();
        bool Free(double[] candidate) =>
            (drawableArea is not { Length: >= 4 } || RectGeometry.Contains(drawableArea, candidate))
            && !taken.Any(other => RectGeometry.CloserThan(candidate, other, standoff));
        if (Free(box)) return box;

        double w = RectGeometry.Width(box), h = RectGeometry.Height(box);
        var around = new List<double[]>(taken);
        if (hostOutline is { Length: >= 4 }) around.Add(hostOutline);
        // The seats: just past each side of the host outline and of each box in the way, keeping
        // the box's other coordinate where it was.
        var seats = around.SelectMany(other => new[]
        {
            new[] { other[2] + standoff, box[1], other[2] + standoff + w, box[3] },
            new[] { other[0] - standoff - w, box[1], other[0] - standoff, box[3] },
            new[] { box[0], other[3] + standoff, box[2], other[3] + standoff + h },
            new[] { box[0], other[1] - standoff - h, box[2], other[1] - standoff },
        });
        return seats
            .Select(seat => (Seat: seat, Travel: Math.Sqrt(Math.Pow(seat[0] - box[0], 2) + Math.Pow(seat[1] - box[1], 2))))
            .Where(candidate => candidate.Travel <= maxTravel && Free(candidate.Seat))
            .OrderBy(candidate => candidate.Travel)
            .Select(candidate => candidate.Seat)
            .FirstOrDefault();
    }
}
