/*
 * Lets sketch modify operations tell whether an apply step moved segment geometry. Snapshots keyed
 * by segment PID are captured beforehand, and AnySegmentGeometryChanged re-resolves those PIDs and
 * compares fresh snapshots, counting an unresolvable segment as changed.
 */
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>Shared segment-batch verification for sketch modify operations.</summary>
public static class SketchModifyVerification
{
    /// <summary>
    /// Returns -1 when there is no active sketch, no segment array, or the interop call throws, so
    /// a failure differs from a real count of 0.
    /// </summary>
    public static int TryGetSketchSegmentCount(IModelDoc2 doc)
    {
        try
        {
            var sketch = (doc.SketchManager as ISketchManager)?.ActiveSketch;
            return (sketch?.GetSketchSegments() as object[])?.Length ?? -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>Returns true when any captured segment PID's endpoints differed after apply.</summary>
    public static bool AnySegmentGeometryChanged(
        IModelDoc2 doc,
        IReadOnlyDictionary<string, SketchTrimSegmentSnapshot> before,
        IReadOnlyList<string>? watchedPids = null)
    {
        // Watched and captured PIDs are compared after PersistentIdCodec normalization, so
        // differing spellings of one PID still match; uncaptured watched PIDs are skipped.
        if (watchedPids is { Count: > 0 })
        {
            var beforeByNormalized = new Dictionary<string, SketchTrimSegmentSnapshot>(StringComparer.Ordinal);
            foreach (var kvp in before)
            {
                var canonicalPid = kvp.Key;
                var snapshot = kvp.Value;
                beforeByNormalized[PersistentIdCodec.Normalize(canonicalPid)] = snapshot;
            }
            var expectedChangedPidCount = 0;

            foreach (var watchedPid in watchedPids)
            {
                if (string.IsNullOrWhiteSpace(watchedPid))
                    continue;
                if (!beforeByNormalized.TryGetValue(PersistentIdCodec.Normalize(watchedPid), out _))
                    continue;
                expectedChangedPidCount++;
                // A watched segment that no longer resolves counts as changed.
                if (!SketchSegmentPidSelector.TryResolveSegment(doc, watchedPid, out var seg) || seg is null)
                    return true;
                var after = SketchTrimSegmentSnapshot.Capture(seg);
                var before2 = beforeByNormalized[PersistentIdCodec.Normalize(watchedPid)];
                if (before2.HasGeometryChanged(after))
                    return true;
            }
            // If any watched PID was compared without change the answer is false; if none was
            // comparable the exhaustive pass runs instead.
            if (expectedChangedPidCount > 0)
                return false;
        }

        // Exhaustive fallback: a raw segment count or order change is NOT geometric change.
        foreach (var kvp in before)
        {
            var pid = kvp.Key;
            var b = kvp.Value;
            if (!SketchSegmentPidSelector.TryResolveSegment(doc, pid, out var seg) || seg is null)
                return true;
            var aSnap = SketchTrimSegmentSnapshot.Capture(seg);
            if (b.HasGeometryChanged(aSnap))
                return true;
        }

        return false;
    }

    public static Dictionary<string, SketchTrimSegmentSnapshot> CaptureAllSegmentSnapshots(IModelDoc2 doc)
    {
        var map = new Dictionary<string, SketchTrimSegmentSnapshot>();
        // Segments with no known PID get one looked up; those still without one are left out, and
        // a repeated PID keeps the last snapshot.
        foreach (var (knownPid, seg) in SketchSegmentPidSelector.EnumerateActiveSketchSegments(doc))
        {
            var pid = knownPid;
            if (string.IsNullOrWhiteSpace(pid))
                pid = SketchSegmentPidSelector.TryGetSegmentPid(doc, seg);
            if (string.IsNullOrWhiteSpace(pid))
                continue;
            map[pid!] = SketchTrimSegmentSnapshot.Capture(seg);
        }

        return map;
    }

    public static Dictionary<string, SketchTrimSegmentSnapshot> CaptureSegmentSnapshots(
        IModelDoc2 doc,
        IReadOnlyList<string> pids)
    {
        var map = new Dictionary<string, SketchTrimSegmentSnapshot>();
        // Unresolved PIDs are skipped, so the map may be smaller than pids; keys keep the caller's
        // spelling.
        foreach (var pid in pids)
        {
            if (!SketchSegmentPidSelector.TryResolveSegment(doc, pid, out var seg) || seg is null)
                continue;
            map[pid] = SketchTrimSegmentSnapshot.Capture(seg);
        }

        return map;
    }
}
