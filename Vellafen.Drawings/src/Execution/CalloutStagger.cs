using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Keeps callout balloons from converging.
/// <para>
/// A balloon whose own seat is already clear stays where it was placed. A seat is clear
/// when it lies inside the sheet's drawable region, overlaps no other balloon or note,
/// is crossed by no fixed line, has a leader that crosses no other view, and does not
/// print on its own part.
/// </para>
/// <para>
/// Any other balloon tries rows stacked above and below its seat, then the seat mirrored
/// across its leader tip and the rows around that, and last the nearest free seat of
/// <see cref="AnnotationBandSlots"/> beside its own view. Such a seat must also keep clear
/// of the keep-out zones and of the other views' outlines, and its leader may not grow
/// beyond <see cref="Vellafen.Drawings.DrawingLayoutConstants.MaxLeaderMetres"/> or its
/// present length, whichever is longer. A balloon that cannot be seated anywhere is left
/// where it was and reported.
/// </para>
/// <para>
/// Pure of SolidWorks. Boxes and points are plain arrays, the way
/// <see cref="AnnotationSeatRules"/> and <see cref="AnnotationBandSlots"/> carry them, so
/// every test of this class runs without a SolidWorks session.
/// </para>
/// </summary>
internal static class CalloutStagger
{
    /// <summary>
    /// A callout to be seated. <paramref name="Id" /> is the agent's label for it.
    /// </summary>
    /// <param name="Box">
    /// The callout's own balloon, the part of it that has to be read, in metres.
    /// </param>
    /// <param name="Tip">The point its leader starts at; the feature it points at.</param>
    /// <param name="OwnOutline">
    /// The outline of the view this callout describes; every other view's outline is one
    /// it has to keep clear of.
    /// </param>
    /// <param name="OwnEdges">
    /// The edges of its own view; a seat they run through or enclose prints on the part.
    /// </param>
    public sealed record Callout(
        string Id,
        double[] Box,
        double[] Tip,
        double[] OwnOutline,
        IReadOnlyList<DisplayLine> OwnEdges)
    {
        /// <summary>
        /// True when an edge of its own view runs through this box, or when the box's
        /// centre is enclosed by those edges in all four directions.
        /// </summary>
        public bool PrintsOnThePart(double[] box) =>
            LinesThroughText.Cross(box, OwnEdges)
            || EnclosedByThePart(RectGeometry.Centre(box));

        /// <summary>
        /// A point is taken to be inside the part only when a ray in every one of these four
        /// directions meets some edge.
        /// </summary>
        private static readonly double[][] Rays =
        [
            [1, 0],
            [-1, 0],
            [0, 1],
            [0, -1]
        ];

        /// <summary>
        /// With no edges of its own view, no point counts as enclosed, so only the crossing test in
        /// PrintsOnThePart applies.
        /// </summary>
        private bool EnclosedByThePart(double[] point) =>
            OwnEdges.Count > 0
            && Rays.All(ray => OwnEdges.Any(edge => Hits(point, ray, edge)));

        private static bool Hits(double[] from, double[] ray, DisplayLine edge)
        {
            var ox = edge.EndX - edge.StartX;
            var oy = edge.EndY - edge.StartY;
            var denominator = ray[0] * oy - ray[1] * ox;
            // A ray parallel to the edge, including one along a zero-length edge, never counts as
            // a hit, so an outline built only of horizontal edges can never enclose a point.
            if (Math.Abs(denominator) < double.Epsilon)
            {
                return false;
            }
            var dx = edge.StartX - from[0];
            var dy = edge.StartY - from[1];
            var t = (dx * oy - dy * ox) / denominator;
            var u = (dx * ray[1] - dy * ray[0]) / denominator;
            return t > 0 && u >= 0 && u <= 1;
        }
    }

    /// <summary>A balloon whose frame differs from the one the agent proposed, in metres.</summary>
    public sealed record Move(string Id, double[] Box);

    /// <summary>
    /// What the pass decided. <see cref="StillOverlapping" /> names the callouts it could
    /// not seat and left where they were.
    /// </summary>
    public sealed record Outcome(
        IReadOnlyList<Move> Moves,
        IReadOnlyList<string> StillOverlapping);

