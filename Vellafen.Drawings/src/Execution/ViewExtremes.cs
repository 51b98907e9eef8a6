using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

// The two entities of a view that lie farthest apart along a direction, the span between them
// in millimetres, and what they were read off.
internal readonly record struct Extremes(
    Entity Min,
    Entity Max,
    double SpanMm,
    bool MinIsArc,
    bool MaxIsArc,
    string Source);

// Reads a drawn view's extent along a direction off its vertices and visible edges. An edge
// offers its own endpoints and, for a circular edge, the far points of its circle along the
// direction; a far point that cannot be shown to lie on the drawn edge is not proven.
internal static class ViewExtremes
{
    // The most candidate points the pair search scans.
    public const int MaxPairSearchPoints = 400;

    private const string FromVertices = "vertices";
    private const string FromEdges = "visible edges";
    private const string FromAPair = "an edge pair across the axis";
    private const string NoTwoPointsApart = "no two of the view's vertices or edges lie apart along it";
    private const string AHalfCircleMayDecideIt = "a half circle on its outline reaches only one of its two far points along it, and which one is not read";

    // The per-component geometry is tried first; the whole view is read only where that does not
    // span the wanted size. Where neither spans it, the per-component reading is preferred.
    public static Extremes? Spanning(IReadOnlyList<ScopeGeometry> perComponent, Func<List<ScopeGeometry>> wholeView, Vec3 along, double wantedMm)
    {
        var scoped = In(perComponent, along, wantedMm);
        // Matches is given the measured and wanted sizes in millimetres.
        if (scoped is { } scopedSpan && EnvelopeDimensionWriter.Matches(scopedSpan.SpanMm, wantedMm))
        {
            return scoped;
        }
        // A single scope with no component already is the whole view.
        if (perComponent.Count == 1 && perComponent[0].Scope.Component is null)
        {
            return scoped;
        }
        var whole = In(wholeView(), along, wantedMm);
        if (whole is { } wholeSpan && EnvelopeDimensionWriter.Matches(wholeSpan.SpanMm, wantedMm))
        {
            return whole;
        }
        // Neither reading matched, so the per-component one is returned when present, even where
        // the whole view spans wider.
        return scoped ?? whole;
    }

    // The widest extent along the direction, or none where an unproven far point of a circular
    // edge reaches past the proven points by more than half a millimetre.
    public static Extremes? Widest(IReadOnlyList<ScopeGeometry> geometry, Vec3 along, out string unmeasuredBecause)
    {
        var vertices = VertexPoints(geometry, along).ToList();
        var edges = EdgePoints(geometry, along).ToList();
        var provenEdges = edges.Where(point => point.Proven).ToList();
        // Reach is compared with and without the unproven circle far points; a gap over 0.5 mm
        // means the true extent hangs on a point not shown to lie on the drawn edge, so nothing is
        // measured.
        if (UnitConvert.MetersToMm(Reach(vertices.Concat(edges)) - Reach(vertices.Concat(provenEdges))) > 0.5)
        {
            unmeasuredBecause = AHalfCircleMayDecideIt;
            return null;
        }
        unmeasuredBecause = NoTwoPointsApart;
        // The failure reason is set before the result is known, so a caller reads it only when the
        // returned value is null.
        return Wider(Of(vertices, FromVertices, false), Of(provenEdges, FromEdges, true));
    }

    // Two points on different entities whose span matches the wanted size, choosing the pair
    // whose midpoint lies nearest the middle of all the points.
    public static Extremes? PairSpanning(IReadOnlyList<ScopeGeometry> geometry, Vec3 along, double wantedMm, out string? why)
    {
        why = null;
        var points = VertexPoints(geometry, along)
            .Concat(EdgePoints(geometry, along).Where(point => point.Proven))
            .ToList();
        if (points.Count < 2)
        {
            return null;
        }
        // The pair search compares every pair, so its cost grows with the square of the count; 400
        // points means about 80,000 pairs.
        if (points.Count > MaxPairSearchPoints)
        {
            why = $"the view exposes {points.Count} candidate points, past the {MaxPairSearchPoints} the pair search will scan";
            return null;
        }

        // The middle is the centre of the full range of points, not their average; for points at
        // 0, 10 and 100 mm it is 50 mm.
        var middle = (points.Min(p => p.Along) + points.Max(p => p.Along)) / 2;
        Extremes? best = null;
        var bestOffset = double.MaxValue;
        for (var i = 0; i < points.Count; i++)
        {
            for (var j = i + 1; j < points.Count; j++)
            {
                var first = points[i];
                var second = points[j];
                // Two points on the same entity cannot anchor a dimension between two entities, so
                // such a pair is passed over.
                if (ReferenceEquals(first.Entity, second.Entity))
                {
                    continue;
                }
                var spanMm = UnitConvert.MetersToMm(Math.Abs(second.Along - first.Along));
                if (!EnvelopeDimensionWriter.Matches(spanMm, wantedMm))
                {
                    continue;
                }
                var offset = Math.Abs((first.Along + second.Along) / 2 - middle);
                // A strict less-than keeps the first pair found when two pairs lie equally near
                // the middle.
                if (offset >= bestOffset)
                {
                    continue;
                }
                // Min is always the point lower along the direction, whichever order the loop met
                // the two in.
                var (low, high) = first.Along <= second.Along ? (first, second) : (second, first);
                bestOffset = offset;
                best = new Extremes(low.Entity, high.Entity, spanMm, low.Arc, high.Arc, FromAPair);
            }
        }
        return best;
    }

