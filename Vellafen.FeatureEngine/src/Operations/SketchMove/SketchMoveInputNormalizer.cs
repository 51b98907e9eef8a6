/*
 * Parses sketch_move_entities input. Checks run in this order: sketch target, then a non-empty
 * segment PID list, then base and destination coordinates in sketch millimetres; the first failure
 * is returned. The spec stores both points rather than a precomputed delta.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchMove;

/// <summary>Parses <c>sketch_move_entities</c> JSON — selected entity PIDs + base→dest delta.</summary>
public static class SketchMoveInputNormalizer
{
    public static (SketchMoveSpec? Spec, IOperationResult? Failure) Parse(string? inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "sketch_move_entities", out var root, out var err))
        {
            return (null, err);
        }

        var (skName, skPid) = SketchModifyInputParser.ParseSketchTarget(root);
        var skErr = SketchModifyInputParser.ValidateSketchTarget(skName, skPid);
        if (skErr != null)
        {
            return (null, skErr);
        }

        var pids = SketchModifyInputParser.ParseRequiredSegmentPids(root, "sketch_move_entities");
        var pidsErr = SketchModifyInputParser.ValidateNonEmptySegmentPids(pids, "sketch_move_entities");
        if (pidsErr != null)
        {
            return (null, pidsErr);
        }

        // Fails when the shared parser cannot read a destination, or the delta alternative named
        // in the message, from the input.
        if (!SketchModifyInputParser.TryParseBaseDestMm(
                root,
                out var bx,
                out var by,
                out var bz,
                out var dx,
                out var dy,
                out var dz))
        {
            return (null, OperationResult.ValidationFailed(
                "destXMm/destYMm (or deltaXMm/deltaYMm) required — destination of the move in sketch mm."));
        }

        // Only an explicit true enables keepRelations; a missing or null value gives false.
        var keep = SketchModifyInputParser.ReadBool(root, "keepRelations", "keep_relations") == true;

        return (new SketchMoveSpec
        {
            SketchName = skName!,
            SketchPid = skPid,
            SegmentPids = pids,
            BaseXMm = bx,
            BaseYMm = by,
            BaseZMm = bz,
            DestXMm = dx,
            DestYMm = dy,
            DestZMm = dz,
            KeepRelations = keep,
        }, null);
    }
}
