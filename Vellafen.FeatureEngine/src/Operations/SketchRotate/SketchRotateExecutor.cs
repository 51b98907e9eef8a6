/*
 * Rotates sketch segments in an open part or assembly. The flow is: enter edit mode on the target
 * sketch, record where the segments sit and how many segments the sketch has, select the segments
 * by PID, and call RotateOrCopy with the centre in metres and the angle in radians. The segments
 * are then measured again against the expected in-plane transform. If nothing moved, a no-op
 * refusal is returned. Otherwise the sketch edit is saved and a receipt compares the before and
 * after states. The selection-failure path and both exception paths abort the sketch edit before
 * returning.
 */
using System;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchRotate;

public sealed class SketchRotateExecutor : FeatureOperatorBase<SketchRotateSpec>
{
    /// <summary>
    /// Checks only the document kind; whether the sketch exists is settled when ExecuteCore tries
    /// to enter it.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, SketchRotateSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail("No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named.");
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail("sketch_rotate_entities requires Part or Assembly.", "Open .sldprt or .sldasm.");
        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchRotateSpec spec)
    {
        // A null name becomes an empty string so that a target given only by PID still reaches the
        // helper.
        var enter = SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName ?? "", spec.SketchPid);
        // A refusal here returns before the try block, so there is no sketch edit to abort.
        if (enter.Failure is { } enterRefusal)
            return enterRefusal;

        try
        {
            // The baseline must be captured before selection and rotation, because Measure
            // compares the final positions against it.
            var baseline = SketchTransformReadback.Capture(doc, spec.SegmentPids);
            // The before and after segment counts let the receipt tell a copy, where the count
            // grows, from a move, where it stays the same.
            var segmentCountBefore = SketchModifyVerification.TryGetSketchSegmentCount(doc);

            if (!SketchEditHelper.TrySelectSegments(doc, spec.SegmentPids))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Could not select segmentPids for rotate.",
                    "Refresh segments[].pid from get_sketch_introspection.");
            }

            // RotateOrCopy takes radians; for example 90° becomes about 1.5708.
            var angleRad = UnitConvert.DegreesToRadians(spec.AngleDegrees);
            try
            {
                var ext = (IModelDocExtension)doc.Extension;
                // The centre coordinates are converted from millimetres to metres. The axis
                // components are passed unconverted, since they give a direction rather than a
                // length. NumCopies is passed even when Copy is false.
                ext.RotateOrCopy(
                    spec.Copy,
                    spec.NumCopies,
                    spec.KeepRelations,
                    UnitConvert.MmToMeters(spec.CenterXMm),
                    UnitConvert.MmToMeters(spec.CenterYMm),
                    UnitConvert.MmToMeters(spec.CenterZMm),
                    spec.AxisXMm,
                    spec.AxisYMm,
                    spec.AxisZMm,
                    angleRad);
            }
            catch (Exception ex)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.Error($"RotateOrCopy failed: {ex.Message}");
            }

            // Clears the selection that TrySelectSegments made before counting, measuring and
            // saving.
            doc.ClearSelection2(true);
            var segmentCountAfter = SketchModifyVerification.TryGetSketchSegmentCount(doc);

            // Read back where the rotation actually put the entities so the reply says what moved
            // rather than that the call returned. A null transform means the axis was not the
            // in-plane Z; the copy count tells a copy from a move.
            var measured = SketchTransformReadback.Measure(
                doc, baseline, InPlaneRotation(spec, angleRad),
                copies: spec.Copy ? spec.NumCopies : 0);
            // Typical causes of Unchanged are an angle of 0 or a centre lying on the selected
            // geometry. This path returns without ExitSketchSave.
            if (measured.Outcome == SketchEditOutcome.Unchanged)
                return SketchTransformNoOp.Refusal(doc, "Rotate",
                    "Read the current entity coordinates with get_sketch_introspection " +
                    "(segments[].startMm/endMm), then confirm angleDegrees != 0 and the center " +
                    "is not coincident with every selected entity before retrying.");

            SketchEditHelper.ExitSketchSave(doc);

            // For example, Copy true with two PIDs, 45° and centre (10, 0) gives "Copied and
            // rotated 2 entities by 45.00° about (10.00, 0.00) mm."
            var result = new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                Warnings = SketchTransformReadback.Warnings(measured),
                MutationReceipt = SketchTransformReadback.Receipt(
                    "sketch_rotate_entities", spec.SketchName, measured,
                    spec.Copy ? SketchChangeExpectation.SegmentsAdded
                              : SketchChangeExpectation.GeometryMovedSameCount,
                    segmentCountBefore, segmentCountAfter),
                UserFacingMessage =
                    $"{(spec.Copy ? "Copied and r" : "R")}otated {spec.SegmentPids.Count} " +
                    $"entit{(spec.SegmentPids.Count == 1 ? "y" : "ies")} " +
                    $"by {spec.AngleDegrees:F2}° about ({spec.CenterXMm:F2}, {spec.CenterYMm:F2}) mm.",
            };
            return result;
        }
        catch (Exception ex)
        {
            // Covers failures from capture, counting, measurement or receipt building, all of
            // which happen inside the sketch edit.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error($"Unexpected COM exception: {ex.Message}");
        }
    }

    // In-plane rotation about the centre, or null when the axis is not the in-plane Z axis.
    private static SketchTransform? InPlaneRotation(SketchRotateSpec spec, double angleRad)
    {
        // An axis counts as in-plane only when X and Y are within 1e-9 of zero and Z is not. For
        // example, (0, 0, -1) passes and a 90° request becomes −π/2, while (0, 1, 0) yields null.
        if (Math.Abs(spec.AxisXMm) > 1e-9 || Math.Abs(spec.AxisYMm) > 1e-9 || Math.Abs(spec.AxisZMm) <= 1e-9)
            return null;
        return SketchTransform.Rotation(
            new SketchPointM(UnitConvert.MmToMeters(spec.CenterXMm), UnitConvert.MmToMeters(spec.CenterYMm)),
            Math.Sign(spec.AxisZMm) * angleRad);   // a negative Z axis reverses the rotation sense
    }
}
