/*
 * Carries out a parsed scale request. It checks that a Part or Assembly is open, enters edit mode
 * on the target sketch, and selects the segments by PID. It captures a baseline and calls
 * ScaleOrCopy, then measures the read-back geometry against the expected scaling. A measured
 * no-change returns a refusal without saving. Otherwise the sketch is exited with save, and the
 * result carries a receipt with before and after segment counts. The selection failure, the
 * ScaleOrCopy failure and any unexpected exception each abort the sketch edit before returning.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchScale;

public sealed class SketchScaleExecutor : FeatureOperatorBase<SketchScaleSpec>
{
    /// <summary>
    /// Only the document's presence and type are checked here. The sketch and its segments are
    /// resolved later, in ExecuteCore.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, SketchScaleSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named.");
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                "sketch_scale_entities requires Part or Assembly.",
                "Open .sldprt or .sldasm.");
        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchScaleSpec spec)
    {
        // The entered sketch is discarded and only the refusal is used. An empty name is passed
        // when the caller identified the sketch by PID alone.
        var (_, editRefusal) = SketchEditHelper.TryEnterSketchEdit(
            doc,
            spec.SketchName ?? "",
            spec.SketchPid);
        if (editRefusal is not null)
            return editRefusal;

        try
        {
            // The baseline and segment count are read before the selection and the scale, so that
            // Measure and the receipt compare against the pre-scale geometry.
            var baseline = SketchTransformReadback.Capture(doc, spec.SegmentPids);
            var segmentCountBefore = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            // ScaleOrCopy acts on the current selection, so a failed selection must stop here
            // rather than scale whatever else is selected.
            if (!SketchEditHelper.TrySelectSegments(doc, spec.SegmentPids))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Could not select segmentPids for scale.",
                    "Refresh segments[].pid from get_sketch_introspection.");
            }

            try
            {
                // The centre is converted from millimetres to metres for the API, and the Z centre
                // defaults to 0 when it is not given. Copy and NumCopies decide whether the
                // originals move or copies are added.
                doc.Extension.ScaleOrCopy(
                    spec.Copy,
                    spec.NumCopies,
                    UnitConvert.MmToMeters(spec.CenterXMm),
                    UnitConvert.MmToMeters(spec.CenterYMm),
                    UnitConvert.MmToMeters(spec.CenterZMm),
                    spec.ScaleFactor);
            }
            catch (Exception ex)
            {
                // The sketch edit is aborted so that the document does not stay in sketch mode
                // after a failed scale.
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.Error($"ScaleOrCopy failed: {ex.Message}");
            }

            doc.ClearSelection2(true);
            var segmentCountAfter = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            // The expected transform is a 2D scaling about (cx, cy) in metres, and the Z centre
            // plays no part in it. The copy count passed is 0 when the originals move. For
            // example, copy=true with numCopies=2 passes 2.
            var measurement = SketchTransformReadback.Measure(
                doc,
                baseline,
                SketchTransform.Scaling(
                    new SketchPointM(
                        UnitConvert.MmToMeters(spec.CenterXMm),
                        UnitConvert.MmToMeters(spec.CenterYMm)),
                    spec.ScaleFactor),
                spec.Copy ? spec.NumCopies : 0);

            // Unchanged means the read-back geometry matches the baseline. The tool refuses
            // instead of reporting success, and ExitSketchSave is not called on this path.
            if (measurement.Outcome == SketchEditOutcome.Unchanged)
            {
                return SketchTransformNoOp.Refusal(
                    doc,
                    "Scale",
                    retryHint: "Read the current entity coordinates with get_sketch_introspection (segments[].startMm/endMm), then confirm scaleFactor != 1 and the center is on/near the selected entities before retrying.");
            }

            SketchEditHelper.ExitSketchSave(doc);

            // FeatureCountDelta is 0 because the geometry is edited inside an existing sketch. The
            // receipt expects added segments for a copy and moved geometry with the same count
            // otherwise. Example: copy=false, three PIDs, factor 2 and centre (0, 0) give "Scaled
            // 3 entities by factor 2.0000 about (0.00, 0.00) mm."
            return new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                Warnings = SketchTransformReadback.Warnings(measurement),
                MutationReceipt = SketchTransformReadback.Receipt(
                    "sketch_scale_entities",
                    spec.SketchName,
                    measurement,
                    spec.Copy ? SketchChangeExpectation.SegmentsAdded : SketchChangeExpectation.GeometryMovedSameCount,
                    segmentCountBefore,
                    segmentCountAfter),
                UserFacingMessage =
                    $"{(spec.Copy ? "Copied and s" : "S")}caled {spec.SegmentPids.Count} entit{(spec.SegmentPids.Count == 1 ? "y" : "ies")} "
                    + $"by factor {spec.ScaleFactor:F4} about ({spec.CenterXMm:F2}, {spec.CenterYMm:F2}) mm.",
            };
        }
        catch (Exception ex)
        {
            // The outer catch covers exceptions from the capture, the selection, the read-back or
            // the save, and aborts the edit before returning an error.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error($"Unexpected COM exception: {ex.Message}");
        }
    }
}
