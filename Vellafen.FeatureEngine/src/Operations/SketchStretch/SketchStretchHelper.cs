/*
 * Holds the geometry checks around a sketch stretch. FindMoveSide reads each active segment's span
 * along the pull axis and passes the candidates to SketchStretchMoveSide. ValidateSelection and
 * RefuseEmptySelection turn a zero pull or an empty move side into refusals before anything moves.
 * TryDetectBrokenConnectivity compares endpoint contacts in snapshots taken before the stretch
 * with fresh snapshots taken after it.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchStretch;

public static class SketchStretchHelper
{
    /// <summary>
    /// 1e-5 m, i.e. 0.01 mm; endpoints closer than this count as touching.
    /// </summary>
    private const double EndpointTolM = 1e-5;

    /// <summary>
    /// Classifies the active sketch's segments against the pull without
    /// moving anything.
    /// </summary>
    public static SketchStretchMoveSide FindMoveSide(IModelDoc2 doc, SketchStretchPull pull)
    {
        var candidates = new List<SketchStretchCandidate>();
        foreach (var (listPid, segment) in SketchSegmentPidSelector.EnumerateActiveSketchSegments(doc))
        {
            // A segment that is not a line and exposes no midpoint gives no span and is left out
            // of the candidates.
            if (!TrySpanAlongPull(segment, pull.AlongY, out var minMm, out var maxMm))
                continue;
            // When the enumerator gives no pid, the pid is read from the entity itself.
            var id = string.IsNullOrWhiteSpace(listPid)
                ? FeatureEngine.Context.EntityPidReader.TryGetEntityPid(doc, segment)
                : listPid;
            candidates.Add(new SketchStretchCandidate(id, minMm, maxMm));
        }
        return SketchStretchMoveSide.Of(candidates, pull);
    }

    /// <summary>
    /// An empty request means auto-select and returns the move side; any non-empty request is
    /// returned as it is, even if it covers only part of the move side.
    /// </summary>
    public static IReadOnlyList<string> ResolveRequestedAgainstMoveSide(
        IReadOnlyList<string> requestedPids, IReadOnlyList<string> moveSide)
    {
        if (requestedPids.Count == 0)
            return moveSide;

        return requestedPids;
    }

    /// <summary>
    /// Refuse before the edit when there is demonstrably nothing to move.
    /// Explicit segmentPids that resolve pass as long as the pull is non-zero;
    /// otherwise segments must lie beyond the anchor.
    /// </summary>
    public static IOperationResult? ValidateSelection(
        IModelDoc2 doc,
        IReadOnlyList<string> requestedPids,
        SketchStretchMoveSide moveSide,
        SketchStretchPull pull)
    {
        // Explicit pids pass when at least one of them resolves and the pull is non-zero; in every
        // other case, including an empty request, RefuseEmptySelection decides.
        if (!pull.IsZero && AnyRequestedResolves(doc, requestedPids))
            return null;

        return RefuseEmptySelection(moveSide, pull);
    }

    public static IOperationResult? RefuseEmptySelection(
        SketchStretchMoveSide moveSide, SketchStretchPull pull)
    {
        // Zero pull is tested first, so it is refused even when segments lie beyond the anchor.
        if (pull.IsZero)
            return OperationResult.ValidationFailed(
                "Stretch delta is zero — dest must differ from base (use deltaXMm/deltaYMm or destXMm/destYMm).");

        if (moveSide.Pids.Count > 0)
            return null;

        var anchor = $"{pull.AxisName}={pull.AnchorMm:F2} mm";
        // Segments lie beyond the anchor but none has a pid, so the caller is told to fetch pids
        // and pass them explicitly, not to move the anchor.
        if (moveSide.HasUnaddressableSegments)
        {
            var n = moveSide.SegmentsOnMoveSide;
            var verb = n == 1 ? $"{n} segment lies" : $"{n} segments lie";
            return OperationResult.PreconditionFailed(
                $"{verb} beyond the anchor at {anchor} with no persistent id this stretch can select.",
                "Call get_sketch_introspection(sketchName=...) and pass those segments[].pid values as segmentPids.");
        }

        // With no reported extent the message names only the anchor; otherwise it also states the
        // sketch's span on the pull axis.
        var extent = moveSide.SketchExtentMm == null
            ? $"Nothing in this sketch lies beyond {anchor} in the pull direction. "
            : $"The sketch spans {pull.AxisName} {moveSide.SketchExtentMm} mm, so nothing lies beyond the anchor " +
              "in the pull direction. ";
        return OperationResult.ValidationFailed(
            $"No segments lie on the move side of the anchor at {anchor}. " +
            extent +
            "Put baseXMm/baseYMm on the edge that must STAY FIXED, so the geometry to " +
            "move is on the far side. Omit segmentPids to auto-select all entities that " +
            "should move together in one stretch call.");
    }

    /// <summary>
    /// Reports a failure when segment endpoints that met before the stretch
    /// no longer meet afterwards.
    /// </summary>
    public static bool TryDetectBrokenConnectivity(
        IModelDoc2 doc,
        IReadOnlyDictionary<string, SketchTrimSegmentSnapshot> before,
        out string? error)
    {
        error = null;
        // With zero or one segment there is no pair to compare.
        if (before.Count <= 1)
            return false;

        // Only pairs that touched before the stretch are checked, so segments that were already
        // apart never count as broken.
        var coincidentBefore = FindCoincidentEndpointPairs(before);
        if (coincidentBefore.Count == 0)
            return false;

        var after = SketchModifyVerification.CaptureAllSegmentSnapshots(doc);
        foreach (var (pidA, pidB) in coincidentBefore)
        {
            // A pair with either segment missing after the stretch is skipped; the first pair
            // still present but no longer touching sets the error.
            if (!after.TryGetValue(pidA, out var a)
                || !after.TryGetValue(pidB, out var b)
                || SharesEndpoint(a, b))
                continue;

            error =
                "Stretch disconnected the profile — corners that were connected before no longer meet. " +
                "Use keepRelations=true, put baseXMm/baseYMm on the fixed edge (not the moving edge), " +
                "and omit segmentPids to auto-select all entities on the move side.";
            return true;
        }

        return false;
    }

    private static bool AnyRequestedResolves(IModelDoc2 doc, IReadOnlyList<string> requestedPids)
    {
        foreach (var pid in requestedPids)
        {
            if (SketchSegmentPidSelector.TryResolveSegment(doc, pid, out _))
                return true;
        }
        return false;
    }

    private static bool TrySpanAlongPull(
        ISketchSegment segment, bool alongY, out double minMm, out double maxMm)
    {
        // A line gives its endpoint span, e.g. endpoints at x = 10 mm and 40 mm give [10, 40]; any
        // other segment with a midpoint gives a one-point span at that midpoint.
        if (SketchSegmentGeometry.TryGetLineEndpointsMeters(segment,
                out var x1, out var y1, out _, out var x2, out var y2, out _))
        {
            var start = UnitConvert.MetersToMm(alongY ? y1 : x1);
            var end = UnitConvert.MetersToMm(alongY ? y2 : x2);
            minMm = Math.Min(start, end);
            maxMm = Math.Max(start, end);
            return true;
        }
        if (SketchSegmentGeometry.TryGetMidpointMeters(segment, out var mx, out var my, out _))
        {
            var m = UnitConvert.MetersToMm(alongY ? my : mx);
            minMm = maxMm = m;
            return true;
        }
        minMm = maxMm = 0;
        return false;
    }

    private static bool SharesEndpoint(
        SketchTrimSegmentSnapshot a, SketchTrimSegmentSnapshot b)
        => EndpointsCoincident(a.StartX, a.StartY, a.StartZ, b.StartX, b.StartY, b.StartZ)
           || EndpointsCoincident(a.StartX, a.StartY, a.StartZ, b.EndX, b.EndY, b.EndZ)
           || EndpointsCoincident(a.EndX, a.EndY, a.EndZ, b.StartX, b.StartY, b.StartZ)
           || EndpointsCoincident(a.EndX, a.EndY, a.EndZ, b.EndX, b.EndY, b.EndZ);

    /// <summary>
    /// Each unordered pair is checked once because j starts above i, so n segments cost n(n-1)/2
    /// comparisons.
    /// </summary>
    private static List<(string A, string B)> FindCoincidentEndpointPairs(
        IReadOnlyDictionary<string, SketchTrimSegmentSnapshot> snapshots)
    {
        var pairs = new List<(string A, string B)>();
        var keys = snapshots.Keys.ToList();
        for (int i = 0; i < keys.Count; i++)
        for (int j = i + 1; j < keys.Count; j++)
        {
            var a = snapshots[keys[i]];
            var b = snapshots[keys[j]];
            if (SharesEndpoint(a, b))
                pairs.Add((keys[i], keys[j]));
        }
        return pairs;
    }

    private static bool EndpointsCoincident(
        double ax, double ay, double az, double bx, double by, double bz)
    {
        var dx = ax - bx;
        var dy = ay - by;
        var dz = az - bz;
        // Comparing squared distance with squared tolerance avoids a square root.
        return dx * dx + dy * dy + dz * dz <= EndpointTolM * EndpointTolM;
    }
}
