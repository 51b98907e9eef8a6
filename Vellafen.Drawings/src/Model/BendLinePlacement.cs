using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Model
{
    /// <summary>
    /// The perpendicular distance from a bend line to the free edge it is placed against.
    /// Immutable.
    /// </summary>
    public sealed record BendLineDistance(int BendLine, int Edge, double DistanceMm);

    /// <summary>
    /// Where each of a face's bend lines rests among the free edges about it. Each line
    /// either has a distance to a parallel free edge or is listed as having no parallel
    /// edge. Immutable.
    /// </summary>
    public sealed record BendLinePlacements(
        IReadOnlyList<BendLineDistance> Placed,
        IReadOnlyList<int> WithoutAParallelEdge);

    /// <summary>
    /// Places a face's bend lines against its free edges, in millimetres.
    /// </summary>
    public static class BendLinePlacement
    {
        /// <summary>
        /// Two overlaps this close count as equally wide, millimetres.
        /// </summary>
        public const double OverlapTieMm = 0.1;

        /// <summary>
        /// An edge closer than this rests on the line, millimetres.
        /// </summary>
        public const double OnTheBendLineMm = 0.01;

        /// <summary>
        /// Removes the first stated distance within the tolerance of the position and
        /// returns whether there was one.
        /// </summary>
        public static bool TakeStated(List<double> statedMm, double positionMm, double toleranceMm)
        {
            // Only the first match is removed, so a distance stated twice is taken once on each
            // call.
            var stated = statedMm.FindIndex(distance => Math.Abs(distance - positionMm) <= toleranceMm);
            if (stated < 0) return false;

            statedMm.RemoveAt(stated);
            return true;
        }

        /// <summary>
        /// Where each of the face's bend lines rests among its free edges. Each line is
        /// placed against the parallel free edge with the widest overlap, and the nearer such
        /// edge is taken on a tie. A line with no such edge is listed apart.
        /// </summary>
        public static BendLinePlacements Place(
            IReadOnlyList<PlaneSegment> bendLines,
            IReadOnlyList<PlaneSegment> edges)
        {
            var placed = new List<BendLineDistance>();
            var unplaced = new List<int>();
            for (var line = 0; line < bendLines.Count; line++)
            {
                // Each line is placed on its own, so two lines may be placed against the same
                // edge.
                var edge = FreeEdgeOf(bendLines[line], edges);
                if (edge != null) placed.Add(new BendLineDistance(line, edge.Edge, edge.DistanceMm));
                else unplaced.Add(line);
            }

            return new BendLinePlacements(placed, unplaced);
        }

        /// <summary>
        /// The line's place among the edges about it. The candidate is an edge that is
        /// parallel with the line and overlaps it. Among the candidates whose overlap ties
        /// the widest, the nearest is taken. Null when there is no candidate.
        /// </summary>
        private static Candidate FreeEdgeOf(PlaneSegment bendLine, IReadOnlyList<PlaneSegment> edges)
        {
            var candidates = edges
                .Select((edge, index) => CandidateOf(bendLine, edge, index))
                .OfType<Candidate>()
                .ToList();
            // A line with no candidate is listed by Place among the lines without a parallel edge.
            if (candidates.Count == 0) return null;

            // Example: overlaps of 40.0, 39.95 and 30 keep the first two as tied within 0.1, and
            // the nearer of those two is taken.
            var widest = candidates.Max(candidate => candidate.OverlapMm);
            return candidates
                .Where(candidate => candidate.OverlapMm >= widest - OverlapTieMm)
                .OrderBy(candidate => candidate.DistanceMm)
                .First();
        }

        /// <summary>
        /// The edge's perpendicular distance from the line and its overlap along it. Null
        /// when the edge has no length, is not parallel with the line, rests on the line, or
        /// does not overlap it.
        /// </summary>
        private static Candidate CandidateOf(PlaneSegment bendLine, PlaneSegment edge, int index)
        {
            var direction = bendLine.Direction;
            // A zero-length edge has no direction to compare, so it is dropped before the parallel
            // test.
            if (edge.Length <= 0 || !ParallelDirections.Parallel(direction, edge.Direction)) return null;

            // The line's direction turned a quarter turn on the plane, so a dot product with it
            // gives the distance across the line.
            var across = new Vec3(-direction.Y, direction.X, 0);
            var firstOffset = new Vec3(edge.X1 - bendLine.X1, edge.Y1 - bendLine.Y1, 0);
            // The absolute value takes edges on either side of the line at the same distance.
            var distance = Math.Abs(firstOffset.Dot(across));
            if (distance < OnTheBendLineMm) return null;

            // Positions along the line are measured from its first endpoint, so the line itself
            // spans 0 to its length.
            var firstAt = firstOffset.Dot(direction);
            var secondAt = new Vec3(edge.X2 - bendLine.X1, edge.Y2 - bendLine.Y1, 0).Dot(direction);
            // Clamping to the line's span counts only the stretch both runs cover. Example: a line
            // 100 long and an edge spanning -20 to 60 overlap by 60.
            var overlap = Math.Min(Math.Max(firstAt, secondAt), bendLine.Length)
                        - Math.Max(Math.Min(firstAt, secondAt), 0);
            // An edge that only touches the line's end has zero overlap and is refused.
            return overlap > 0 ? new Candidate(index, distance, overlap) : null;
        }

        private sealed record Candidate(int Edge, double DistanceMm, double OverlapMm);
    }
}
