/*
 * Exposes a tool that moves, without copying, selected sketch entities by the vector from a base
 * point to a destination. SketchMoveFeatureTool parses the JSON into a SketchMoveSpec and hands it
 * to a new SketchMoveExecutor. The executor opens the sketch for editing, records a baseline of
 * the selected entities and the segment count, selects the entities by PID and calls MoveOrCopy.
 * It then checks each entity against the expected translation before saving and leaving the
 * sketch. A selection failure or a thrown exception aborts the edit.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchMove;

public static class SketchMoveContracts
{
    /// <summary>
    /// Describes the tool to its callers. The schema requires sketchName and segmentPids, and the
    /// error types are shared with the other sketch edits through SketchEditContract.
    /// </summary>
    public static readonly NativeToolContract SketchMove = new()
    {
        UseWhen = "Move selected sketch entities (segments, points) to a new location without copying. Use when geometry must be repositioned in an existing sketch.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "segmentPids",
        EntityIdentityFields = ["segmentPids"],
        EntityResolutionHint = "get_sketch_introspection → segments[].pid for entities to move; use startMm/endMm/centerMm for base/dest.",
        StaticPreconditions =
        [
            "segmentPids[] required — entities to move.",
            "destXMm/destYMm required OR deltaXMm/deltaYMm relative to baseXMm/baseYMm (default base 0,0).",
            "IModelDocExtension.MoveOrCopy(copy=false, ...) after PID selection.",
        ],
        Guarantees = ["Moves entities from base point to destination in sketch space."],
        AfterSuccess = "Segment PIDs may change; refresh sketch introspection only before a dependent step.",
        RoutingHints = ["Duplicating instead of relocating → sketch_copy_entities."],
        OutputShape = "{ success, featureName (the edited sketch), featureCountDelta: 0 (edits geometry in the sketch, adds no feature), userFacingMessage, durationMs }",
        ErrorTypes = SketchEditContract.ErrorTypes,
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new { type = "string", description = "Name of the sketch holding the entities, from list_features or get_sketch_introspection. Either sketchName or sketchPid identifies it." },
                segmentPids = new { type = "array", items = new { type = "string" } },
                baseXMm = new { type = "number", description = "Move base/pivot X (mm); default 0." },
                baseYMm = new { type = "number", description = "Base/pivot Y in sketch-plane millimetres; default 0." },
                destXMm = new { type = "number", description = "Destination X (mm)." },
                destYMm = new { type = "number", description = "Destination Y in sketch-plane millimetres." },
                deltaXMm = new { type = "number", description = "Alternative: offset from base X." },
                deltaYMm = new { type = "number", description = "Alternative to destYMm: Y offset from the base point, in millimetres." },
                keepRelations = new { type = "boolean", description = "Default false. True keeps the sketch relations on the entities that are not moving; false detaches them first." },
            },
            required = new[] { "sketchName", "segmentPids" },
        },
    };
}

public sealed class SketchMoveExecutor : FeatureOperatorBase<SketchMoveSpec>
{
    /// <summary>
    /// Refuses before any sketch work is done when no document is open. Each failure carries a
    /// suggested next step for the caller.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, SketchMoveSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail(
                "No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named.");
        // Drawings, or any other document that is neither a part nor an assembly, stop here.
        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                "sketch_move_entities requires Part or Assembly.",
                "Open .sldprt or .sldasm.");
        return PreconditionResult.Ok();
    }

    /// <remarks>
    /// The selection the call depends on is checked before the call, not read off its return
    /// value afterwards, and the result is read back against the geometry: the move is a
    /// translation from the base to the destination, and nothing is created or removed.
    /// A translation that does not happen is reported as one. The selection is cleared
    /// before the readback.
    /// </remarks>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchMoveSpec spec)
    {
        // Opens the sketch for editing, naming it by name or by PID. A refusal is returned as it
        // stands, without calling AbortSketchEdit.
        var (_, refusal) = SketchEditHelper.TryEnterSketchEdit(
            doc, spec.SketchName ?? "", spec.SketchPid);
        if (refusal is not null) return refusal;

        SketchEditBaseline? baseline;
        int segmentsBefore;
        SketchEditComparison measurement;
        try
        {
            // The baseline and the segment count are both taken before selecting and moving. The
            // later measurement compares against pre-move geometry, so this order matters.
            baseline = SketchTransformReadback.Capture(doc, spec.SegmentPids);
            segmentsBefore = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            // PIDs may change after earlier edits, as AfterSuccess warns. When selection fails,
            // the edit is aborted and the caller is told to refresh the PIDs.
            if (!SketchEditHelper.TrySelectSegments(doc, spec.SegmentPids, 0))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.PreconditionFailed(
                    "Could not select segmentPids for move.",
                    "Refresh segments[].pid from get_sketch_introspection.");
            }

            var ext = doc.Extension;
            try
            {
                // The first argument false asks for a move rather than a copy. The base and
                // destination coordinates are converted from millimetres to metres, so a
                // destination of (10, 5) mm is passed as (0.01, 0.005).
                ext.MoveOrCopy(
                    false,
                    1,
                    spec.KeepRelations,
                    UnitConvert.MmToMeters(spec.BaseXMm),
                    UnitConvert.MmToMeters(spec.BaseYMm),
                    UnitConvert.MmToMeters(spec.BaseZMm),
                    UnitConvert.MmToMeters(spec.DestXMm),
                    UnitConvert.MmToMeters(spec.DestYMm),
                    UnitConvert.MmToMeters(spec.DestZMm));
            }
            catch (Exception ex)
            {
                // A throw from MoveOrCopy itself aborts the edit and reports the message of the
                // exception.
                SketchEditHelper.AbortSketchEdit(doc);
                return OperationResult.Error($"MoveOrCopy failed: {ex.Message}", 0);
            }

            // Each selected entity has to have moved by the asked vector, with the
            // segment count unchanged.
            doc.ClearSelection2(true);
            // The expected vector is the destination minus the base, in X and Y only, and copies
            // is zero because a move adds no entities. For example, a base of (2, 3) mm and a
            // destination of (12, 3) mm expect a translation of (0.01, 0) m.
            measurement = SketchTransformReadback.Measure(
                doc, baseline,
                SketchTransform.Translation(
                    UnitConvert.MmToMeters(spec.DestXMm - spec.BaseXMm),
                    UnitConvert.MmToMeters(spec.DestYMm - spec.BaseYMm)),
                copies: 0);
            // Only the Unchanged outcome becomes a refusal, and it returns before ExitSketchSave.
            // Any other outcome goes on to report success, with the measurement carried into the
            // warnings and the receipt.
            if (measurement.Outcome == SketchEditOutcome.Unchanged)
                return SketchTransformNoOp.Refusal(doc, "Move",
                    "Read the current positions with get_sketch_introspection (segments[].startMm/endMm), then confirm dest differs from base (or delta is non-zero) before retrying.");

            // The count is read while the sketch is still open for editing. The receipt compares
            // it with segmentsBefore under GeometryMovedSameCount.
            var segmentsAfter = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            SketchEditHelper.ExitSketchSave(doc);
            // FeatureName falls back to "sketch" when no name was given. The message chooses
            // "entity" for one PID and "entities" otherwise, and prints the destination to two
            // decimals.
            return new OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                Warnings = SketchTransformReadback.Warnings(measurement),
                MutationReceipt = SketchTransformReadback.Receipt(
                    "sketch_move_entities", spec.SketchName, measurement,
                    SketchChangeExpectation.GeometryMovedSameCount,
                    segmentsBefore, segmentsAfter),
                UserFacingMessage =
                    $"Moved {spec.SegmentPids.Count} sketch entit{(spec.SegmentPids.Count == 1 ? "y" : "ies")} " +
                    $"to ({spec.DestXMm:F2}, {spec.DestYMm:F2}) mm.",
            };
        }
        catch (Exception ex)
        {
            // Any other exception, whether from capture, selection, readback or saving, aborts the
            // sketch edit.
            SketchEditHelper.AbortSketchEdit(doc);
            return OperationResult.Error($"Unexpected COM exception: {ex.Message}", 0);
        }
    }
}

public sealed class SketchMoveFeatureTool : NativeFeatureTool<SketchMoveSpec>
{
    /// <summary>
    /// A single shared instance is kept, and the private constructor stops any other from being
    /// made.
    /// </summary>
    public static readonly SketchMoveFeatureTool Instance = new();
    private SketchMoveFeatureTool() { }

    public override string Name => "sketch_move_entities";
    public override NativeToolContract Contract => SketchMoveContracts.SketchMove;

    protected override (SketchMoveSpec Spec, IOperationResult? Error) Parse(string inputJson)
        => SketchMoveInputNormalizer.Parse(inputJson);

    /// <summary>
    /// A fresh executor is built for every call, so no state carries over from one call to the
    /// next.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, SketchMoveSpec spec)
        => new SketchMoveExecutor().Execute(doc, spec);
}
