using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A place a dimension's far side can plausibly sit, and whether the edge's
/// endpoints say the edge reaches it.
/// </summary>
/// <param name="Point">A position on the view plane in metres.</param>
/// <param name="Proven">True when the edge's endpoints say it reaches <paramref name="Point"/>.</param>
internal readonly record struct FarPoint(Vec3 Point, bool Proven);

/// <summary>
/// The two candidate positions for a radius's far side, and the test that asks
/// which of them the edge actually reaches.
///
/// A radius runs from the rim to the centre, so its far side sits diametrically
/// opposite the rim point along the revolve. A laid circle's ellipse is
/// foreshortened along that axis in the drawn view, which is what makes the
/// two candidates differ. The edge's endpoints say which candidate
/// the edge spans.
/// </summary>
internal static class CircularEdgeReach
{
    private const double SweepToleranceRadians = 1e-6;
    private const double HalfTurnToleranceRadians = 1e-3;

    /// <summary>
    /// Every place the dimension's far side could sit, marked by whether
    /// <paramref name="ends"/> says the edge reaches it — proven or not.
    /// Either point lies on the circle and on the plane through the centre
    /// along <paramref name="along"/>.
    /// </summary>
    public static IEnumerable<FarPoint> FarPointsAlong(EdgeCircle circle, EdgeEnds? ends, Vec3 along)
    {
        // This keeps only the part of along that lies in the circle's plane.
        var inPlane = along - circle.Normal * along.Dot(circle.Normal);
        // When along is parallel to the normal, there is no in-plane direction, so the centre
        // itself is returned as proven.
        if (inPlane.Length <= 0)
        {
            yield return new FarPoint(circle.Centre, Proven: true);
            yield break;
        }

        // The in-plane vector is scaled to the radius. For example, radius 0.01 and in-plane
        // length 2 give a radial vector of length 0.01.
        var radial = inPlane * (circle.Radius / inPlane.Length);
        foreach (var point in new[] { circle.Centre - radial, circle.Centre + radial })
        {
            // A closed circle reaches both candidates. An open edge is judged by its endpoints:
            // Misses is dropped and MayReach is returned as unproven.
            var reach = circle.Closed ? Reach.Reaches : ReachOf(ends, circle.Centre, point);
            if (reach != Reach.Misses) yield return new FarPoint(point, Proven: reach == Reach.Reaches);
        }
    }

    private static Reach ReachOf(EdgeEnds? ends, Vec3 centre, Vec3 point)
    {
        // With no endpoints or no sweep, an open edge yields no candidate at all.
        if (ends is not { } e || e.Sweep is not { } sweep) return Reach.Misses;

        if (sweep >= Math.PI * 2 - SweepToleranceRadians) return Reach.Reaches;

        // Near a half turn the two unit vectors nearly cancel, so the bisector carries no
        // direction.
        if (Math.Abs(sweep - Math.PI) <= HalfTurnToleranceRadians) return Reach.MayReach;

        var mid = Towards(centre, e.Start) + Towards(centre, e.End);
        // Above a half turn, the sum of the endpoint directions points away from the arc, so it is
        // flipped.
        var bisector = (sweep < Math.PI ? mid : mid * -1).Normalized();
        // The clamp keeps Acos defined when rounding pushes the dot product past ±1. For example,
        // a sweep of π/2 reaches a point 30° from the bisector, since 30° ≤ 45°.
        var theta = Math.Acos(Math.Clamp(bisector.Dot(Towards(centre, point)), -1, 1));
        return theta <= sweep / 2 + SweepToleranceRadians ? Reach.Reaches : Reach.Misses;
    }

    private static Vec3 Towards(Vec3 from, Vec3 to) => (to - from).Normalized();

    /// <summary>Whether <see cref="EdgeEnds"/> say the edge spans the candidate.</summary>
    private enum Reach
    {
        /// <summary>The endpoints say the edge spans the candidate.</summary>
        Reaches,

        /// <summary>Inside the half-turn tolerance, where float dust decides.</summary>
        MayReach,

        Misses,
    }
}
