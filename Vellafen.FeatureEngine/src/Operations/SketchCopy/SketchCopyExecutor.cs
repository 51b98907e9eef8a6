/*
 * Copies sketch segments in place: the named sketch is entered for editing, its segment count and
 * a positional baseline are recorded, the requested segments are selected, and MoveOrCopy runs in
 * copy mode with millimetre inputs converted to metres. The segment count is then compared with
 * the earlier one to catch a copy that added nothing, and the result is measured against the
 * requested translation. Only then is the sketch saved and exited. Every failure after a
 * successful sketch entry calls AbortSketchEdit before returning.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using System;

namespace Vellafen.FeatureEngine.Operations.SketchCopy;

/// <summary>
/// <see cref="SketchCopySpec"/> implementation of copy/paste-in-place via
/// <see cref="IModelDocExtension.MoveOrCopy"/>. Re-enter the sketch through
/// <see cref="SketchEditHelper.TryEnterSketchEdit"/>, select segments, call MoveOrCopy with
/// copy enabled, then ExitSketchSave.
/// </summary>
public sealed class SketchCopyExecutor : FeatureOperatorBase<SketchCopySpec>
{
    /// <inheritdoc />
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, SketchCopySpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named.");
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                "sketch_copy_entities requires Part or Assembly.",
                "Open .sldprt or .sldasm.");
        return PreconditionResult.Ok();
    }

    /// <inheritdoc />
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchCopySpec spec)
    {
        var (sketchFeature, enterFailure) = SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName ?? "", spec.SketchPid);
        if (enterFailure is not null) return enterFailure;

        // Taken before selection so the later comparison sees the sketch as it was; a negative
        // value is treated as unknown further down.
        var before = SketchModifyVerification.TryGetSketchSegmentCount(doc);
        // The read-back is the truth about whether the copy landed.
        var baseline = SketchTransformReadback.Capture(doc, spec.SegmentPids);

        try
        {
            if (!SketchEditHelper.TrySelectSegments(doc, spec.SegmentPids, mark: 0))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Could not select segmentPids for copy.",
                    "Refresh segments[].pid from get_sketch_introspection.");
            }

            // Honor the caller's relation choice.
            try
            {
                // The leading true selects copy mode; each coordinate is converted to metres, so a
                // destination of 25 mm is passed as 0.025.
                doc.Extension.MoveOrCopy(
                    true,
                    spec.NumCopies,
                    spec.KeepRelations,
                    UnitConvert.MmToMeters(spec.BaseXMm),
                    UnitConvert.MmToMeters(spec.BaseYMm),
                    UnitConvert.MmToMeters(spec.BaseZMm),
                    UnitConvert.MmToMeters(spec.DestXMm),
                    UnitConvert.MmToMeters(spec.DestYMm),
                    UnitConvert.MmToMeters(spec.DestZMm));
            }
            catch (Exception e)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.Error("MoveOrCopy (copy) failed: " + e.Message);
            }

            doc.ClearSelection2(true);

            var afterCount = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            // The check runs only when both counts are known (zero or more); 12 segments before
            // and 12 after means the copy produced nothing, so the edit is abandoned.
            if (before >= 0 && afterCount >= 0 && afterCount <= before)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.SilentFailure(
                    "Copy did not add new segments — the sketch is unchanged. Read the current " +
                    "positions with get_sketch_introspection (segments[].startMm/endMm), then confirm " +
                    "dest differs from base (or delta is non-zero) so the copy lands somewhere new.");
            }

            // Only the in-plane offset is measured: base (10, 0) and destination (30, 5) give a
            // translation of 0.020 m by 0.005 m.
            var requestedDelta = SketchTransform.Translation(
                UnitConvert.MmToMeters(spec.DestXMm - spec.BaseXMm),
                UnitConvert.MmToMeters(spec.DestYMm - spec.BaseYMm));
            var measurement = SketchTransformReadback.Measure(doc, baseline, requestedDelta, spec.NumCopies);

            // Saving happens only after the count check has passed, so a no-op copy is never
            // committed.
            SketchEditHelper.ExitSketchSave(doc);

            // FeatureCountDelta stays 0 because the copy adds geometry inside the existing sketch;
            // the message picks singular or plural wording, for example 1 entity but 3 entities.
            return new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                Warnings = SketchTransformReadback.Warnings(measurement),
                MutationReceipt = SketchTransformReadback.Receipt(
                    "sketch_copy_entities", spec.SketchName, measurement,
                    SketchChangeExpectation.SegmentsAdded, before, afterCount),
                UserFacingMessage =
                    $"Copied {spec.SegmentPids.Count} sketch entit{(spec.SegmentPids.Count == 1 ? "y" : "ies")} " +
                    $"({spec.NumCopies} cop{(spec.NumCopies == 1 ? "y" : "ies")}) to " +
                    $"({spec.DestXMm:F2}, {spec.DestYMm:F2}) mm.",
            };
        }
        catch (Exception ex)
        {
            // This catch also covers selection, the count reads, measurement and ExitSketchSave,
            // so an exception from any of them ends in an abort.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error("Unexpected COM exception: " + ex.Message);
        }
    }
}
