using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchTrimCorner;

/// <summary>
/// A SOLIDWORKS pick request: an internal object name and its model-space coordinates.
/// </summary>
/// <param name="Name">Internal segment name, or empty for a name-independent pick.</param>
/// <param name="Point">World coordinates passed to <c>SelectByID2</c>.</param>
public readonly record struct SketchTrimCornerPickCall(string Name, SketchTrimCornerPoint Point);

/// <summary>
/// Sketch-line selection used to stage deterministic SketchTrim picks.
/// Internal SOLIDWORKS item names stay here; callers pass only SketchPid/segment PID.
/// </summary>
public static class SketchTrimCornerSelection
{
    /// <summary>
    /// SelectByID2 matches this type string, so picks hit only sketch segments.
    /// </summary>
    private const string SegmentType = "SKETCHSEGMENT";
    private const int PickMark = 0;

    /// <summary>
    /// Reads a straight segment's model-space endpoints; returns <c>false</c> when none are available.
    /// </summary>
    /// <param name="segment">Resolved sketch segment.</param>
    /// <param name="line">Endpoints when the returned value is <c>true</c>.</param>
    public static bool TryReadLine(ISketchSegment segment, out SketchTrimCornerLine line)
    {
        line = default;
        if (!SketchSegmentGeometry.TryGetLineEndpointsMeters(
                segment,
                out var startX,
                out var startY,
                out var startZ,
                out var endX,
                out var endY,
                out var endZ))
        {
            return false;
        }

        line = new SketchTrimCornerLine(
            new SketchTrimCornerPoint(startX, startY, startZ),
            new SketchTrimCornerPoint(endX, endY, endZ));
        return true;
    }

    /// <summary>
    /// Lists the object-name pick and, when a sketch frame is known, a name-independent
    /// pick converted to model space.
    /// </summary>
    /// <param name="segmentName">Internal segment name, or <c>null</c> when unavailable.</param>
    /// <param name="sketchPick">Pick coordinates.</param>
    /// <param name="sketchFrame">Active sketch frame, or <c>null</c> when unavailable.</param>
    public static IReadOnlyList<SketchTrimCornerPickCall> PickCalls(
        string? segmentName,
        SketchTrimCornerPoint sketchPick,
        SketchDatum.Frame? sketchFrame)
    {
        // The named pick is tried before the coordinate-only pick; TrySelectKeepSide stops at the
        // first call that succeeds.
        var calls = new List<SketchTrimCornerPickCall>(2);
        if (!string.IsNullOrWhiteSpace(segmentName))
        {
            calls.Add(new SketchTrimCornerPickCall(segmentName.Trim(), sketchPick));
        }

        if (sketchFrame is { } frame)
        {
            // An empty name makes SelectByID2 select by location alone, so the point must be in
            // model space, not sketch space.
            calls.Add(new SketchTrimCornerPickCall("", ToModelSpace(frame, sketchPick)));
        }

        return calls;
    }

    /// <summary>
    /// Converts sketch-space coordinates (Z along the sketch normal) to model-space coordinates.
    /// </summary>
    public static SketchTrimCornerPoint ToModelSpace(
        SketchDatum.Frame frame,
        SketchTrimCornerPoint sketchPick)
    {
        var origin = SketchDatum.SketchToModel(
            frame,
            new SketchPointM(sketchPick.X, sketchPick.Y));
        // The sketch normal is taken as X cross Y, so sketch Z is an offset along it; with a zero
        // Z the point stays on the sketch plane.
        var normal = frame.XAxis.Cross(frame.YAxis);
        return new SketchTrimCornerPoint(
            origin.X + normal.X * sketchPick.Z,
            origin.Y + normal.Y * sketchPick.Z,
            origin.Z + normal.Z * sketchPick.Z);
    }

    /// <summary>
    /// Selects the segment at its keep-side pick and confirms the selection holds it,
    /// honoring append or replace semantics.
    /// </summary>
    /// <param name="doc">Active sketch document.</param>
    /// <param name="segment">Resolved segment for selection-name lookup.</param>
    /// <param name="pick">Model-space point on the desired keep interval.</param>
    /// <param name="append">Append (<c>true</c>) or replace (<c>false</c>) selection.</param>
    public static bool TrySelectKeepSide(
        IModelDoc2 doc,
        ISketchSegment segment,
        SketchTrimCornerPoint pick,
        bool append)
    {
        try
        {
            var extension = doc.Extension;
            if (extension is null)
            {
                return false;
            }

            // A negative count means the selection manager could not be read; the selection is
            // left unchanged in that case.
            var previousCount = SelectedCount(doc);
            if (previousCount < 0)
            {
                return false;
            }

            // Replace mode leaves exactly one selected object; append mode adds one to what was
            // selected before.
            var expectedCount = append ? previousCount + 1 : 1;
            var sketchFrame = ActiveSketchFrame(doc);
            foreach (var call in PickCalls(
                         SketchSegmentGeometry.TryGetSelectionName(segment),
                         pick,
                         sketchFrame))
            {
                if (extension.SelectByID2(
                        call.Name,
                        SegmentType,
                        call.Point.X,
                        call.Point.Y,
                        call.Point.Z,
                        append,
                        PickMark,
                        null,
                        0))
                {
                    // Only the first call that returns true is checked; if that check fails, the
                    // later pick call is not tried.
                    return SelectionHoldsSegment(doc, segment, expectedCount);
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Returns the active sketch frame, if SolidWorks can provide it.</summary>
    private static SketchDatum.Frame? ActiveSketchFrame(IModelDoc2 doc)
    {
        try
        {
            // Reading the frame can throw when no sketch is active; ActiveSketchFrame returns null
            // then, so only the named pick is tried.
            return SketchDatum.TryReadFrame(doc.SketchManager?.ActiveSketch);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Reads the current SelectionMgr count without changing selection.</summary>
    private static int SelectedCount(IModelDoc2 doc)
    {
        try
        {
            // The -1 mark counts selections of every mark, so the total matches what SelectByID2
            // with mark 0 adds.
            return doc.SelectionManager is ISelectionMgr selection
                ? selection.GetSelectedObjectCount2(-1)
                : -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Confirms the active selection has the expected count and its last selected
    /// object is the same durable segment whose keep side was requested.
    /// </summary>
    private static bool SelectionHoldsSegment(
        IModelDoc2 doc,
        ISketchSegment segment,
        int expectedCount)
    {
        if (SelectedCount(doc) != expectedCount)
        {
            return false;
        }

        // SelectionManager indices are 1-based, so index expectedCount is the object just added.
        var selected = (doc.SelectionManager as ISelectionMgr)?.GetSelectedObject6(expectedCount, -1)
            as ISketchSegment;
        if (selected is null)
        {
            return false;
        }

        var expectedPid = SketchSegmentPidSelector.TryGetSegmentPid(doc, segment);
        var actualPid = SketchSegmentPidSelector.TryGetSegmentPid(doc, selected);
        // When either PID cannot be read, the count and segment-type checks alone decide the
        // match; PIDs are compared only when both are present.
        return string.IsNullOrWhiteSpace(expectedPid) ||
               string.IsNullOrWhiteSpace(actualPid) ||
               string.Equals(actualPid, expectedPid, System.StringComparison.Ordinal);
    }
}
