/*
 * Describes the sketch_offset_entities tool to its callers and carries it out against an open
 * document. SketchOffsetContracts holds the static contract: when to use the tool, what it
 * guarantees, the shape of its result and the JSON schema its input must match.
 * SketchOffsetExecutor runs on a parsed spec. It checks the document type, enters edit mode on the
 * target sketch, selects the given segments, calls the sketch manager's offset, and checks by
 * readback that geometry was built before saving. Every failure return after the sketch edit is
 * entered aborts the edit instead of saving it.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchOffset;

public static class SketchOffsetContracts
{
    /// <summary>
    /// The defaults and limits stated here must match those that SketchOffsetInputNormalizer
    /// applies: chain true, reverse, bothDirections and capEnds false, and offsetMm above zero.
    /// OutputShape must match the executor, which always reports featureCountDelta 0 and names the
    /// sketch as featureName.
    /// </summary>
    public static readonly NativeToolContract SketchOffset = new()
    {
        // sketch_offset_entities: offset entities in a sketch (SolidWorks "Offset Entities")
        UseWhen = "Offset sketch entities inward or outward in an existing sketch " +
            "(Offset Entities command). Pass all segment PIDs forming the profile/loop to offset.",
        DocType = null,  // sketch-only tool: applies in a part or an assembly edit
        RequiresSelection = false,
        PrimaryEntityField = "segmentPids",
        EntityIdentityFields = ["segmentPids"],
        EntityResolutionHint =
            "get_sketch_introspection → segments[].pid for every segment in the outer profile loop.",
        StaticPreconditions =
        [
            "segmentPids: one or more PIDs from the same sketch.",
            "offsetMm required (positive distance).",
            "chain defaults true — keeps connected entities offset as a loop.",
        ],
        Guarantees = ["Offsets the PID-selected entities."],
        OutputShape = "{ success, featureName (the edited sketch), featureCountDelta: 0 " +
            "(edits geometry in the sketch, adds no feature), userFacingMessage, durationMs }",
        ErrorTypes = SketchEditContract.ErrorTypes,
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName = new
                {
                    type = "string",
                    description =
                        "Name of the sketch holding the entities, from list_features or " +
                        "get_sketch_introspection. Either sketchName or sketchPid identifies it.",
                },
                sketchPid = new
                {
                    type = "string",
                    description =
                        "Base64 PID of the sketch, from get_sketch_introspection. Use when the name is ambiguous.",
                },
                segmentPids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Segment PIDs to offset (full loop).",
                },
                offsetMm = new
                {
                    type = "number",
                    description = "Offset distance in mm. Required.",
                },
                reverse = new
                {
                    type = "boolean",
                    description = "Reverse offset direction. Default false.",
                },
                bothDirections = new
                {
                    type = "boolean",
                    description = "Offset both sides. Default false.",
                },
                chain = new
                {
                    type = "boolean",
                    description = "Chain connected entities. Default true.",
                },
                capEnds = new
                {
                    type = "boolean",
                    description = "Cap ends (uses SketchOffset2). Default false.",
                },
            },
            required = new[] { "sketchName", "segmentPids", "offsetMm" },
        },
    };
}

/// <summary>
/// Holds no state of its own, so SketchOffsetFeatureTool creates a new instance for each call.
/// </summary>
public sealed class SketchOffsetExecutor : FeatureOperatorBase<SketchOffsetSpec>
{
    /// <summary>
    /// Runs before any sketch editing. A null document gets a hint to create or open one, and any
    /// document that is neither a part nor an assembly is refused.
    /// </summary>
    protected override Contracts.PreconditionResult CheckPreconditions(
        SolidWorks.Interop.sldworks.IModelDoc2 doc, SketchOffsetSpec spec)
    {
        if (doc is null)
            return Contracts.PreconditionResult.Fail("No active document.",
                "Start one yourself with create_new_document(type='Part'), or open_document for a file the user named.");
        if (!Context.DocumentContext.IsPart(doc) && !Context.DocumentContext.IsAssembly(doc))
            return Contracts.PreconditionResult.Fail("sketch_offset_entities requires Part or Assembly.",
                "Open .sldprt or .sldasm.");
        return Contracts.PreconditionResult.Ok();
    }

    /// <summary>
    /// The order of steps matters. The segment count and the baseline are taken after the sketch
    /// edit is entered but before selection and offset, so the readback and the receipt compare the
    /// sketch before and after this one offset.
    /// </summary>
    protected override Contracts.IOperationResult ExecuteCore(
        SolidWorks.Interop.sldworks.IModelDoc2 doc, SketchOffsetSpec spec)
    {
        var sketchManager = doc.SketchManager;
        if (sketchManager is null)
            return Contracts.OperationResult.Error("SketchManager is unavailable.", 0);

        // Enters edit mode on the sketch given by name or by PID. A null name is passed as an
        // empty string, and any error result from the helper is returned unchanged.
        var (editSketchName, enterError) = SketchEditHelper.TryEnterSketchEdit(
            doc, spec.SketchName ?? "", spec.SketchPid);
        if (enterError is not null)
            return enterError;

        var segmentCountBefore = SketchModifyVerification.TryGetSketchSegmentCount(doc);
        var baseline = SketchTransformReadback.Capture(doc, spec.SegmentPids);
        try
        {
            // SketchOffset acts on the current selection, so the segments must be selected first.
            // A stale PID fails at this step, and the edit is aborted.
            if (!SketchEditHelper.TrySelectSegments(doc, spec.SegmentPids, 0))
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return Contracts.OperationResult.PreconditionFailed(
                    "Could not select sketch segments by segmentPids.",
                    "Refresh segment PIDs from get_sketch_introspection.");
            }

            // Direction is carried by the sign alone. The offset is always positive after parsing,
            // so Reverse turns 5 mm (0.005 m) into -0.005 m for the API call.
            var distance = spec.Reverse ? -spec.OffsetMeters : spec.OffsetMeters;
            bool ok;
            try
            {
                // The distance is in metres, the API's unit. An exception thrown by this call is
                // reported with a SketchOffset prefix after the edit is aborted.
                ok = sketchManager.SketchOffset(
                    distance,
                    spec.BothDirections,
                    spec.Chain,
                    spec.CapEnds,
                    false, false);
            }
            catch (Exception ex)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return Contracts.OperationResult.Error(
                    "SketchOffset failed: " + ex.Message, 0);
            }

            // The selection is cleared before the result is checked, so it is cleared on both the
            // failure path and the success path.
            doc.ClearSelection2(true);

            if (!ok)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return Contracts.OperationResult.SilentFailure(
                    "Offset entities did not succeed. " +
                    "Check offset distance and that segmentPids form a valid offset chain.");
            }

            // The unsigned distance is passed because the direction is already encoded in the API
            // call. The readback compares the baseline segments against the sketch as it is now.
            var readback = SketchOffsetReadback.Measure(
                doc, baseline, spec.OffsetMeters, spec.BothDirections);
            // SketchOffset can return true without building any geometry. An Unchanged readback is
            // therefore treated as a failure, and the edit is aborted instead of saved.
            if (readback.Outcome == SketchEditOutcome.Unchanged)
            {
                SketchEditHelper.AbortSketchEdit(doc);
                return Contracts.OperationResult.SilentFailure(
                    "SketchOffset returned true, but the sketch reads back with " +
                    readback.Found + ": no offset was built. Check offset distance and that " +
                    "segmentPids form a valid offset chain.");
            }

            // The count is taken while the sketch is still being edited, before ExitSketchSave
            // closes it. The receipt pairs this count with the earlier one under the SegmentsAdded
            // expectation.
            var segmentCountAfter = SketchModifyVerification.TryGetSketchSegmentCount(doc);
            SketchEditHelper.ExitSketchSave(doc);

            // FeatureName falls back to "sketch" when only a PID identified the sketch. The
            // message shows the unsigned distance, for example 5.000 mm whether or not Reverse was
            // set.
            return new Contracts.OperationResult
            {
                Success = true,
                FeatureName = spec.SketchName ?? "sketch",
                FeatureCountDelta = 0,
                Warnings = SketchTransformReadback.Warnings(readback),
                MutationReceipt = SketchTransformReadback.Receipt(
                    "sketch_offset_entities", spec.SketchName, readback,
                    SketchChangeExpectation.SegmentsAdded,
                    segmentCountBefore, segmentCountAfter),
                UserFacingMessage = $"Offset sketch entities by " +
                    $"{Base.UnitConvert.MetersToMm(spec.OffsetMeters):F3} mm."
                    ,
            };
        }
        catch (Exception ex)
        {
            // Catches failures outside the API call itself, such as in selection, readback or
            // counting, and aborts the edit before returning.
            SketchEditHelper.AbortSketchEdit(doc);
            return Contracts.OperationResult.Error(
                "Unexpected error during sketch offset: " + ex.Message, 0);
        }
    }
}
