/*
 * Carries out the split in SolidWorks. It first checks that a Part or Assembly is open, then
 * enters edit on the target sketch and calls SketchManager's open or closed split with the
 * millimetre coordinates converted to metres. Success is judged by comparing segment counts read
 * before and after the call. On a refusal or an exception it aborts the sketch edit. On success it
 * clears the selection, exits the sketch with a save, and returns a result carrying a mutation
 * receipt built from both counts.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchSplit;

/// <summary>
/// Splits a sketch segment — open segments (line/arc/spline) at one
/// point, closed loops / circles at two — breaking one entity into two or more.
/// </summary>
public sealed class SketchSplitExecutor : FeatureOperatorBase<SketchSplitSpec>
{
    /// <summary>
    /// Only the document type is checked here. Whether the sketch exists is left to
    /// TryEnterSketchEdit inside ExecuteCore, and each failure carries a hint naming the tool to
    /// use next.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, SketchSplitSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document " +
                "for a file the user named.");
        // Drawings and any other document type are refused.
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                "sketch_split_entities requires Part or Assembly.",
                "Open .sldprt or .sldasm.");
        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchSplitSpec spec)
    {
        var mgr = doc.SketchManager;
        if (mgr is null) return OperationResult.Error("SketchManager is unavailable.");

        // The second item of the returned tuple is an error result. When it is non-null it is
        // returned unchanged and no split is attempted. A null sketch name is passed on as an
        // empty string.
        if (SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName ?? "", spec.SketchPid).Item2 is { } editRefused)
            return editRefused;

        // Read after the sketch edit is entered and before the split. A negative value means the
        // count could not be read, as the checks below treat it.
        var segmentsBefore = SketchModifyVerification.TryGetSketchSegmentCount(doc);

        // The outer try covers everything after the edit is entered, including counting, exiting
        // and receipt building, so any late exception still aborts the sketch edit.
        try
        {
            object? result;
            // The inner try isolates failures of the split call itself and reports them as "Split
            // failed".
            try
            {
                // In closed mode the second point's X and Y are forced with !. The normalizer
                // guarantees they are set for Closed, while Z falls back to 0. In open mode only
                // the first point is sent.
                result = spec.Mode == SketchSplitMode.Closed
                    ? mgr.SplitClosedSegment(
                        UnitConvert.MmToMeters(spec.Split1XMm),
                        UnitConvert.MmToMeters(spec.Split1YMm),
                        UnitConvert.MmToMeters(spec.Split1ZMm),
                        UnitConvert.MmToMeters(spec.Split2XMm!.Value),
                        UnitConvert.MmToMeters(spec.Split2YMm!.Value),
                        UnitConvert.MmToMeters(spec.Split2ZMm ?? 0))
                    : mgr.SplitOpenSegment(
                        UnitConvert.MmToMeters(spec.Split1XMm),
                        UnitConvert.MmToMeters(spec.Split1YMm),
                        UnitConvert.MmToMeters(spec.Split1ZMm));
            }
            catch (Exception ex)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.Error("Split failed: " + ex.Message);
            }

            // Example: 4 before and 4 after means nothing was split. -1 before, or -1 after, means
            // the check is skipped and the API call is trusted.
            var segmentsAfter = SketchModifyVerification.TryGetSketchSegmentCount(doc);

            // The segment counts are the evidence: when both could be read and they did
            // not grow, nothing was split. When a count can't be read, the call is trusted.
            var noNewSegments = segmentsBefore >= 0
                                && segmentsAfter >= 0
                                && segmentsAfter <= segmentsBefore;

            // A closed split is refused only when it also returned nothing.
            if (spec.Mode == SketchSplitMode.Closed ? result is null && noNewSegments
                                                    : noNewSegments)
            {
                // The edit is aborted so the failed attempt is discarded rather than saved.
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.SilentFailure(
                    "Split did not create new segments. Place splitXMm/splitYMm ON the " +
                    "target entity (use segments[].startMm/endMm from introspection).");
            }

            // The selection is cleared before the sketch is exited and saved.
            doc.ClearSelection2(true);
            SketchEditHelper.ExitSketchSave(doc);

            // FeatureName falls back to "sketch" when only a pid identified the target. The
            // receipt is given both counts as read, even negative ones.
            return new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                MutationReceipt = SketchEditReadback.Receipt(
                    "sketch_split_entities", spec.SketchName,
                    SketchChangeExpectation.SegmentsAdded,
                    segmentsBefore, segmentsAfter, geometryMoved: false, countedThing: "segment"),
                UserFacingMessage = spec.Mode == SketchSplitMode.Closed
                    ? $"Split closed sketch entity at ({spec.Split1XMm:F2}, {spec.Split1YMm:F2}) " +
                      $"and ({spec.Split2XMm:F2}, {spec.Split2YMm:F2}) mm."
                    : $"Split sketch entity at ({spec.Split1XMm:F2}, {spec.Split1YMm:F2}) mm."
            };
        }
        catch (Exception ex)
        {
            // Aborting here too keeps a thrown exception from leaving the sketch open in edit
            // mode.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error("Unexpected COM exception: " + ex.Message);
        }
    }
}
