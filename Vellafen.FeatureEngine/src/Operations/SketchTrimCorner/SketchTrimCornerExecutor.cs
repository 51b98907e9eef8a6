using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
namespace Vellafen.FeatureEngine.Operations.SketchTrimCorner;

/// <summary>
/// Edits an existing sketch by TRIMMING/EXTENDING TWO SEGMENTS TO A CORNER, via
/// <c>SketchManager.SketchTrim(swSketchTrimCorner=1, 0, 0, 0)</c>.
/// <para>
/// Both segments are resolved by PID and must be lines whose extensions meet;
/// parallel, collinear or skew lines are rejected before anything is selected.
/// Each line is then selected on the portion it keeps before the trim runs.
/// </para>
/// <para>
/// After the trim the geometry is verified to have actually moved, because
/// SketchTrim reports success without checking that the tool did anything.
/// </para>
/// </summary>
public sealed class SketchTrimCornerExecutor : FeatureOperatorBase<SketchTrimCornerSpec>
{
    /// <summary>
    /// Value of swSketchTrimCorner in the SketchTrim option enumeration.
    /// </summary>
    private const int TrimCorner = 1;

    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, SketchTrimCornerSpec spec)
    {
        if (doc == null)
            return PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), " +
                "or open_document for a file the user named.");
        // Drawings are refused; only part and assembly documents reach ExecuteCore.
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                "sketch_trim_corner requires Part or Assembly.",
                "Open .sldprt or .sldasm.");
        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchTrimCornerSpec spec)
    {
        var sketchManager = doc.SketchManager;
        if (sketchManager == null)
            return OperationResult.Error("SketchManager is unavailable.");

        // Confirm the target is a real sketch and open it for editing FIRST.
        // Selecting the segments and calling SketchTrim before edit mode would run
        // on the WRONG sketch (often a leftover base sketch) and trim that instead.
        var (_, sketchEnter) = SketchEditHelper.TryEnterSketchEdit(
            doc, spec.SketchName ?? "", spec.SketchPid);
        // A non-null result means entering edit mode failed, and that result is returned
        // unchanged.
        if (sketchEnter != null) return sketchEnter;

        try
        {
            // Both PIDs must resolve to segments in the open document; the null checks cover a
            // resolver that returns true without a segment.
            if (!SketchSegmentPidSelector.TryResolveSegment(
                    doc, spec.SegmentPid1, out var seg1) || seg1 == null
                || !SketchSegmentPidSelector.TryResolveSegment(
                    doc, spec.SegmentPid2, out var seg2) || seg2 == null)
            {
                // Each early return leaves edit mode, so the sketch is never left open after a
                // failed attempt.
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Could not resolve segmentPid1 or segmentPid2 to sketch segments.",
                    "Call get_sketch_introspection and pass fresh segments[].pid values.");
            }

            // Corner trim operates on exactly two line segments. Read each one's
            // endpoints now — while it is certainly in the document — so the picks
            // can be clamped onto its keep portion, and so the post-trim verification
            // knows which lines to expect to move.
            if (!SketchTrimCornerSelection.TryReadLine(seg1, out var line1)
                || !SketchTrimCornerSelection.TryReadLine(seg2, out var line2))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Corner trim takes two line segments; at least one of " +
                    "segmentPid1/segmentPid2 is not a line.",
                    "Pass two line PIDs from get_sketch_introspection.");
            }
            // Lines whose extensions do not meet are rejected here, before anything is selected,
            // so a failed check changes nothing.
            if (!SketchTrimCornerGeometry.TryResolveKeepSidePicks(line1, line2, out var keepSide))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "The two lines are parallel, collinear or skew, so their extensions " +
                    "never meet at a corner.",
                    "Pass two angled lines whose extensions converge; use sketch_extend for a collinear gap.");
            }

            // Baseline from the sketch being edited, counted with the SAME API the
            // post-trim count uses. An empty baseline means the trim cannot be verified.
            var baseline = SketchModifyVerification.CaptureSegmentSnapshots(
                doc, new[] { spec.SegmentPid1, spec.SegmentPid2 });
            // Counts are only reported in the receipt; the baseline snapshot decides whether the
            // trim can be verified.
            var segmentsBefore = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            if (baseline.Count == 0)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "No segment baseline could be read from the sketch being edited " +
                    $"(ISketch.GetSketchSegments reported {segmentsBefore}), so a corner trim cannot be verified.",
                    "Call get_sketch_introspection on that sketch and retry with the PIDs it returns.");
            }

            // Clears leftovers so the trim sees exactly the two segments; the first pick replaces
            // any selection and the second appends to it.
            doc.ClearSelection2(true);
            // Each line is picked on the portion it keeps, which tells the corner trim which stub
            // past the corner to drop.
            if (!SketchTrimCornerSelection.TrySelectKeepSide(doc, seg1, keepSide.KeepSide1, append: false)
                || !SketchTrimCornerSelection.TrySelectKeepSide(doc, seg2, keepSide.KeepSide2, append: true))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Corner trim needs exactly two segments selected, each on the portion it keeps; " +
                    $"selecting them at {Mm(keepSide.KeepSide1)} and {Mm(keepSide.KeepSide2)} mm did not hold.",
                    "Pass segmentPid1 and segmentPid2 from get_sketch_introspection for segments of the sketch being edited.");
            }

            bool trimmed;
            try
            {
                // Trailing zeros are the unused pick coordinates; corner mode takes its input from
                // the current selection.
                trimmed = sketchManager.SketchTrim(TrimCorner, 0, 0, 0);
            }
            catch (Exception ex)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.Error(
                    "SketchTrim (corner) failed: " + ex.Message);
            }

            // Clears the picks whether or not the trim succeeded, so no selection carries into
            // later tools.
            doc.ClearSelection2(true);

            // A false return is reported as a silent failure, not an exception, because the API
            // gave no error detail.
            if (!trimmed)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.SilentFailure(
                    "Corner trim/extend did not succeed. Verify the two segments can form a corner.");
            }

            // SketchTrim reports success when nothing was selectable, so success
            // alone cannot be trusted. At least one line must have moved.
            if (!SketchModifyVerification.AnySegmentGeometryChanged(
                    doc,
                    baseline,
                    new[] { spec.SegmentPid1, spec.SegmentPid2 }))
            {
                // Geometry left unchanged is rolled back and reported rather than saved as a no-op
                // edit.
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.SilentFailure(
                    $"Corner trim/extend reported success but both segments still span {Mm(line1)} and " +
                    $"{Mm(line2)} mm, so neither reached the corner at {Mm(keepSide.Corner)} mm. " +
                    "Check the relations holding their endpoints, or pass two segments that can move there.");
            }

            // Read while the sketch is still in edit mode, before exiting saves and closes it.
            var segmentsAfter = SketchModifyVerification.TryGetSketchSegmentCount(doc);

            // Only this path exits with save; every other exit aborts the edit.
            SketchEditHelper.ExitSketchSave(doc);

            return new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                MutationReceipt = SketchEditReadback.Receipt(
                    "sketch_trim_corner", spec.SketchName,
                    SketchChangeExpectation.GeometryMovedSameCount,
                    segmentsBefore, segmentsAfter,
                    geometryMoved: true, countedThing: "segment"),
                UserFacingMessage =
                    $"Extended/trimmed two segments to a corner at {Mm(keepSide.Corner)} mm.",
            };
        }
        catch (Exception ex)
        {
            // Any unexpected failure after edit mode began still aborts the edit so the document
            // is not left mid-sketch.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error(
                "Unexpected COM exception: " + ex.Message);
        }
    }

    /// <summary>
    /// Formats X and Y only, in millimetres to two decimals, e.g. (0.0125, 0.03) m becomes "(12.50,
    /// 30.00)".
    /// </summary>
    private static string Mm(SketchTrimCornerPoint point) =>
        $"({Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(point.X):F2}, " +
        $"{Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(point.Y):F2})";

    private static string Mm(SketchTrimCornerLine line) =>
        Mm(line.Start) + "→" + Mm(line.End);
}
