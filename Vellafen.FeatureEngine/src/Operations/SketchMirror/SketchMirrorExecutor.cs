/*
 * Mirrors sketch entities inside an existing sketch. The executor enters edit mode on the target
 * sketch and captures geometry baselines for the entities and the centerline. It then selects the
 * centerline with mark 2, appends each entity with mark 1, and calls SketchMirror. Next it checks
 * that the segment count grew and measures the mirrored geometry against a reflection about the
 * centerline. On success it exits the sketch and saves; every failure after entry aborts the
 * sketch edit, so the document is not left in edit mode.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchMirror;

public sealed class SketchMirrorExecutor : FeatureOperatorBase<SketchMirrorSpec>
{
    /// <summary>
    /// Only a missing document or a non-Part, non-Assembly document is rejected here. Sketch and
    /// segment lookup happen later, in ExecuteCore.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, SketchMirrorSpec spec)
    {
        if (doc == null)
        {
            return PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named.");
        }

        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                "sketch_mirror_entities requires Part or Assembly.",
                "Open .sldprt or .sldasm.");
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchMirrorSpec spec)
    {
        // Null SketchName is passed as "" so that the helper can locate the sketch by SketchPid
        // alone.
        var (_, enterFail) = SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName ?? "", spec.SketchPid);
        if (enterFail != null)
        {
            return enterFail;
        }

        SketchEditBaseline before;
        SketchEditBaseline andCenterline;
        int countBefore;
        try
        {
            // Baselines are taken before any selection or mirroring, so that Measure can compare
            // the post-mirror geometry with the original positions.
            before = SketchTransformReadback.Capture(doc, spec.EntitySegmentPids);
            andCenterline = SketchTransformReadback.Capture(doc, [spec.CenterlineSegmentPid]);
            // Clears any existing user selection so that only the centerline and the listed
            // entities take part in the mirror.
            doc.ClearSelection2(true);
            // The centerline goes in first with append false, which starts a fresh selection. Its
            // mark 2 tells SketchMirror which segment is the axis.
            if (!SketchSegmentPidSelector.TrySelectSegment(
                    doc,
                    spec.CenterlineSegmentPid,
                    append: false,
                    mark: 2))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Could not select centerlineSegmentPid.",
                    "Pass the construction centerline segment PID from get_sketch_introspection (isConstruction=true).");
            }

            // Entities are appended in list order with mark 1. The first PID that cannot be
            // selected aborts the operation and reports its index, for example index 1 when the
            // second PID is stale.
            for (var i = 0; i < spec.EntitySegmentPids.Count; i++)
            {
                if (!SketchSegmentPidSelector.TrySelectSegment(doc, spec.EntitySegmentPids[i], append: true, mark: 1))
                {
                    SketchEditHelper.AbortSketchEdit(doc);
                    return OperationResult.PreconditionFailed(
                        $"Could not select entity segment PID at index {i}.",
                        "Refresh entitySegmentPids from get_sketch_introspection.");
                }
            }

            // The count is read after selection and before the mirror, so the check below can
            // compare the counts.
            countBefore = SketchModifyVerification.TryGetSketchSegmentCount(doc);

            try
            {
                doc.SketchMirror();
            }
            catch (Exception ex)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.Error($"SketchMirror failed: {ex.Message}");
            }

            doc.ClearSelection2(true);

            var countAfter = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            // A negative count from either read skips this check. For example, 5 segments before
            // and 5 after means nothing was added, so the edit is abandoned as a silent failure.
            if (countBefore >= 0 && countAfter >= 0 && countAfter <= countBefore)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.SilentFailure(
                    "Mirror did not add mirrored entities. Ensure centerlineSegmentPid is a construction centerline and " +
                    "entitySegmentPids lie on one side of it.");
            }

            // The list pattern needs exactly one captured centerline segment; its Start and End
            // define the reflection axis. With any other count, no expected transform is given to
            // Measure.
            var after = SketchTransformReadback.Measure(
                doc,
                before,
                andCenterline?.Selected is [var centerline]
                    ? SketchTransform.Reflection(centerline.Start, centerline.End)
                    : null,
                copies: 1);
            // The sketch is saved only after verification passes. The mirror adds segments but no
            // feature, which is why FeatureCountDelta is 0.
            SketchEditHelper.ExitSketchSave(doc);
            return new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                Warnings = SketchTransformReadback.Warnings(after),
                MutationReceipt = SketchTransformReadback.Receipt(
                    "sketch_mirror_entities",
                    spec.SketchName,
                    after,
                    SketchChangeExpectation.SegmentsAdded,
                    countBefore,
                    countAfter),
                UserFacingMessage =
                    $"Mirrored {spec.EntitySegmentPids.Count} sketch entit" +
                    $"{(spec.EntitySegmentPids.Count == 1 ? "y" : "ies")}.",
            };
        }
        catch (Exception ex)
        {
            // Catches COM failures from the capture, select and readback calls, and aborts the
            // sketch edit before returning the error.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error($"Unexpected COM exception: {ex.Message}");
        }
    }
}
