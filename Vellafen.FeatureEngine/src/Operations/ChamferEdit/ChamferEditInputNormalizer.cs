/*
 * Turns the raw JSON input of edit_chamfer into a ChamferEditSpec or a failure result. The payload
 * is parsed once and an optional relative size change is read first. Then every top-level key is
 * matched against alias sets for the feature name, D1, D2, the angle in degrees or radians, and
 * the component path. Distances are converted from millimetres to metres and degrees to radians,
 * so the spec carries SI units. Checks then run in a fixed order: feature name present, something
 * to change, no mix of absolute and relative, then upper and lower size limits.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.ChamferEdit;

/// <summary>Input normalization for edit_chamfer.</summary>
public static class ChamferEditInputNormalizer
{
    // A chamfer carries two distances — D1 and D2 — so two aliases lists are
    // required, not just one.
    private static readonly FrozenSet<string> FeatureNameAliases =
        FeatureNameReader.Extend("chamfername", "chamfer_name");

    /// <summary>
    /// Matched case-insensitively, so 'DistanceMM' and 'distancemm' both count as D1. A bare
    /// 'distance' or 'value' is read as millimetres, just like distanceMm.
    /// </summary>
    private static readonly HashSet<string> DistanceMmAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "distanceMm", "distance_mm", "d1Mm", "d1_mm", "d1", "dMm",
        "widthMm", "width_mm", "distanceInMm", "distance", "width",
        "sizeMm", "size_mm",
        "newDistanceMm", "newDistance", "valueMm", "value",
        "chamferMm", "chamfer_mm",
    };

    /// <summary>
    /// Shared with create_chamfer (InputAliases.SecondDistanceMm): edit_chamfer and
    /// create_chamfer spell the D2 key differently and the old decoder only recognised the
    /// edit_chamfer spelling, so every create_chamfer spelling — the one the agent used — was
    /// dropped as unknown and the chamfer came out symmetric. newDistance2Mm is edit_chamfer's own
    /// D1 convention applied to D2.
    /// </summary>
    private static readonly IReadOnlySet<string> Distance2MmAliases =
        InputAliases.SecondDistanceMm.Plus("newDistance2Mm");

    private static readonly IReadOnlySet<string> AngleDegAliases =
        InputAliases.AngleDeg.Plus("newAngleDeg", "newAngle");

    /// <summary>
    /// Radian input keeps its value as given. It shares angleRadians with the degree aliases, so
    /// whichever of the two keys comes first in the object wins.
    /// </summary>
    private static readonly IReadOnlySet<string> AngleRadAliases = InputAliases.AngleRad;

    /// <summary>Parse and validate. Returns the spec, or a result to return as-is for a programmer correction — always exactly one is non-null.</summary>
    public static (ChamferEditSpec? Spec, OperationResult? Error) Parse(string? inputJson)
    {
        // Null, empty or whitespace-only input is refused before any JSON parsing.
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                $"edit_chamfer received empty input. Required: featureName + at least one of distanceMm, distance2Mm, angleDeg."));

        if (!ToolInputDocument.TryParse(inputJson, "edit_chamfer", out var doc, out var error))
            return (null, error!);

        // Disposes the parsed document on every path, including the early returns below.
        using (doc)
        {
            var root = doc.RootElement;

            // Read before the key loop, so a malformed relative change is reported before any
            // other check.
            var (relative, messageError) = RelativeMagnitudeReader.Read(root, "edit_chamfer");
            if (messageError is not null)
                return (null, OperationResult.ValidationFailed(messageError));

            string? featureName = null;
            // Nullable so that null marks 'not given'; the spec passes that through unchanged,
            // meaning leave that value as it is.
            double? dist1Meters = null, dist2Meters = null, angleRadians = null;
            string? componentPath = null;

            // Each field takes the first alias that yields a usable value, and the 'is null'
            // guards skip later duplicates. A value that is not numeric or not positive leaves the
            // field null, so a later alias can still fill it. Zero or negative sizes therefore
            // never reach the checks below: {featureName:'Chamfer1', distanceMm:0} fails the 'at
            // least one value' precondition rather than a validation check.
            foreach (var prop in root.EnumerateObject())
            {
                var key = prop.Name;
                if (featureName is null && FeatureNameAliases.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var v) && !string.IsNullOrWhiteSpace(v))
                        featureName = v;
                }
                else if (dist1Meters is null && DistanceMmAliases.Contains(key))
                {
                    // Millimetres to metres: distanceMm=3 becomes 0.003.
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var v) && v > 0)
                        dist1Meters = UnitConvert.MmToMeters(v);
                }
                else if (dist2Meters is null && Distance2MmAliases.Contains(key))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var v) && v > 0)
                        dist2Meters = UnitConvert.MmToMeters(v);
                }
                else if (angleRadians is null && AngleDegAliases.Contains(key))
                {
                    // Degrees to radians: angleDeg=30 becomes about 0.5236.
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var v) && v > 0)
                        angleRadians = UnitConvert.DegreesToRadians(v);
                }
                else if (angleRadians is null && AngleRadAliases.Contains(key))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var v) && v > 0)
                        angleRadians = v;
                }
                else if (componentPath is null && ComponentPathReader.IsKey(key))
                {
                    // Last among the alias branches, so a key that matches an earlier set is never
                    // read as a component path.
                    componentPath = ComponentPathReader.Read(prop.Value);
                }
                // Anything else is not ours to report (envelope-level keys reach here too) — identified by key, not position.
            }

            // Checked before the values, so a missing name is reported even when the sizes are
            // also missing.
            if (string.IsNullOrWhiteSpace(featureName))
                return (null, OperationResult.PreconditionFailed(
                    "edit_chamfer requires featureName — the name of the chamfer feature to edit (e.g. 'Chamfer1'). " +
                    "Call list_features(typeFilter='chamfer') to find the feature name.",
                    "Call list_features(typeFilter='chamfer') to find the feature name, then retry."));

            // A relative magnitude stands ALONE — an edit to edit_chamfer must change something, but
            // that something may be relative rather than absolute.
            if (dist1Meters is null && dist2Meters is null && angleRadians is null && !relative.IsSpecified)
                return (null, OperationResult.PreconditionFailed(
                    $"edit_chamfer requires at least one value to change: distanceMm, distance2Mm, angleDeg, " +
                    $"or a relative size change ({string.Join(" / ", RelativeMagnitudeReader.CanonicalKeys)}).",
                    "Example: edit_chamfer(featureName='Chamfer1', distanceMm=3)"));

            // An absolute width only means something relative to the width it replaces — "set THIS to
            // 0.67", "previous chamfer +20%" — so the two encodings do not combine.
            if (relative.IsSpecified && (dist1Meters is not null || dist2Meters is not null))
                return (null, OperationResult.ValidationFailed(
                    "edit_chamfer received BOTH an absolute distance and a relative size change. Pass exactly one: " +
                    "distanceMm/distance2Mm (absolute) OR reduceByPercent/increaseByPercent/scaleBy/percentDelta/deltaMm (relative)."));

            // Anything above 1 m, i.e. more than 1000 given as millimetres, is taken as a unit
            // mix-up: distanceMm=1500 becomes 1.5 m and is refused.
            if (dist1Meters is > 1.0)
                return (null, OperationResult.PreconditionFailed(
                    $"Chamfer distance {dist1Meters.Value:F3} m is implausibly large. Did you mean mm? Use distanceMm=N.",
                    "Example: 3 mm → distanceMm=3."));
            if (dist2Meters is > 1.0)
                return (null, OperationResult.PreconditionFailed(
                    $"Second chamfer distance {dist2Meters.Value:F3} m is implausibly large. Did you mean mm? Use distance2Mm=N.",
                    "Example: 5 mm → distance2Mm=5."));

            // A unitless distance=0.003 chamfers three microns.
            if (FeatureSizeLimits.IsUnbuildablySmall(dist1Meters))
                return (null, OperationResult.PreconditionFailed(
                    $"Chamfer distance {dist1Meters} m is implausibly small.",
                    "A bare 'distance' is MILLIMETRES, so distance=0.003 is three microns, not 3 mm. Use distanceMm=3, or distanceMeters=0.003 if you really meant metres."));
            if (FeatureSizeLimits.IsUnbuildablySmall(dist2Meters))
                return (null, OperationResult.PreconditionFailed(
                    $"Second chamfer distance {dist2Meters} m is implausibly small.",
                    "A bare 'distance2' is MILLIMETRES, so distance2=0.005 is five microns, not 5 mm. Use distance2Mm=5."));

            // Reached only after every check passes, so here Spec is non-null and Error is null;
            // sizes that were not given stay null.
            return (new ChamferEditSpec
            {
                FeatureName      = featureName!,
                DistanceMeters   = dist1Meters,
                Distance2Meters  = dist2Meters,
                AngleRadians     = angleRadians,
                ComponentPath    = componentPath,
                Relative         = relative
            }, null);
        }
    }
}
