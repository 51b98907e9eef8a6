/*
 * Applies an in-sketch fillet. After the Part or Assembly check it enters edit mode on the target
 * sketch, selects the two segments by PID and calls CreateFillet with the radius in meters. All of
 * this happens inside a SketchDbCapture scope. SketchFilletOutcome judges success from the
 * returned arc and the segment counts before and after. On success the executor leaves edit mode
 * with a save and builds a receipt from the arc's measured radius when it can read one, falling
 * back to the segment counts otherwise.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchFillet;

public sealed class SketchFilletExecutor : FeatureOperatorBase<SketchFilletSpec>
{
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, SketchFilletSpec spec)
    {
        if (doc == null)
            return PreconditionResult.Fail("No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named, then retry.");
        return (DocumentContext.IsPart(doc) || DocumentContext.IsAssembly(doc))
            ? PreconditionResult.Ok()
            : PreconditionResult.Fail("sketch_fillet requires a Part or Assembly document.", "Open a .sldprt or .sldasm document.");
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchFilletSpec spec)
    {
        var sketchMgr = doc.SketchManager;
        if (sketchMgr == null)
            return OperationResult.Error("SketchManager is unavailable on the active document.");

        var (_, entryError) = SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName ?? "", spec.SketchPid);
        if (entryError != null)
            return entryError;

        try
        {
            // The scope's Dispose runs on every exit from the block, including the abort returns
            // and exceptions. ExitSketchSave is called while the scope is still open.
            using (SketchDbCapture.ThroughTheSolverWithoutSnapping(SwApplicationContext.Current, sketchMgr))
            {
            if (!SketchEditHelper.TrySelectSegments(doc, spec.SegmentPids))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Could not select the two sketch segments by segmentPids.",
                    "Call get_sketch_introspection(sketchName=...) and pass segments[].pid for the two lines meeting at the corner.");
            }

            // Counted after selection and before CreateFillet, so the difference reflects only the
            // fillet.
            int segmentsBefore = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            ISketchSegment? arc;
            try
            {
                // The radius was converted to meters by the normalizer, so it is passed as it is.
                arc = sketchMgr.CreateFillet(spec.RadiusMeters, (int)swConstrainedCornerAction_e.swConstrainedCornerInteract);
            }
            catch (Exception ex)
            {
                // Caught here rather than by the outer catch, so the message names CreateFillet.
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.Error("CreateFillet failed: " + ex.Message);
            }

            int segmentsAfter = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            // An arc that is not null is never a failure. With no arc, 8 segments before and 8
            // after is a failure, while 8 before and 9 after is accepted. A negative count on
            // either side also prevents a failure verdict.
            if (SketchFilletOutcome.IsSilentFailure(arc != null, segmentsBefore, segmentsAfter))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.SilentFailure(
                    $"CreateFillet did not round the corner (radius {UnitConvert.MetersToMm(spec.RadiusMeters):F3} mm). " +
                    "Ensure the two segmentPids are lines that actually meet at a shared corner, and that the radius is smaller than both " +
                    "segment lengths; then retry get_sketch_introspection and pass fresh segmentPids.");
            }

            doc.ClearSelection2(true);
            SketchEditHelper.ExitSketchSave(doc);

            // The arc can be null when the count grew without a returned arc. In that case the
            // pattern test in FilletArcRadiusMm yields null, and the receipt falls back to segment
            // counts.
            double? radiusMm = FilletArcRadiusMm(arc!);
            // When the radius could be read, the receipt compares the measured radius in mm with
            // the requested one. Otherwise it expects segments to have been added.
            return new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                MutationReceipt = radiusMm is double r
                    ? BatchReadbackEvidence.Receipt("sketch_fillet", true, "radius",
                        [ new BatchItemMeasurement(spec.SketchName ?? "sketch", BeforeMm: null, AfterMm: r, ExpectedMm: UnitConvert.MetersToMm(spec.RadiusMeters)) ])
                    : SketchEditReadback.Receipt("sketch_fillet", spec.SketchName, SketchChangeExpectation.SegmentsAdded,
                        segmentsBefore, segmentsAfter, false, "segment"),
                UserFacingMessage = $"Applied sketch fillet (radius {UnitConvert.MetersToMm(spec.RadiusMeters):F3} mm)."
            };
            }
        }
        catch (Exception ex)
        {
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error("Unexpected COM exception: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the arc's radius in millimetres, or null when the segment is not an ISketchArc or
    /// reading the radius throws.
    /// </summary>
    private static double? FilletArcRadiusMm(ISketchSegment arc)
    {
        try
        {
            return arc is ISketchArc a ? UnitConvert.MetersToMm(a.GetRadius()) : null;
        }
        catch
        {
            return null;
        }
    }
}
