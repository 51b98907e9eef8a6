using System;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchCopy;

/// <summary>
/// Shared input normalization for <c>sketch_copy_entities</c>. These methods stay synchronous
/// and SolidWorks-free so schema acceptance, typed failures, and default behavior can be checked
/// without opening a SolidWorks document.
/// </summary>
public static class SketchCopyInputNormalizer
{
    /// <summary>
    /// Parses and normalizes input json. Returns (null, failure) when required fields are missing,
    /// segment PIDs are invalid/empty, base/destination are missing, or object shapes are invalid.
    /// </summary>
    public static (SketchCopySpec? Spec, IOperationResult? Failure) Parse(string inputJson)
    {
        // Each step returns on its first failure, so the caller sees one failure at a time.
        if (!ToolInputDocument.TryParseElement(inputJson, "sketch_copy_entities", out var root, out var parseFail))
            return (null, parseFail);

        var (name, pid) = SketchModifyInputParser.ParseSketchTarget(root);
        var targetFail = SketchModifyInputParser.ValidateSketchTarget(name, pid);
        if (targetFail is not null) return (null, targetFail);

        // Parsing and the non-empty check are separate, so an empty list is reported by
        // ValidateNonEmptySegmentPids.
        var pids = SketchModifyInputParser.ParseRequiredSegmentPids(
            root,
            "sketch_copy_entities");

        var pidFail = SketchModifyInputParser.ValidateNonEmptySegmentPids(pids, "sketch_copy_entities");
        if (pidFail is not null) return (null, pidFail);

        // Base defaults to 0 and a delta becomes an absolute destination here; the executor only
        // reads Dest fields.
        if (!SketchModifyInputParser.TryParseBaseDestMm(
                root,
                out var baseXMm,
                out var baseYMm,
                out var baseZMm,
                out var destXMm,
                out var destYMm,
                out var destZMm))
            return (null, OperationResult.ValidationFailed(
                "destXMm/destYMm (or deltaXMm/deltaYMm) required — placement of the copy in sketch mm."));

        var numCopies = 1;
        // The count is read as a number, so 2.6 rounds to 3; values below 1 or missing keep the
        // default of 1.
        var countNum = SketchModifyInputParser.ReadCoordMm(root, "numCopies", "num_copies");
        if (countNum.HasValue && countNum.Value >= 1) numCopies = (int)Math.Round(countNum.Value);

        // Relations are kept unless the input explicitly sets false.
        var keepRelations = SketchModifyInputParser.ReadBool(root, "keepRelations", "keep_relations")
            ?? true;

        return (new SketchCopySpec
        {
            SketchName = name,
            SketchPid = pid,
            SegmentPids = pids,
            NumCopies = numCopies,
            BaseXMm = baseXMm,
            BaseYMm = baseYMm,
            BaseZMm = baseZMm,
            DestXMm = destXMm,
            DestYMm = destYMm,
            DestZMm = destZMm,
            KeepRelations = keepRelations,
        }, null);
    }
}
