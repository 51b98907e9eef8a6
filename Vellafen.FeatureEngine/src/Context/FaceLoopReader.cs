using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>Enumerates a face's boundary loops, classifying each for opening detection.</summary>
internal static class FaceLoopReader
{
    /// <summary>
    /// Vertex points are compared per axis in metres. 1e-7 m is 0.1 µm.
    /// </summary>
    private const double VertexMatchToleranceM = 1e-7;

    /// <summary>
    /// Walks <paramref name="face"/>'s loop chain via <c>IFace2.GetFirstLoop</c> /
    /// <c>ILoop2.GetNext</c> and classifies each loop (closure, edge count, outer flag, circle
    /// area/radius/center). Returns <c>null</c> on a transient COM throw so the caller leaves the
    /// topology evidence unchanged.
    /// </summary>
    /// <param name="doc">Document hosting the face (component-local source of <c>componentXf</c>).</param>
    /// <param name="face">The face whose loops to enumerate.</param>
    /// <param name="componentXf">Component <c>IMathTransform.ArrayData</c>, or <c>null</c>.</param>
    internal static List<FaceLoopInfo>? Collect(IModelDoc2 doc, IFace2 face, double[]? componentXf)
    {
        try
        {
            List<FaceLoopInfo> loops = new List<FaceLoopInfo>();
            object? loopObj = face.GetFirstLoop();
            int safety = 0;
            // The loop count is capped at 32 so a loop chain that never ends in null cannot spin
            // forever. Loops beyond 32 are ignored.
            while (loopObj is not null && safety++ < 32)
            {
                // A non-loop object ends the walk but keeps the loops already collected.
                if (loopObj is not ILoop2 loop)
                    break;
                FaceLoopInfo? classified = ClassifyLoop(doc, loop, componentXf);
                if (classified is not null)
                    loops.Add(classified);
                loopObj = loop.GetNext();
            }
            // An empty result returns null, the same as a COM throw, so callers cannot tell "no
            // loops" apart from "failed".
            return loops.Count > 0 ? loops : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Per-loop classification: <c>IsOuter()</c> (outer vs inner), edge count (with a fallback
    /// to the edge array length), and area / radius / center via <see cref="MeasureLoop"/>.
    /// </summary>
    /// <param name="doc">Hosting document (component-local source of <c>componentXf</c>).</param>
    /// <param name="loop">The loop to classify.</param>
    /// <param name="componentXf">Component <c>IMathTransform.ArrayData</c>, or <c>null</c>.</param>
    private static FaceLoopInfo? ClassifyLoop(IModelDoc2 doc, ILoop2 loop, double[]? componentXf)
    {
        try
        {
            bool? isOuter = null;
            // Each probe is isolated, so a failed IsOuter leaves the flag unknown (null) without
            // losing edge count or area.
            try { isOuter = loop.IsOuter(); } catch { isOuter = null; }

            int edgeCount = 0;
            try { edgeCount = loop.GetEdgeCount(); } catch { edgeCount = 0; }

            // This sits outside the inner try blocks, so a GetEdges throw discards the whole loop
            // (null) instead of just the measurement.
            object[] edgeObjsForCount = loop.GetEdges() as object[];
            // The array length is used only when GetEdgeCount failed or reported zero or less.
            if (edgeObjsForCount is not null && edgeObjsForCount.Length > 0 && edgeCount <= 0)
                edgeCount = edgeObjsForCount.Length;

            double? areaMm2 = null, radiusMm = null;
            double[] centerMm = null;

            if (edgeObjsForCount is not null)
            {
                MeasureLoop(edgeObjsForCount, out areaMm2, out radiusMm, out centerMm);
            }

            return new FaceLoopInfo
            {
                IsOuter = isOuter,
                EdgeCount = edgeCount,
                AreaMm2 = areaMm2,
                RadiusMm = radiusMm,
                CenterMm = ComponentTransform.PointMmOrNull(componentXf, centerMm),
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Area + radius + center for a loop's boundary <paramref name="edgeObjs"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One closed circular edge (no start vertex) -> radius, center and disc area from
    /// <c>TopologyCurveReader.TryGetCircleParams</c>. A multi-edge loop whose edges are all
    /// non-circular with real start and end vertices is measured only when those edges chain
    /// into a closed ring; area is then the enclosed (shoelace) area of the chained ring's
    /// points. Anything else is left <c>null</c>.
    /// </para>
    /// <para>
    /// All outputs <c>null</c> on any refusal or COM throw.
    /// </para>
    /// </remarks>
    /// <param name="edgeObjs">The loop's raw edge objects (<c>ILoop2.GetEdges</c>).</param>
    /// <param name="areaMm2">Out: 2-decimal mm^2 area, or <c>null</c>.</param>
    /// <param name="radiusMm">Out: radius (mm), or <c>null</c>.</param>
    /// <param name="centerMm">Out: component-local-mm circumcenter (3-vector), or <c>null</c>.</param>
    private static void MeasureLoop(object[] edgeObjs, out double? areaMm2, out double? radiusMm, out double[]? centerMm)
    {
        areaMm2 = null;
        radiusMm = null;
        centerMm = null;
        try
        {
            if (edgeObjs.Length == 0)
                return;

            if (edgeObjs.Length == 1)
            {
                if (edgeObjs[0] is not IEdge onlyEdge)
                    return;
                // A full circle has no start vertex.
                if (onlyEdge.GetStartVertex() is not null)
                    return;
                double? r = null; double[] c = null; double[] n = null;
                TopologyCurveReader.TryGetCircleParams(onlyEdge, ref r, ref c, ref n);
                if (!r.HasValue || r.Value <= 0)
                    return;
                radiusMm = r;
                centerMm = c;
                // This is the disc area in mm². For example, r = 5 mm gives π·25 ≈ 78.54.
                areaMm2 = Math.Round(Math.PI * r.Value * r.Value, 2);
                return;
            }

            // Multi-edge loop: no edge may be a full circle, and every edge needs both a
            // start and an end vertex with a 3-component point.
            List<(double[] A, double[] B)> segs = new List<(double[] A, double[] B)>(edgeObjs.Length);
            foreach (object raw in edgeObjs)
            {
                if (raw is not IEdge e)
                    return;
                double? rDummy = null; double[] cDummy = null; double[] nDummy = null;
                TopologyCurveReader.TryGetCircleParams(e, ref rDummy, ref cDummy, ref nDummy);
                // Any edge with circle parameters, including an arc, aborts the polygon path,
                // because straight chords would misstate the area.
                if (rDummy.HasValue)
                    return;
                IVertex sv = e.GetStartVertex() as IVertex;
                IVertex ev = e.GetEndVertex() as IVertex;
                if (sv is null || ev is null)
                    return;
                double[] a = sv.GetPoint() as double[];
                double[] b = ev.GetPoint() as double[];
                // Fewer than three coordinates would break SamePoint and the cross product, so
                // such an edge abandons the measurement.
                if (a is null || b is null || a.Length < 3 || b.Length < 3)
                    return;
                segs.Add((a, b));
            }

            List<double[]> ring = ChainSegmentsIntoRing(segs);
            if (ring is not null)
                areaMm2 = Math.Round(PolygonAreaMm2(ring), 2);
        }
        catch
        {
            areaMm2 = null;
            radiusMm = null;
            centerMm = null;
        }
    }

    /// <summary>
    /// Order the segments end-to-end (greedy nearest-endpoint chain from segment 0) and return the
    /// ring only if it is closed (returns near segment 0's start). <c>null</c> when fewer than
    /// three segments are given or the segments do not chain into a single closed ring.
    /// </summary>
    private static List<double[]> ChainSegmentsIntoRing(List<(double[] A, double[] B)> segments)
    {
        // Two segments cannot enclose a polygon with straight sides, so fewer than three is
        // refused.
        if (segments.Count < 3)
            return null;

        bool[] used = new bool[segments.Count];
        used[0] = true;
        List<double[]> ring = new List<double[]>(segments.Count) { segments[0].A };
        double[] prevEnd = segments[0].B;

        for (int step = 1; step < segments.Count; step++)
        {
            int next = -1;
            bool reversed = false;
            for (int i = 0; i < segments.Count; i++)
            {
                if (used[i])
                    continue;
                // Matching the start means the segment is walked forward; matching its end means
                // it is reversed. The first match wins, so the chain is greedy.
                if (SamePoint(segments[i].A, prevEnd))
                {
                    next = i;
                    reversed = false;
                    break;
                }
                if (SamePoint(segments[i].B, prevEnd))
                {
                    next = i;
                    reversed = true;
                    break;
                }
            }
            if (next < 0)
                return null; // chain broke - a gap between consecutive boundary edges

            used[next] = true;
            // The point added is the shared vertex where the previous segment ended. The last
            // segment's end is checked against ring[0] rather than added, so each vertex appears
            // exactly once.
            ring.Add(prevEnd); // emit this segment's first point (mapped boundary vertex)
            prevEnd = reversed ? segments[next].A : segments[next].B;
        }

        if (!SamePoint(prevEnd, ring[0]))
            return null; // segments did not close into a single ring

        return ring;
    }

    /// <summary>Half the magnitude of <c>sum(cross(ring[i], ring[i+1]))</c> - the enclosed polygon's
    /// area, converted from m^2 to mm^2.</summary>
    private static double PolygonAreaMm2(List<double[]> ring)
    {
        double sx = 0, sy = 0, sz = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            double[] p = ring[i];
            double[] q = ring[(i + 1) % ring.Count];
            // This is the vector-area sum, so the result is independent of plane orientation and
            // of winding. For example, a unit square in the XY plane gives sz = 2, so the area is
            // 1.
            sx += p[1] * q[2] - p[2] * q[1];
            sy += p[2] * q[0] - p[0] * q[2];
            sz += p[0] * q[1] - p[1] * q[0];
        }
        double magM2 = 0.5 * Math.Sqrt(sx * sx + sy * sy + sz * sz);
        // The vertices are in metres. For example, 1e-4 m² × 1e6 = 100 mm².
        return magM2 * 1e6; // m^2 -> mm^2
    }

    private static bool SamePoint(double[] a, double[] b) =>
        Math.Abs(a[0] - b[0]) <= VertexMatchToleranceM &&
        Math.Abs(a[1] - b[1]) <= VertexMatchToleranceM &&
        Math.Abs(a[2] - b[2]) <= VertexMatchToleranceM;
}
