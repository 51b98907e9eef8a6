/*
 * Parses the sketch_add_dimension input JSON into a SketchDimAddSpec, or returns the first
 * validation failure it meets. Each field accepts several alias names. The dimension type decides
 * how many entity PIDs are needed and which value field is read, and the value is converted to
 * system units, radians or metres, before the spec is built.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchDimAdd;

/// <summary>Turns a <c>sketch_add_dimension</c> tool call into a <see cref="SketchDimAddSpec"/>.</summary>
public static class SketchDimAddInputNormalizer
{
    /// <summary>
    /// Several spellings map to one kind: "length" and "linear" both give Linear, and "angular"
    /// gives Angle.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SketchDimensionType> Types =
        new Dictionary<string, SketchDimensionType>
        {
            ["linear"] = SketchDimensionType.Linear,
            ["length"] = SketchDimensionType.Linear,
            ["horizontal"] = SketchDimensionType.Horizontal,
            ["vertical"] = SketchDimensionType.Vertical,
            ["radius"] = SketchDimensionType.Radius,
            ["radial"] = SketchDimensionType.Radius,
            ["diameter"] = SketchDimensionType.Diameter,
            ["angle"] = SketchDimensionType.Angle,
            ["angular"] = SketchDimensionType.Angle,
        };

    public static (SketchDimAddSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "sketch_add_dimension", out var root, out var failure))
            return (null, failure);

        // The raw text is kept only so that error messages can quote it as written; it is null
        // when no alias field is present.
        var typeText = ToolInputFields.Text(root, "dimensionType", "type", "kind");
        if (ToolInputFields.Choice(root, Types, "dimensionType", "type", "kind") is not { } type)
            return (null, OperationResult.ValidationFailed(
                $"sketch_add_dimension dimensionType '{typeText ?? ""}' is not one of linear, horizontal, vertical, radius, diameter, angle."));

        var pids = ToolInputFields.Texts(root, "entityPids", "entityPid", "segmentPids", "pids");
        // Angle takes two line PIDs and every other kind one. For example, an angle given a single
        // PID is rejected here, before any value is read.
        var needed = type == SketchDimensionType.Angle ? 2 : 1;
        if (pids.Count != needed)
            return (null, OperationResult.ValidationFailed(
                $"sketch_add_dimension dimensionType='{typeText}' takes {needed} entityPid(s); got {pids.Count}."));

        double value;
        if (type == SketchDimensionType.Angle)
        {
            // Angles are read in degrees only, and valueMm is ignored for them. valueDeg 30
            // becomes 30 × π / 180 ≈ 0.5236 rad.
            if (ToolInputFields.Number(root, "valueDeg", "angleDeg") is not { } deg || !double.IsFinite(deg) || deg <= 0)
                return (null, OperationResult.ValidationFailed("sketch_add_dimension dimensionType='angle' needs a positive valueDeg."));
            value = deg * Math.PI / 180.0;
        }
        else
        {
            // Lengths, radii and diameters are read from valueMm or value and stored in metres;
            // valueDeg is ignored for them.
            if (ToolInputFields.Number(root, "valueMm", "value") is not { } mm || !double.IsFinite(mm) || mm <= 0)
                return (null, OperationResult.ValidationFailed($"sketch_add_dimension dimensionType='{typeText}' needs a positive valueMm."));
            value = UnitConvert.MmToMeters(mm);
        }

        var sketchName = ToolInputFields.Text(root, "sketchName", "sketch");
        var sketchPid = ToolInputFields.Text(root, "sketchPid");
        // Either reference is enough. When both are given, both are carried into the spec.
        if (sketchName is null && sketchPid is null)
            return (null, OperationResult.ValidationFailed("sketch_add_dimension needs sketchName or sketchPid."));

        return (new SketchDimAddSpec
        {
            SketchName = sketchName,
            SketchPid = sketchPid,
            EntityPids = pids,
            DimensionType = type,
            Value = value,
            DimensionName = ToolInputFields.Text(root, "dimensionName", "name"),
        }, null);
    }
}
