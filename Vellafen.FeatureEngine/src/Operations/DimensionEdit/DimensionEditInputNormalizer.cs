/*
 * Turns set_dimension's JSON input into either a DimensionEditSpec or one error result. It accepts
 * several spellings for each field and stores every linear length in metres. Relative magnitudes
 * are read first by RelativeMagnitudeReader. One pass over the root properties then records every
 * recognised key. After that, an absolute angle and an absolute length are resolved, each from an
 * explicit key or from a bare value plus a unit hint. Checks then reject, in this order:
 * conflicting combinations, out-of-range deltas, a missing name or target, and out-of-range
 * absolutes. The first failing check decides the error.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.DimensionEdit;

public static class DimensionEditInputNormalizer
{
    private static readonly IReadOnlySet<string> DimNameKeys = InputAliases.DimensionName;

    /// <summary>
    /// A hit in this case-insensitive set is a millimetre length for the dimension's own value. It
    /// leaves targetKind as DimensionValue and increments valueMmCount.
    /// </summary>
    private static readonly HashSet<string> ValueMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "valueMm", "value_mm", "valuemm",
        "newValueMm", "new_value_mm",
        "targetMm", "target_mm",
        "depthMm", "depth_mm",
    };
    /// <summary>
    /// A hit sets targetKind to Radius. The diameter set below does the same with Diameter, and
    /// both count toward radialTargetCount.
    /// </summary>
    private static readonly HashSet<string> RadiusMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "radiusMm", "radius_mm", "radiusmm",
    };
    private static readonly HashSet<string> DiameterMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "diameterMm", "diameter_mm", "diametermm",
    };
    private static readonly IReadOnlySet<string> ValueMetersKeys = InputAliases.ValueMeters;
    private static readonly IReadOnlySet<string> ValueRawKeys    = InputAliases.DimensionValue;
    /// <summary>
    /// Explicit degree keys, including the bare words "deg", "degrees" and "angle". A value read
    /// here wins over a bare 'value' given with an angular unit hint.
    /// </summary>
    private static readonly HashSet<string> ValueDegreesKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "valueDeg", "value_deg", "valuedeg",
        "valueDegrees", "value_degrees", "valuedegrees",
        "angleDeg", "angle_deg", "angledeg",
        "angleDegrees", "angle_degrees", "angledegrees",
        "degrees", "deg", "angle",
    };
    /// <summary>
    /// Built by FeatureNameReader.ExtendExcept from the exclusion list holding "name" and the
    /// listed scope and sketch spellings.
    /// </summary>
    private static readonly FrozenSet<string> FeatureScopeKeys =
        FeatureNameReader.ExtendExcept(new[] { "name" }, new[] { "featureScope", "feature_scope", "sketchName", "sketch_name", "sketchname", "sketch" });
    private static readonly IReadOnlySet<string> ConfigurationKeys = InputAliases.ConfigurationName;

    /// <summary>
    /// Returns the spec with a null error on success. Otherwise it returns a null spec with the
    /// result of the first check that failed.
    /// </summary>
    public static (DimensionEditSpec? spec, OperationResult? error) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                $"{DimensionEditContracts.ToolName} requires a JSON input object. Required: dimensionName (string) plus a target — an absolute valueMm/valueDeg, or a relative change (reduceByPercent/scaleBy/deltaMm/deltaDeg)."));

        if (!ToolInputDocument.TryParse(inputJson, DimensionEditContracts.ToolName, out var doc, out var docError))
            return (null, docError);

        // Every return below sits inside this block, so the parsed document is disposed on each
        // error path as well as on success.
        using (doc)
        {
            var root = doc.RootElement;

            // ── Relative / delta intent (additive, not translated to absolute) ────
            var (relative, relError) = RelativeMagnitudeReader.Read(root, DimensionEditContracts.ToolName);
            if (relError is not null) return (null, OperationResult.ValidationFailed(relError));

            string? dimName = null;
            double? valueMeters = null;  // from valueMm / radiusMm / diameterMm
            double? rawMeters = null;    // from a metres key
            double? valueRaw = null;     // bare 'value'; resolved below against the unit hint
            double? valueAngle = null;   // angle in degrees
            string? unitHint = null;
            string? featureScope = null;

            string? componentPath = null;
            string? configuration = null;
            double? scaleFactor = relative.ScaleFactor;
            // deltaMm is converted here, e.g. deltaMm=-2 becomes -0.002, so the later range checks
            // and the spec work in metres.
            double? deltaMeters = relative.DeltaMm is { } dmm ? UnitConvert.MmToMeters(dmm) : null;
            double? deltaDeg = null;
            // Both counters feed only the conflicting-target check. They count hits, not distinct
            // fields. So {"radiusMm":5,"radius_mm":5} gives radialTargetCount 2 and is refused,
            // while two valueMm spellings pass, with the later value kept.
            var valueMmCount = 0;
            var radialTargetCount = 0;
            // Which linear target was supplied, so the executor can tell a radius/diameter apart from a
            // plain dimension value.
            var targetKind = DimensionTargetKind.DimensionValue;

            // Each property goes to the first alias set in this else-if chain that holds its name,
            // and unrecognised properties are ignored. When a field is supplied more than once,
            // the later property overwrites the earlier value.
            foreach (var prop in root.EnumerateObject())
            {
                if (DimNameKeys.Contains(prop.Name))
                {
                    dimName = JsonScalarReader.ReadString(prop.Value)?.Trim();
                }
                else if (ValueMmKeys.Contains(prop.Name))
                {
                    // A null magnitude is skipped, so that key neither sets a value nor counts
                    // toward the conflict check.
                    var raw = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    if (raw is not null) { valueMeters = UnitConvert.MmToMeters(raw.Value); valueMmCount++; }
                }
                else if (RadiusMmKeys.Contains(prop.Name))
                {
                    var raw = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    // valueMeters is shared by all three millimetre kinds, and targetKind records
                    // which one wrote it. For example, radiusMm=5 gives 0.005 m with Radius.
                    if (raw is not null) { valueMeters = UnitConvert.MmToMeters(raw.Value); targetKind = DimensionTargetKind.Radius; radialTargetCount++; }
                }
                else if (DiameterMmKeys.Contains(prop.Name))
                {
                    var raw = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    if (raw is not null) { valueMeters = UnitConvert.MmToMeters(raw.Value); targetKind = DimensionTargetKind.Diameter; radialTargetCount++; }
                }
                else if (ValueMetersKeys.Contains(prop.Name))
                {
                    var raw = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    // Metres keys are stored as given, with no conversion. They rank below any
                    // millimetre key when the length is resolved.
                    if (raw is not null) rawMeters = raw.Value;
                }
                else if (ValueDegreesKeys.Contains(prop.Name))
                {
                    var raw = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    if (raw is not null) valueAngle = raw.Value;
                }
                else if (ValueRawKeys.Contains(prop.Name))
                {
                    // Bare 'value' — resolved below: as an angle under an angular unit hint, otherwise
                    // as a length in the hinted unit (millimetres by default).
                    var raw = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    if (raw is not null) valueRaw = raw.Value;
                }
                else if (LinearUnits.IsHintKey(prop.Name))
                {
                    // Lower-cased so the angular test below also matches "Deg" or "DEGREES". A
                    // non-string hint clears any hint read earlier.
                    unitHint = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString()?.ToLowerInvariant()
                        : null;
                }
                else if (FeatureScopeKeys.Contains(prop.Name))
                {
                    featureScope = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString()?.Trim()
                        : null;
                }
                else if (ComponentPathReader.IsKey(prop.Name))
                {
                    componentPath = ComponentPathReader.Read(prop.Value);
                }
                else if (ConfigurationKeys.Contains(prop.Name))
                {
                    configuration = prop.Value.ValueKind == JsonValueKind.String
                        ? prop.Value.GetString()?.Trim()
                        : null;
                }
                else if (DeltaDegKeys.Contains(prop.Name))
                {
                    // DeltaDegKeys is declared after Parse, but as a static field initialiser it
                    // is set up before Parse can first run.
                    var raw = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    if (raw is not null) deltaDeg = raw.Value;
                }
            }

            // Compared against the lower-cased hint, so "Degrees" counts as angular. "°" must
            // match exactly.
            var angularHint = unitHint is "deg" or "degree" or "degrees" or "°";

            // Angular absolute: an explicit degree key, or a bare 'value' with an angular unit hint.
            var resolvedAngle = valueAngle;
            // Example: valueDeg=30 with value=45 and unit="deg" resolves to 30°. The 45 is
            // dropped, because the angular hint also keeps the bare value out of the linear
            // branch.
            if (resolvedAngle is null && angularHint && valueRaw is not null)
                resolvedAngle = valueRaw.Value;

            // Linear absolute, in priority order:
            //   1. valueMm / radiusMm / diameterMm → meters
            //   2. raw valueMeters
            //   3. bare 'value' with a unit hint ("in": value=2, unit="in" → 50.8 mm) — UNLESS it is an
            //      angular entry, which must NOT be read as metres.
            double? resolvedAbs;
            // Example: valueMm=10 plus value=2 with unit="in" resolves to 0.01 m. The bare value
            // is ignored once a higher-priority key is present.
            if (valueMeters is not null)
                resolvedAbs = valueMeters;
            else if (rawMeters is not null)
                resolvedAbs = rawMeters;
            else if (valueRaw is not null && !angularHint)
            {
                resolvedAbs = LinearUnits.TryResolveToMeters(valueRaw.Value, unitHint);
                // A null result means the hint is not a known linear unit, and the message echoes
                // the hint back.
                if (resolvedAbs is null)
                    return (null, OperationResult.ValidationFailed(
                        $"{DimensionEditContracts.ToolName} received an unrecognized unit '{unitHint}'. Supported linear units: {LinearUnits.SupportedHints} ('deg' for angles). A bare 'value' with no unit is millimetres."));
            }
            else
                resolvedAbs = null;

            // Mutual exclusion: absolute and relative together is ambiguous — refuse.
            var hasAbsolute = resolvedAbs is not null || resolvedAngle is not null;
            var hasRelative = scaleFactor is not null || deltaMeters is not null || deltaDeg is not null;
            // Runs before any range check, so valueMm=150 with reduceByPercent=10 fails here
            // whatever its magnitude.
            if (hasAbsolute && hasRelative)
                return (null, OperationResult.ValidationFailed(
                    $"{DimensionEditContracts.ToolName} received BOTH an absolute value and a relative change. Pass exactly one: valueMm/valueDeg (absolute) OR scaleBy/percentDelta/reduceByPercent/increaseByPercent/deltaMm/deltaDeg (relative)."));

            // radiusMm + diameterMm, or either with valueMm, describe the same circle at two scales.
            // Refusing beats guessing.
            if (radialTargetCount > 1 || (radialTargetCount > 0 && valueMmCount > 0))
                return (null, OperationResult.ValidationFailed(
                    $"{DimensionEditContracts.ToolName} received more than one linear target (e.g. radiusMm + diameterMm, or diameterMm + valueMm). They describe the same circle at different scales, so provide exactly one: valueMm (the dimension's own value), radiusMm, or diameterMm."));

            // Example: scaleBy=2 with deltaDeg=5 is refused. If it passed, the spec's
            // ResolveRelativeAngularDegrees would apply only the scale and silently drop the
            // delta.
            if (scaleFactor is not null && deltaDeg is not null)
                return (null, OperationResult.ValidationFailed(
                    $"{DimensionEditContracts.ToolName} received both a scale and an additive delta. Use one relative form: a scale (scaleBy/percentDelta/reduceByPercent) OR a delta (deltaMm/deltaDeg)."));

            // Linear delta + angular delta in the same call is ill-posed (orthogonal).
            if (deltaMeters is not null && deltaDeg is not null)
                return (null, OperationResult.ValidationFailed(
                    $"{DimensionEditContracts.ToolName} received both a linear (deltaMm) and an angular (deltaDeg) delta. Provide one."));

            if (deltaMeters is not null)
            {
                // The bound is 10 m, i.e. ±10000 mm, compared in metres. NaN and infinities fail
                // the IsFinite test.
                if (!double.IsFinite(deltaMeters.Value) || Math.Abs(deltaMeters.Value) > 10.0)
                    return (null, OperationResult.PreconditionFailed(
                        $"A linear delta of {UnitConvert.MetersToMm(deltaMeters.Value):0.###} mm is implausibly large (limit ±{UnitConvert.MetersToMm(10.0):0} mm)."));
            }

            if (deltaDeg is not null)
            {
                // Example: deltaDeg=-400 is rejected, while exactly ±360 passes.
                if (!double.IsFinite(deltaDeg.Value) || Math.Abs(deltaDeg.Value) > 360.0)
                    return (null, OperationResult.PreconditionFailed(
                        $"An angular delta of {deltaDeg.Value:0.###}° is out of range (limit ±360°)."));
            }

            // ── validation ──────────────────────────────────────────────────────────
            if (string.IsNullOrWhiteSpace(dimName))
                return (null, OperationResult.PreconditionFailed(
                    $"{DimensionEditContracts.ToolName} requires 'dimensionName'. Use get_sketch_introspection(sketchName=...) or get_feature_details(featureName=...) to discover dimension names. Names have the format 'D1@Sketch1'."));

            // Like the name check above, this runs after every conflict and delta-range check, so
            // those errors take precedence. A relative change alone counts as a target.
            if (resolvedAbs is null && resolvedAngle is null && !hasRelative)
                return (null, OperationResult.PreconditionFailed(
                    $"{DimensionEditContracts.ToolName} requires a target: an ABSOLUTE 'valueMm' / 'valueDeg', or a RELATIVE change ('reduceByPercent'/'increaseByPercent'/'percentDelta'/'scaleBy', or 'deltaMm'/'deltaDeg'). Example: {DimensionEditContracts.ToolName}(dimensionName='D1@Sketch1', valueMm=150) or {DimensionEditContracts.ToolName}(dimensionName='D1@Sketch1', reduceByPercent=10)."));

            if (resolvedAbs is not null)
            {
                // Zero or negative lengths fail here, e.g. valueMm=0 or a negative metres value.
                if (!double.IsFinite(resolvedAbs.Value) || resolvedAbs.Value <= 0.0)
                    return (null, OperationResult.PreconditionFailed(
                        $"'valueMm' must be a positive, finite value. Received: {UnitConvert.MetersToMm(resolvedAbs.Value):F4} mm. " +
                        "SolidWorks dimensions must be greater than zero."));

                // Example: a bare value=20000 with no unit is read as millimetres, giving 20 m,
                // which is refused.
                if (resolvedAbs.Value > 10.0)
                    return (null, OperationResult.PreconditionFailed(
                        $"Computed value {resolvedAbs.Value:F3} m ({UnitConvert.MetersToMm(resolvedAbs.Value):F0} mm) seems too large. " +
                        "If the value is in mm, use 'valueMm' instead of 'value'. If intentional, contact support."));
            }

            if (resolvedAngle is not null)
            {
                if (!double.IsFinite(resolvedAngle.Value) || resolvedAngle.Value <= 0.0)
                    return (null, OperationResult.PreconditionFailed(
                        $"Angular 'valueDeg' must be a positive, finite value in degrees. Received: {resolvedAngle.Value:F2}°."));
                // Together with the check above, an absolute angle must lie in (0, 360]. Exactly
                // 360 passes.
                if (resolvedAngle.Value > 360.0)
                    return (null, OperationResult.PreconditionFailed(
                        $"Angular 'valueDeg' {resolvedAngle.Value:F2}° exceeds 360°. Provide an angle in (0, 360]."));
            }

            // With no absolute length, ValueMeters is 0.0 rather than null. A consumer must check
            // IsRelative or ValueDegrees before treating it as a target. A blank scope, component
            // path or configuration becomes null.
            return (new DimensionEditSpec
            {
                DimensionName = dimName!,
                ValueMeters = resolvedAbs ?? 0.0,
                TargetKind = targetKind,
                ValueDegrees = resolvedAngle,
                FeatureScope = string.IsNullOrWhiteSpace(featureScope) ? null : featureScope,
                ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                Configuration = string.IsNullOrWhiteSpace(configuration) ? null : configuration,
                ScaleFactor = scaleFactor,
                DeltaMeters = deltaMeters,
                DeltaDegrees = deltaDeg,
            }, null);
        }
    }

    /// <summary>
    /// These keys add to the live angle instead of replacing it. They also feed the scale and
    /// linear-delta conflict checks.
    /// </summary>
    private static readonly HashSet<string> DeltaDegKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "deltaDeg", "delta_deg",
        "deltaDegrees", "delta_degrees",
        "changeDeg", "byDeg",
        "plusDeg",
    };

}
