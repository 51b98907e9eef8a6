using System.Globalization;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Where a note or callout may sit on the sheet: inside the safe area, and clear of what is already
/// placed. A note's position is its top-left corner, in sheet metres; a box is
/// [left, bottom, right, top] in sheet metres.
/// </summary>
public static partial class NoteAnchorPolicy
{
    /// <summary>The box a note of the given size covers when written at (<paramref name="x"/>, <paramref name="y"/>).</summary>
    public static double[] BoxAt(double x, double y, double width, double height) =>
        new[] { x, y - height, x + width, y };

    /// <summary>
    /// Names a box that holds a note off its seat, for a warning: where it lies on the sheet, and its
    /// extent in millimetres.
    /// </summary>
    public static string DescribeBlocker(double[] blocker, double sheetW, double sheetH)
    {
        if (blocker is not { Length: >= 4 }) return "something already on the sheet";
        string Mm(double metres) => (metres * 1000).ToString("0", CultureInfo.InvariantCulture);
        var across = sheetW > 0 ? RectGeometry.CentreX(blocker) / sheetW : 0.5;
        var up = sheetH > 0 ? RectGeometry.CentreY(blocker) / sheetH : 0.5;
        var where = (up < 1.0 / 3 ? "lower " : up > 2.0 / 3 ? "upper " : "middle ")
                    + (across < 1.0 / 3 ? "left" : across > 2.0 / 3 ? "right" : "centre");
        return $"what is drawn in the {where} of the sheet ({Mm(blocker[0])}–{Mm(blocker[2])} mm across, " +
               $"{Mm(blocker[1])}–{Mm(blocker[3])} mm up)";
    }

    /// <summary>
    /// Seats a note beside its view: at the asked spot brought inside the safe area, else slid along
    /// the view's edge to the nearest place clear of <paramref name="occupied"/> by
    /// <paramref name="gap"/>. When no place is clear, the note keeps the spot in bounds and the
    /// first box it still touches is returned as the blocker.
    /// </summary>
    public static (double X, double Y, double[]? Blocker) SeatBesideItsView(
        double x, double y, double width, double height, double[] outline,
        SheetFormatCatalog.Zone? safeArea, double sheetW, double sheetH,
        IReadOnlyList<double[]> occupied, double gap)
    {
        var bounds = Bounds(safeArea, sheetW, sheetH);
        (double sx, double sy) = Inside(x, y, width, height, bounds);
        if (FirstBlocker(BoxAt(sx, sy, width, height), occupied, gap) is not { } blocker)
            return (sx, sy, null);

        // Slide along the edge: the candidates sit just past each placed box's sides, and the one
        // nearest the asked spot that is clear wins.
        var candidates = occupied.Where(box => box is { Length: >= 4 })
            .SelectMany(box => new[] { box[2] + gap, box[0] - gap - width })
            .Append(outline is { Length: >= 4 } ? outline[0] : sx)
            .Append(outline is { Length: >= 4 } ? outline[2] - width : sx)
            .Select(cx => Inside(cx, sy, width, height, bounds).X)
            .Distinct()
            .OrderBy(cx => Math.Abs(cx - x));
        foreach (var cx in candidates)
        {
            if (FirstBlocker(BoxAt(cx, sy, width, height), occupied, gap) is null)
                return (cx, sy, null);
        }
        return (sx, sy, blocker);
    }

    /// <summary>
    /// Seats a feature callout: brought inside the safe area, then lifted above each fence it comes
    /// within <paramref name="gap"/> of. When a lift would leave the safe area, the callout stays
    /// where it was before that lift and the fence it still touches is returned.
    /// </summary>
    public static (double X, double Y, double[]? ClashedWith) ResolveCalloutAnchor(
        double x, double y, double width, double height,
        SheetFormatCatalog.Zone? safeArea, double sheetW, double sheetH,
        IReadOnlyList<double[]> fences, double gap)
    {
        var bounds = Bounds(safeArea, sheetW, sheetH);
        (double sx, double sy) = Inside(x, y, width, height, bounds);
        // Each lift clears one fence; as many lifts as fences reach every one.
        for (var lift = 0; lift <= fences.Count; lift++)
        {
            if (FirstBlocker(BoxAt(sx, sy, width, height), fences, gap) is not { } fence)
                return (sx, sy, null);
            var lifted = fence[3] + gap + height;
            if (lifted > bounds[3])
                return (sx, sy, fence);
            sy = lifted;
        }
        return (sx, sy, FirstBlocker(BoxAt(sx, sy, width, height), fences, gap));
    }

    /// <summary>The safe area in sheet metres; the whole paper when there is none.</summary>
    private static double[] Bounds(SheetFormatCatalog.Zone? safeArea, double sheetW, double sheetH) =>
        safeArea is { } zone
            ? new[] { zone.Left * sheetW, zone.Bottom * sheetH, zone.Right * sheetW, zone.Top * sheetH }
            : RectGeometry.Paper(sheetW, sheetH);

    /// <summary>The top-left corner moved the least that puts the note inside the bounds (left and top win when it cannot fit).</summary>
    private static (double X, double Y) Inside(double x, double y, double width, double height, double[] bounds) =>
        (Math.Max(bounds[0], Math.Min(x, bounds[2] - width)),
         Math.Min(bounds[3], Math.Max(y, bounds[1] + height)));

    private static double[]? FirstBlocker(double[] box, IReadOnlyList<double[]> placed, double gap) =>
        placed.FirstOrDefault(other => other is { Length: >= 4 } && RectGeometry.CloserThan(box, other, gap));
}
