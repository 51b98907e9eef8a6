/*
 * Performs the extend for SketchExtendExecutor by selecting the segment through its PID at a pick
 * point and asking the sketch manager to extend the selection. Success rests on comparing the
 * segment's geometry before and after, not on the API's return value alone. One snapshot taken at
 * the start is shared by both the pick attempt and the opposite-endpoint attempt.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchExtend;

internal static class SketchExtendHelper
{
    /// <summary>
    /// Pick-and-extend: select the segment near the pick point, then SketchExtend. Success is verified by
    /// re-resolving the segment by PID and comparing its geometry; the opposite endpoint is tried as a fallback.
    /// </summary>
    public static bool TryExtend(IModelDoc2 doc, ISketchManager sketchMgr,
        string segmentPid, ISketchSegment segment, double pickXMeters, double pickYMeters, double pickZMeters)
    {
        // Taken once, before either attempt, so the second attempt is compared with the original
        // geometry and not with the state after the first.
        var before = SketchTrimSegmentSnapshot.Capture(segment);

        if (TryExtendAtPick(doc, sketchMgr, segmentPid, pickXMeters, pickYMeters, pickZMeters) &&
            HasGeometryChanged(doc, segmentPid, before))
            return true;

        // The fallback runs only when a pick near the other end can be derived. If not, the method
        // returns false.
        if (SketchSegmentGeometry.TryGetAlternateEndpointPick(
                segment, pickXMeters, pickYMeters, pickZMeters,
                out double altXm, out double altYm, out double altZm) &&
            TryExtendAtPick(doc, sketchMgr, segmentPid, altXm, altYm, altZm) &&
            HasGeometryChanged(doc, segmentPid, before))
            return true;

        return false;
    }

    private static bool TryExtendAtPick(IModelDoc2 doc, ISketchManager sketchMgr,
        string segmentPid, double pickX, double pickY, double pickZ)
    {
        // append false replaces any existing selection, so only this segment is selected when
        // SketchExtend runs.
        if (!SketchSegmentPidSelector.TrySelectSegmentAtPoint(doc, segmentPid, pickX, pickY, pickZ, append: false, mark: 0))
            return false;

        return InvokeSketchExtend(sketchMgr);
    }

    private static bool InvokeSketchExtend(ISketchManager sketchMgr)
    {
        try
        {
            // The zero arguments mean the extend acts on the current selection; any exception is
            // turned into false.
            return sketchMgr.SketchExtend(0, 0, 0);
        }
        catch
        {
            return false;
        }
    }

    private static bool HasGeometryChanged(IModelDoc2 doc, string segmentPid, SketchTrimSegmentSnapshot before)
    {
        // The segment is read again by PID to get its current geometry. A PID that no longer
        // resolves counts as no change.
        if (!SketchSegmentPidSelector.TryResolveSegment(doc, segmentPid, out var after) || after == null)
            return false;
        return before.HasGeometryChanged(SketchTrimSegmentSnapshot.Capture(after));
    }
}
