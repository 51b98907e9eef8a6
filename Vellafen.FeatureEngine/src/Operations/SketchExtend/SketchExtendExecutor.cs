/*
 * Runs sketch_extend on the open document. It first checks that the document is a Part or an
 * Assembly, then enters edit mode on the target sketch. Next it resolves the segment by PID and
 * passes the pick point, converted to meters, to SketchExtendHelper. Before the extend it records
 * the segment count and a snapshot of every segment, so the success receipt can report whether the
 * count held and the geometry moved. Each failure inside the try block aborts the sketch edit, and
 * only the success path leaves edit mode with a save.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchExtend;

public sealed class SketchExtendExecutor : FeatureOperatorBase<SketchExtendSpec>
{
    /// <summary>
    /// Runs before ExecuteCore; a failed result here stops the operation before the sketch is
    /// touched.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, SketchExtendSpec spec)
    {
        if (doc == null)
            return PreconditionResult.Fail("No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named.");

        return (DocumentContext.IsPart(doc) || DocumentContext.IsAssembly(doc))
            ? PreconditionResult.Ok()
            : PreconditionResult.Fail("sketch_extend requires Part or Assembly.", "Open .sldprt or .sldasm.");
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchExtendSpec spec)
    {
        var sketchMgr = doc.SketchManager;
        if (sketchMgr == null)
            return OperationResult.Error("SketchManager is unavailable.");

        // A null sketch name is passed as an empty string, with the PID alongside it. An entry
        // error is returned as it is, without calling AbortSketchEdit.
        var (_, entryError) = SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName ?? "", spec.SketchPid);
        if (entryError != null)
            return entryError;

        // The count and the snapshots are taken after edit mode is entered and before the extend,
        // so they describe the sketch as it was. Both feed the receipt at the end.
        int segmentCountBefore = SketchModifyVerification.TryGetSketchSegmentCount(doc);
        var snapshots = SketchModifyVerification.CaptureAllSegmentSnapshots(doc);
        try
        {
            // Resolution can report success yet yield null, so both cases are treated as an
            // unresolved PID.
            if (!SketchSegmentPidSelector.TryResolveSegment(doc, spec.SegmentPid, out var segToExtend) || segToExtend == null)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Could not resolve segmentPid to a sketch segment.",
                    "Call get_sketch_introspection and pass a fresh segments[].pid.");
            }

            // The contract takes the pick in millimetres, while the helper and the selection work
            // in meters.
            double pickXm = UnitConvert.MmToMeters(spec.PickXMm);
            double pickYm = UnitConvert.MmToMeters(spec.PickYMm);
            double pickZm = UnitConvert.MmToMeters(spec.PickZMm);

            bool extended = SketchExtendHelper.TryExtend(doc, sketchMgr, spec.SegmentPid, segToExtend, pickXm, pickYm, pickZm);

            // Selection is cleared whether or not the extend worked, before either the abort or
            // the save.
            doc.ClearSelection2(true);
            if (!extended)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                // TryExtend has already compared geometry at the pick and at the opposite
                // endpoint, so false here means neither attempt moved the segment.
                return OperationResult.SilentFailure(
                    "SketchExtend did not change geometry — no boundary was found from the selected endpoint. " +
                    "Place pickXMm/pickYMm just past the endpoint toward the target segment (use segments[].startMm/endMm). " +
                    "For collinear gaps use sketch_extend (not sketch_trim_corner).");
            }

            // Read again while still in edit mode, before ExitSketchSave, and compared with the
            // values captured before the extend.
            int countAfter = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            bool changed = SketchModifyVerification.AnySegmentGeometryChanged(doc, snapshots);
            SketchEditHelper.ExitSketchSave(doc);

            // FeatureCountDelta is 0 because the extend edits geometry inside the existing sketch.
            // The receipt expects moved geometry with an unchanged segment count.
            return new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                MutationReceipt = SketchEditReadback.Receipt("sketch_extend", spec.SketchName,
                    SketchChangeExpectation.GeometryMovedSameCount, segmentCountBefore, countAfter, changed, "segment"),
                UserFacingMessage = $"Extended segment to the nearest boundary at pick ({spec.PickXMm:F2}, {spec.PickYMm:F2}) mm.",
            };
        }
        catch (Exception ex)
        {
            // Catches exceptions raised inside the try block, after edit mode was entered, so the
            // edit is abandoned rather than left open.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error("Unexpected COM exception: " + ex.Message);
        }
    }
}