    // Vertices first, then the proven edge points, then every edge point; the first that spans
    // the wanted size wins, and otherwise the wider of the vertex and proven-edge readings.
    private static Extremes? In(IReadOnlyList<ScopeGeometry> geometry, Vec3 along, double wantedMm)
    {
        var fromVertices = Of(VertexPoints(geometry, along).ToList(), FromVertices, false);
        if (fromVertices is { } vertexSpan && EnvelopeDimensionWriter.Matches(vertexSpan.SpanMm, wantedMm))
        {
            return vertexSpan;
        }
        var edges = EdgePoints(geometry, along).ToList();
        var fromProvenEdges = Of(edges.Where(point => point.Proven).ToList(), FromEdges, true);
        if (fromProvenEdges is { } provenSpan && EnvelopeDimensionWriter.Matches(provenSpan.SpanMm, wantedMm))
        {
            return provenSpan;
        }
        // Only here are unproven circle far points allowed, and only when they give exactly the
        // wanted size; they never enter the fallback below.
        if (Of(edges, FromEdges, true) is { } edgeSpan && EnvelopeDimensionWriter.Matches(edgeSpan.SpanMm, wantedMm))
        {
            return edgeSpan;
        }
        return Wider(fromVertices, fromProvenEdges);
    }

    private static Extremes? Wider(Extremes? one, Extremes? other) =>
        other is { } second && (one is not { } first || second.SpanMm > first.SpanMm) ? other : one;

    private static Extremes? Of(IReadOnlyList<Point> points, string source, bool distinctEntities)
    {
        if (points.Count < 2)
        {
            return null;
        }
        // On equal positions the earliest point is kept for each end.
        var min = points.Aggregate((l, r) => r.Along < l.Along ? r : l);
        var max = points.Aggregate((l, r) => r.Along > l.Along ? r : l);
        // Edge readings need their two ends on different entities; vertex readings skip this
        // check, as each vertex is its own point.
        if (distinctEntities && ReferenceEquals(min.Entity, max.Entity))
        {
            return null;
        }
        return new Extremes(min.Entity, max.Entity, UnitConvert.MetersToMm(max.Along - min.Along), min.Arc, max.Arc, source);
    }

    private static double Reach(IEnumerable<Point> points)
    {
        var along = points.Select(point => point.Along).ToList();
        // An empty set has a reach of zero, so with no points at all the half-millimetre test in
        // Widest never trips.
        return along.Count != 0 ? along.Max() - along.Min() : 0d;
    }

    private static IEnumerable<Point> VertexPoints(IReadOnlyList<ScopeGeometry> geometry, Vec3 along) =>
        geometry.SelectMany(scope => scope.Vertices.Select(vertex =>
            new Point(vertex.Entity, Along(scope.Scope.ToDrawnModel, vertex.Point, along), false, true)));

    private static IEnumerable<Point> EdgePoints(IReadOnlyList<ScopeGeometry> geometry, Vec3 along) =>
        geometry.SelectMany(scope => scope.Edges.SelectMany(edge =>
            EdgePoints(edge, along, scope.Scope.ToDrawnModel)));

    private static IEnumerable<Point> EdgePoints(EdgeGeometry edge, Vec3 along, double[] toDrawnModel)
    {
        var ends = EdgeEnds.Of(edge.Ends);
        if (ends is { } span)
        {
            // Edge endpoints are always proven and never marked as arc points; only circle far
            // points carry the arc flag.
            yield return new Point(edge.Entity, Along(toDrawnModel, span.Start, along), false, true);
            yield return new Point(edge.Entity, Along(toDrawnModel, span.End, along), false, true);
        }
        if (edge.Circle is null)
        {
            yield break;
        }
        // The direction is taken back into the scope's own frame so the far points are found in
        // the circle's coordinates, then each is carried forward again to be projected.
        var direction = ComponentTransform.InverseTransformDirection(toDrawnModel, along).Normalized();
        foreach (var far in CircularEdgeReach.FarPointsAlong(edge.Circle, ends, direction))
        {
            yield return new Point(edge.Entity, Along(toDrawnModel, far.Point, along), true, far.Proven);
        }
    }

    private static double Along(double[] toDrawnModel, Vec3 point, Vec3 along) =>
        ComponentTransform.TransformPointMeters(toDrawnModel, point).Dot(along);

    private readonly record struct Point(Entity Entity, double Along, bool Arc, bool Proven);
}
