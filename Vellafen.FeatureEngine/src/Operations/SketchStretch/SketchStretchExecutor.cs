/*
 * Runs one stretch inside an existing sketch. It enters sketch edit, classifies segments against
 * the pull, refuses early when nothing can move, selects the segments, calls the SolidWorks
 * Stretch API, then reads back what moved and checks that endpoints which touched before still
 * touch. Early refusals, selection and API failures, broken connectivity and unexpected exceptions
 * abort the edit, and the success path exits with a save.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchStretch;

public sealed class SketchStretchExecutor : FeatureOperatorBase<SketchStretchSpec>
{
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, SketchStretchSpec spec)
    {
        if (doc == null)
            return PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named.");
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                "sketch_stretch_entities requires Part or Assembly.",
                "Open .sldprt or .sldasm.");
        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchStretchSpec spec)
    {
        // SketchName may be null when the sketch is identified by SketchPid, so an empty string is
        // passed instead; a non-null Failure is returned as the result.
        var warn = SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName ?? "", spec.SketchPid).Failure;
        if (warn != null)
            return warn;

        try
        {
            // The dominant axis of dest minus base picks the pull; for example, base (0, 0) and
            // dest (30, 5) give an x pull anchored at 0 mm with delta 30 mm.
            var pull = SketchStretchPull.From(
                spec.BaseXMm, spec.BaseYMm, spec.DestXMm, spec.DestYMm);

            // The anchor names the side that STAYS FIXED. Work out which
            // segments lie on the opposite (move) side — these are exactly
            // what the stretch is about to move.
            var moveSide = SketchStretchHelper.FindMoveSide(doc, pull);
            var selectPids = SketchStretchHelper.ResolveRequestedAgainstMoveSide(
                spec.SegmentPids, moveSide.Pids);

            // Runs before any capture or selection, so a zero pull or an empty move side is
            // refused while the sketch is still untouched.
            var earlyRefusal = SketchStretchHelper.ValidateSelection(
                doc, spec.SegmentPids, moveSide, pull);
            if (earlyRefusal != null)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return earlyRefusal;
            }

            // Captured before selection and stretch: the selected segments' positions feed the
            // movement receipt, and the snapshots of all segments feed the connectivity check
            // afterwards.
            var moveBefore = SketchTransformReadback.Capture(doc, selectPids);
            var beforeSnaps = SketchModifyVerification.CaptureAllSegmentSnapshots(doc);
            var countBefore = SketchModifyVerification.TryGetSketchSegmentCount(doc);

            if (!SketchEditHelper.TrySelectSegments(doc, selectPids, mark: 0))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Could not select segmentPids for stretch.",
                    "Refresh segments[].pid from get_sketch_introspection, or omit segmentPids for auto-select.");
            }

            try
            {
                IModelDocExtension ext = doc.Extension;
                // Stretch takes metres, so each millimetre value is converted; base and dest are
                // passed as given, including the component on the non-dominant axis.
                ext.Stretch(
                    spec.KeepRelations,
                    UnitConvert.MmToMeters(spec.BaseXMm),
                    UnitConvert.MmToMeters(spec.BaseYMm),
                    UnitConvert.MmToMeters(spec.DestXMm),
                    UnitConvert.MmToMeters(spec.DestYMm));
            }
            catch (Exception stretchEx)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.Error(
                    $"Stretch failed: {stretchEx.Message}");
            }

            doc.ClearSelection2(true);

            // The expected transform carries the full delta on both axes, while pull decides which
            // points should move; Measure compares this against the positions captured earlier.
            var receipt = SketchTransformReadback.Measure(doc, moveBefore, pull.AsTransform(
                deltaXMm: spec.DestXMm - spec.BaseXMm,
                deltaYMm: spec.DestYMm - spec.BaseYMm), copies: 0);
            if (receipt.Outcome == SketchEditOutcome.Unchanged)
                return SketchTransformNoOp.Refusal(doc, "Stretch",
                    "Put base on the fixed edge, include all segments on the move side (omit segmentPids to auto-select), and set dest = base + delta.");

            // Checked after readback, so a stretch that moved geometry but split shared corners is
            // aborted and reported as a silent failure instead of being saved.
            if (SketchStretchHelper.TryDetectBrokenConnectivity(doc, beforeSnaps, out var brokenErr))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.SilentFailure(brokenErr);
            }

            // The count is read before exiting edit, while the sketch is still active; the receipt
            // expects moved geometry with an unchanged count.
            var countAfter = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            SketchEditHelper.ExitSketchSave(doc);

            var dx = spec.DestXMm - spec.BaseXMm;
            var dy = spec.DestYMm - spec.BaseYMm;
            // The resolved list differs from the request only when segmentPids was empty, so the
            // note appears only for auto-selection, e.g. " (auto-selected 3 segments on move
            // side)".
            var autoNote = selectPids.Count != spec.SegmentPids.Count || spec.SegmentPids.Count == 0
                ? $" (auto-selected {selectPids.Count} segment{(selectPids.Count == 1 ? "" : "s")} on move side)"
                : "";
            return new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                Warnings = SketchTransformReadback.Warnings(receipt),
                MutationReceipt = SketchTransformReadback.Receipt(
                    "sketch_stretch_entities",
                    spec.SketchName,
                    receipt,
                    SketchChangeExpectation.GeometryMovedSameCount,
                    countBefore,
                    countAfter),
                UserFacingMessage =
                    $"Stretched {selectPids.Count} entit{(selectPids.Count == 1 ? "y" : "ies")} " +
                    $"from ({spec.BaseXMm:F2}, {spec.BaseYMm:F2}) by ({dx:F2}, {dy:F2}) mm{autoNote}.",
            };
        }
        catch (Exception ex)
        {
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error($"Unexpected COM exception: {ex.Message}");
        }
    }
}
