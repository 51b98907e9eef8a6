/*
 * Turns raw JSON into a SketchScaleSpec or an error. The checks run in this order: the parse, the
 * sketch target, non-empty segmentPids, then the size change. The first failure returns a null
 * spec with its error. The centre coordinates, the copy flag and the copy count are optional and
 * fall back to defaults when absent.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.SketchScale;

public static class SketchScaleInputNormalizer
{
    public static (SketchScaleSpec? spec, IOperationResult? error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(
                inputJson,
                "sketch_scale_entities",
                out var root,
                out var error))
            return (null, error);

        var (sketchName, sketchPid) = SketchModifyInputParser.ParseSketchTarget(root);
        var targetError = SketchModifyInputParser.ValidateSketchTarget(sketchName, sketchPid);
        if (targetError is not null)
            return (null, targetError);

        var segmentPids = SketchModifyInputParser.ParseRequiredSegmentPids(root, "sketch_scale_entities");
        var pidError = SketchModifyInputParser.ValidateNonEmptySegmentPids(segmentPids, "sketch_scale_entities");
        if (pidError is not null)
            return (null, pidError);

        // The reader yields a magnitude that may hold a millimetre delta or a scale factor. A
        // non-null reason means the size inputs could not be resolved and becomes a validation
        // failure.
        var (magnitude, reason) = RelativeMagnitudeReader.Read(root, "sketch_scale_entities");
        if (reason is not null)
            return (null, OperationResult.ValidationFailed(reason));
        // This check runs before the factor check, so a delta is rejected even when a scale factor
        // was also resolved.
        if (magnitude.DeltaMm is not null)
            return (null, OperationResult.ValidationFailed(
                "sketch_scale_entities resizes by a FACTOR, so a millimetre delta cannot "
                + "be applied. Pass scaleFactor (2 = double) or a percentage "
                + "(reduceByPercent / increaseByPercent / percentDelta)."));

        // A missing factor is rejected here, so every returned spec carries an explicit
        // ScaleFactor.
        if (magnitude.ScaleFactor is not { } scaleFactor)
            return (null, OperationResult.ValidationFailed(
                "scaleFactor is required and must be > 0 (or pass reduceByPercent / "
                + "increaseByPercent / percentDelta)."));

        // Each coordinate accepts several key aliases and defaults to 0 mm, which is the sketch
        // origin.
        var cx = SketchModifyInputParser.ReadCoordMm(root, "centerXMm", "center_x_mm", "baseXMm", "pivotXMm") ?? 0.0;
        var cy = SketchModifyInputParser.ReadCoordMm(root, "centerYMm", "center_y_mm", "baseYMm", "pivotYMm") ?? 0.0;
        var cz = SketchModifyInputParser.ReadCoordMm(root, "centerZMm", "center_z_mm", "baseZMm", "pivotZMm") ?? 0.0;
        var copy = SketchModifyInputParser.ReadBool(root, "copy", "makeCopy", "make_copy") ?? false;
        var numCopies = 1;
        // numCopies is read as a number and rounded with Math.Round's default to-even rule. A
        // value that is absent or below 1 keeps the default of 1. For example, 2.6 becomes 3, 2.5
        // becomes 2, and 0.5 stays 1.
        var nc = SketchModifyInputParser.ReadCoordMm(root, "numCopies", "num_copies");
        if (nc is not null && nc.Value >= 1.0)
            numCopies = (int)Math.Round(nc.Value);

        return (new SketchScaleSpec
        {
            SketchName = sketchName,
            SketchPid = sketchPid,
            SegmentPids = segmentPids!,
            CenterXMm = cx,
            CenterYMm = cy,
            CenterZMm = cz,
            ScaleFactor = scaleFactor,
            Copy = copy,
            NumCopies = numCopies,
        }, null);
    }
}