    /// <summary>
    /// Decides where each callout prints. Everything is metres, each one an ordered
    /// min-max outline. <paramref name="fixedTexts" /> are the balloons and notes already
    /// seated; <paramref name="fixedLines" /> the lines a balloon may not be crossed by;
    /// <paramref name="viewOutlines" /> the outlines of the views; <paramref name="keepOuts" />
    /// zones a moved balloon keeps clear of; <paramref name="drawable" /> where a balloon is
    /// allowed to land. Callouts are taken in reading order, highest first; a balloon whose
    /// own seat is clear is left where the agent seated it.
    /// </summary>
    public static Outcome Solve(
        IReadOnlyList<Callout> callouts,
        IReadOnlyList<double[]> fixedTexts,
        IReadOnlyList<DisplayLine> fixedLines,
        IReadOnlyList<double[]> viewOutlines,
        IReadOnlyList<double[]> keepOuts,
        double[] drawable)
    {
        var occupied = fixedTexts.Where(box => box is not null && box.Length >= 4).ToList();
        var zones = keepOuts.Where(box => box is not null && box.Length >= 4).ToList();
        var moves = new List<Move>();
        var stillOverlapping = new List<string>();

        // Sorting by centre, highest first and then leftmost, makes the result independent of the
        // order the callouts arrive in.
        foreach (var callout in callouts
                     .OrderByDescending(callout => RectGeometry.CentreY(callout.Box))
                     .ThenBy(callout => RectGeometry.CentreX(callout.Box)))
        {
            // The leader limit is whichever is longer, the constant or the leader as the agent
            // drew it, so a balloon placed far out is never refused a seat merely for its present
            // reach.
            var reach = Math.Max(DrawingLayoutConstants.MaxLeaderMetres,
                AnnotationSeatRules.OffsetFromFeature([callout.Tip], callout.Box));
            var tip = new[] { callout.Tip };
            // Views are matched to this callout by exact coordinate equality, so an outline equal
            // to its own, even when another view supplies it, is not treated as one to avoid.
            var otherViews = viewOutlines.Where(view => !view.SequenceEqual(callout.OwnOutline)).ToList();
            bool takes(double[] box) =>
                (drawable is null || drawable.Length < 4 || RectGeometry.Contains(drawable, box))
                && !occupied.Any(taken => RectGeometry.Intersect(box, taken))
                && !LinesThroughText.Cross(box, fixedLines)
                && !AnnotationSeatRules.LeaderCrossesAView(tip, box, otherViews)
                && !callout.PrintsOnThePart(box);
            // Keep-outs and other views' outlines bind only a moved seat; a balloon already clear
            // at its own seat may sit inside them.
            bool takesTightly(double[] box) =>
                takes(box) && !zones.Concat(otherViews).Any(zone => RectGeometry.Intersect(box, zone));
            bool seats(double[] box) =>
                takesTightly(box) && AnnotationSeatRules.OffsetFromFeature(tip, box) <= reach;

            // A clear balloon is seated before any of those below it, so it blocks them rather
            // than being pushed aside by them.
            if (takes(callout.Box))
            {
                occupied.Add(callout.Box);
                continue;
            }
            var slot = Staggered(callout, occupied).FirstOrDefault(seats)
                ?? BesideItsView(callout, occupied, fixedLines, drawable, seats);
            if (slot is null)
            {
                stillOverlapping.Add(callout.Id);
                occupied.Add(callout.Box);
                continue;
            }
            moves.Add(new Move(callout.Id, slot));
            occupied.Add(slot);
        }

        return new Outcome(moves, stillOverlapping);
    }

    /// <summary>
    /// The candidate seats around a callout, in the order they are tried: the rows
    /// stacked above and below its own seat, then its seat mirrored across the leader tip,
    /// then the rows stacked above and below that mirrored seat.
    /// </summary>
    private static IEnumerable<double[]> Staggered(Callout callout, IReadOnlyList<double[]> occupied)
    {
        var across = AcrossItsTip(callout);
        return JumpedThroughRows(callout.Box, occupied)
            .Concat([across])
            .Concat(JumpedThroughRows(across, occupied));
    }

    /// <summary>
    /// <paramref name="box" /> shifted one row at a time, up to three rows each way,
    /// alternating between the side away from the first seated box it overlaps and the
    /// side towards it. With nothing overlapped, the upward row comes first.
    /// </summary>
    private static IEnumerable<double[]> JumpedThroughRows(
        double[] box, IReadOnlyList<double[]> occupied)
    {
        // Each row moves one balloon height plus 0.003 m; a balloon 0.005 m tall steps 0.008 m, so
        // three rows reach 0.024 m each way.
        var step = RectGeometry.Height(box) + 0.003;
        // The occupant there is what the seat would strike; the first row of each pair
        // moves away from it.
        var taken = occupied.FirstOrDefault(seated => RectGeometry.Intersect(box, seated));
        // Only the first overlapped occupant decides the direction; the other rows are ignored, so
        // the opposite row may still collide and is left to the seat check.
        var direction = taken is not null && RectGeometry.CentreY(taken) > RectGeometry.CentreY(box)
            ? -1
            : 1;
        const int Rows = 3;
        // The pairs run outward, giving six candidates in order: +1, -1, +2, -2, +3, -3 rows in
        // the chosen direction.
        for (var lane = 1; lane <= Rows; lane++)
        {
            yield return RectGeometry.Translate(box, 0, direction * lane * step);
            yield return RectGeometry.Translate(box, 0, -direction * lane * step);
        }
    }

    private static double[] AcrossItsTip(Callout callout)
    {
        var tipX = callout.Tip[0];
        // Reflects x about the tip: with the tip at x = 0.10 and the box spanning 0.11 to 0.13,
        // the mirror spans 0.07 to 0.09; min and max swap so the result stays ordered, and y is
        // unchanged.
        return [2 * tipX - callout.Box[2], callout.Box[1], 2 * tipX - callout.Box[0], callout.Box[3]];
    }

    /// <summary>
    /// The nearest free band seat beside the view this callout numbers, or none.
    /// </summary>
    private static double[]? BesideItsView(
        Callout callout,
        IReadOnlyList<double[]> occupied,
        IReadOnlyList<DisplayLine> fixedLines,
        double[]? drawable,
        Func<double[], bool> takes)
    {
        // Steps of size plus 0.003 m follow the row spacing used above; the seat check passed here
        // already includes the leader limit and the keep-outs.
        return AnnotationBandSlots.NearestFree(
            callout.OwnOutline,
            callout.Box,
            0.003 + RectGeometry.Height(callout.Box),
            0.003 + RectGeometry.Width(callout.Box),
            3,
            callout.Tip,
            drawable,
            occupied,
            fixedLines,
            null,
            takes);
    }
}
