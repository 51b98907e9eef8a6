/*
 * Applies a chamfer to one corner of an existing sketch in an open Part or Assembly. After the
 * precondition check, ExecuteCore enters edit mode on the named sketch, selects the two segments
 * by pid, and calls CreateChamfer with either two distances or a distance and an angle, according
 * to the spec's Mode. Sketch segment counts read before and after the call feed
 * SketchChamferOutcome, which catches a chamfer that produced nothing. Every failure inside the
 * try block aborts the sketch edit before returning, while success clears the selection and exits
 * the sketch with save.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchChamfer;

public sealed class SketchChamferExecutor : FeatureOperatorBase<SketchChamferSpec>
{
    /// <summary>
    /// Only the document's presence and type are checked here; the sketch and segment pids are
    /// resolved later in ExecuteCore.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, SketchChamferSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named, then retry.");
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                "sketch_chamfer requires a Part or Assembly document.",
                "Open a .sldprt or .sldasm document.");
        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchChamferSpec spec)
    {
        var sketchManager = doc.SketchManager;
        if (sketchManager is null)
            return OperationResult.Error("SketchManager is unavailable.");

        // Enter edit mode on the EXISTING sketch, since CreateChamfer requires an active sketch.
        var (entered, failure) = SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName ?? "", spec.SketchPid);
        // This return sits outside the try block, so no AbortSketchEdit is issued for it.
        if (failure is not null) return failure;

        try
        {
            // Run the chamfer through the solver without snapping.
            using var solverStream = SketchDbCapture.ThroughTheSolverWithoutSnapping(
                SwApplicationContext.Current, sketchManager);

            // Select the two connected sketch segments by their introspected pids.
            if (!SketchEditHelper.TrySelectSegments(doc, spec.SegmentPids, 0))
            {
                // Exit the sketch edit so the document is not stranded mid-edit when the tool
                // reports failure.
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Could not select the two sketch segments by segmentPids.",
                    "Call get_sketch_introspection and pass segments[].pid for the corner's two segments.");
            }

            // Segment count before the chamfer, for readback.
            var before = SketchModifyVerification.TryGetSketchSegmentCount(doc);

            // Declared before the inner try so the result of either CreateChamfer branch is
            // visible to the outcome check below.
            ISketchSegment? chamferSegment;
            int afterResult;
            try
            {
                if (spec.Mode == SketchChamferMode.DistanceDistance)
                {
                    // Kind 1: CreateChamfer(1, d1, d2) — a distance+distance chamfer.
                    chamferSegment = sketchManager.CreateChamfer(
                        1,
                        spec.DistanceMeters,
                        spec.Distance2Meters);
                }
                else
                {
                    // Kind 0: CreateChamfer(0, d1, angle) — a distance+angle chamfer.
                    chamferSegment = sketchManager.CreateChamfer(
                        0,
                        spec.DistanceMeters,
                        spec.AngleRadians);
                }
            }
            catch (Exception ex)
            {
                // Handled here rather than by the outer catch so the error names CreateChamfer;
                // the edit is still aborted first.
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.Error($"CreateChamfer failed: {ex.Message}");
            }
            afterResult = SketchModifyVerification.TryGetSketchSegmentCount(doc);

            // A null return alone is not treated as failure: counts of 4 before and 4 after make
            // it a silent failure, 4 before and 6 after count as success, and a negative count
            // from either read skips the check.
            if (SketchChamferOutcome.IsSilentFailure(chamferSegment is not null, before, afterResult))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.SilentFailure(
                    $"CreateChamfer did not bevel the corner (distance {UnitConvert.MetersToMm(spec.DistanceMeters):F3} mm). "
                    + "Ensure the two segmentPids are lines that actually meet at a shared corner, and that the "
                    + "chamfer distances are smaller than both segment lengths; then retry get_sketch_introspection "
                    + "and pass fresh segmentPids.");
            }

            // Drops the two segment selections before leaving the sketch.
            doc.ClearSelection2(true);
            SketchEditHelper.ExitSketchSave(doc);

            // FeatureCountDelta stays 0 because the chamfer changes segments inside an existing
            // sketch rather than adding a feature; the receipt records the segment counts from
            // before and after.
            return new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                MutationReceipt = SketchEditReadback.Receipt(
                    "sketch_chamfer", spec.SketchName, SketchChangeExpectation.SegmentsAdded,
                    before, afterResult, false, "segment"),
                UserFacingMessage =
                    $"Applied sketch chamfer (distance {UnitConvert.MetersToMm(spec.DistanceMeters):F3} mm)."
            };
        }
        catch (Exception ex)
        {
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error($"Unexpected COM exception: {ex.Message}");
        }
    }
}
