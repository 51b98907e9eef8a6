/*
 * Turns the JSON input of set_hole_diameter into a HoleDiamSetSpec or a validation error. Parse
 * walks the supplied properties once and sorts each key into an alias set: target reference,
 * feature name, feature or face handle, one of six size slots, a unit hint or a component path. It
 * then picks one size by a fixed precedence and converts it to a radius in metres. It fills a
 * missing name, path or face handle from the target reference. Finally it checks the
 * relative-change and bounds readers, so the returned spec carries bounds, a relative change or an
 * absolute radius, never more than one.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.HoleDiamSet;

public static class HoleDiamSetInputNormalizer
{
    private static readonly FrozenSet<string> FeatureNameKeys = FeatureNameReader.Extend(
    [
        "extrudeName", "extrude_name",
        "sketchName", "sketch_name",
        "cutFeature", "cut_feature",
        "bossFeature", "boss_feature",
    ]);

    /// <summary>
    /// A size the caller actually supplied, together with the parameter name that supplied it.
    /// </summary>
    private readonly record struct SuppliedSize(double Value, string Key);

    /// <summary>
    /// Diameter aliases in millimetres, matched ignoring case. When several size slots are filled,
    /// this slot wins over all others.
    /// </summary>
    private static readonly HashSet<string> DiamMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "diameterMm", "diameter_mm", "diaMm", "dia_mm",
        "holeDiamMm", "hole_diam_mm", "diamMm", "diam_mm",
        "newDiameterMm", "new_diameter_mm",
    };

    /// <summary>
    /// Diameter aliases in metres, second in precedence. A size from this slot or the
    /// radius-in-metres slot skips the one-metre plausibility check.
    /// </summary>
    private static readonly HashSet<string> DiamMetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "diameterMeters", "diameter_meters", "diameterM", "diameter_m",
    };

    private static readonly HashSet<string> RadiusMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "radiusMm", "radius_mm", "radMm", "rad_mm",
        "holeRadiusMm", "hole_radius_mm", "newRadiusMm", "new_radius_mm",
    };

    /// <summary>
    /// Radius-in-metres aliases come from the shared InputAliases table rather than a local set.
    /// </summary>
    private static readonly IReadOnlySet<string> RadiusMetersKeys = InputAliases.RadiusMeters;

    // Raw keys (unspecified unit): a bare 'diameter'/'radius' is ambiguous between mm and
    // metres, and mm wins.
    private static readonly HashSet<string> RawDiameterKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "value", "target", "diameter", "dia", "holeDiameter", "hole_diameter",
        "newValue", "new_value", "size",
    };

    /// <summary>
    /// A raw radius outranks a raw diameter when both are sent. Both raw slots are the only sizes
    /// that honour a unit hint.
    /// </summary>
    private static readonly HashSet<string> RawRadiusKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "radius", "rad", "holeRadius", "hole_radius",
    };

    // The bore face from get_selection / find_holes.
    private static readonly HashSet<string> FacePidKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "facePid", "face_pid", "facepid", "holeFacePid", "hole_face_pid", "boreFacePid",
        "bore_face_pid",
    };

    // Addresses the hole feature itself, portably.
    private static readonly IReadOnlySet<string> FeaturePidKeys = InputAliases.FeaturePid;

    /// <summary>
    /// Returns either a spec or an error, never both. Every failure is reported as a validation
    /// failure rather than thrown.
    /// </summary>
    public static (HoleDiamSetSpec? Spec, OperationResult? Error) Parse(string? inputJson)
    {
        // Empty or whitespace-only input fails early, with a message listing the required keys.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                $"{HoleDiamSetFeatureTool.ToolName} requires a JSON input object. " +
                $"Required: featureName (string), diameterMm (number). Optional: componentPath (string for assembly context)."));
        }

        // Malformed JSON is rejected here with the reader's own error, before any key is examined.
        if (!ToolInputDocument.TryParse(inputJson, HoleDiamSetFeatureTool.ToolName, out var doc, out var docError))
        {
            return (null, docError);
        }

        // The parsed document is disposed when Parse returns, on both the success and error paths.
        using (doc)
        {
            var root = doc.RootElement;

            // Each slot stays null until a matching key is seen. A null size slot means the caller
            // never supplied a readable number for that alias group.
            string? featureName = null;
            SuppliedSize? diamMm = null;
            SuppliedSize? diamMeters = null;
            SuppliedSize? radiusMm = null;
            SuppliedSize? radiusMeters = null;
            SuppliedSize? rawDiameter = null;
            SuppliedSize? rawRadius = null;
            string? unit = null;
            string? componentPath = null;
            string? facePid = null;
            string? featurePid = null;
            CadTargetRef? targetRef = null;

            foreach (var prop in OptionalJsonValue.SuppliedProperties(root))
            {
                var key = prop.Name;
                // Reads the current property as a magnitude tagged with its key. An unreadable
                // value yields null, which the size branches below use to keep an earlier good
                // value.
                SuppliedSize? Size() =>
                    JsonScalarReader.TryReadSuppliedMagnitude(prop.Value) is { } s ? new SuppliedSize(s, key) : null;
                // A "target" or "targetRef" key is first tried as a target reference while none
                // has been captured. Any later "target" key falls through and is read as a raw
                // diameter.
                if ((key.Equals("targetRef", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("target", StringComparison.OrdinalIgnoreCase))
                    && targetRef is null)
                {
                    if (CadTargetRef.TryParse(prop.Value, out var target, out var targetError))
                    {
                        targetRef = target;
                        continue;
                    }

                    // A target reference that fails to parse stops the whole parse with that error
                    // instead of being ignored.
                    return (null, targetError);
                }

                // Names and handles are first-wins: once a slot holds a value, later aliases of
                // the same group skip this branch.
                if (FeatureNameKeys.Contains(key) && featureName is null)
                {
                    featureName = JsonScalarReader.ReadString(prop.Value)?.Trim();
                }
                else if (FeaturePidKeys.Contains(key) && featurePid is null)
                {
                    featurePid = JsonScalarReader.ReadString(prop.Value)?.Trim();
                }
                else if (FacePidKeys.Contains(key) && facePid is null)
                {
                    facePid = JsonScalarReader.ReadString(prop.Value)?.Trim();
                }
                else if (DiamMmKeys.Contains(key))
                {
                    // Sizes are last-readable-wins. For example, diameterMm=20 followed by
                    // diameter_mm=22 leaves 22. A later unreadable value leaves 20 in place.
                    diamMm = Size() ?? diamMm;
                }
                else if (DiamMetersKeys.Contains(key))
                {
                    diamMeters = Size() ?? diamMeters;
                }
                else if (RadiusMmKeys.Contains(key))
                {
                    radiusMm = Size() ?? radiusMm;
                }
                else if (RadiusMetersKeys.Contains(key))
                {
                    radiusMeters = Size() ?? radiusMeters;
                }
                else if (RawRadiusKeys.Contains(key) && !FeatureNameKeys.Contains(key))
                {
                    rawRadius = Size() ?? rawRadius;
                }
                else if (RawDiameterKeys.Contains(key) && !FeatureNameKeys.Contains(key))
                {
                    rawDiameter = Size() ?? rawDiameter;
                }
                else if (LinearUnits.IsHintKey(key))
                {
                    // Only a string hint is kept, lowercased. A non-string value clears any
                    // earlier hint to null.
                    unit = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString()?.ToLowerInvariant() : null;
                }
                else if (ComponentPathReader.IsKey(key))
                {
                    componentPath = ComponentPathReader.Read(prop.Value);
                }
            }

            // This precedence matches the if-chain below, so suppliedKey names the alias whose
            // value actually becomes the radius.
            var supplied = diamMm ?? diamMeters ?? radiusMm ?? radiusMeters ?? rawRadius ?? rawDiameter;
            var suppliedKey = supplied?.Key;

            double? radiusMetersResolved;
            if (diamMm is { } dmm)
            {
                // Millimetre diameter to metre radius. For example, diameterMm=22 gives 22 / 2000
                // = 0.011 m.
                radiusMetersResolved = dmm.Value / (2.0 * 1000.0);
            }
            else if (diamMeters is { } dm)
            {
                radiusMetersResolved = dm.Value / 2.0;
            }
            else if (radiusMm is { } rmm)
            {
                radiusMetersResolved = UnitConvert.MmToMeters(rmm.Value);
            }
            else if (radiusMeters is { } rm)
            {
                radiusMetersResolved = rm.Value;
            }
            else if (rawRadius is { } rr)
            {
                // The unit hint is applied only here and for the raw diameter. The error message
                // states that a raw size with no unit is millimetres.
                if (LinearUnits.TryResolveToMeters(rr.Value, unit) is not { } rrMeters)
                {
                    return (null, OperationResult.ValidationFailed(
                        $"{HoleDiamSetFeatureTool.ToolName} received an unrecognized unit '{unit}'. " +
                        $"Supported linear units: {LinearUnits.SupportedHints}. A bare radius with no unit is millimetres."));
                }

                radiusMetersResolved = rrMeters;
            }
            else if (rawDiameter is { } rd)
            {
                if (LinearUnits.TryResolveToMeters(rd.Value, unit) is not { } rdMeters)
                {
                    return (null, OperationResult.ValidationFailed(
                        $"{HoleDiamSetFeatureTool.ToolName} received an unrecognized unit '{unit}'. " +
                        $"Supported linear units: {LinearUnits.SupportedHints}. A bare diameter with no unit is millimetres."));
                }

                // The resolved raw diameter is halved after unit conversion. For example,
                // diameter=22 with no unit gives the same 0.011 m as diameterMm=22.
                radiusMetersResolved = rdMeters / 2.0;
            }
            else
            {
                radiusMetersResolved = null;
            }

            // Target-reference fallbacks fill only slots that are still null. An explicitly
            // supplied name, path or face handle always wins, and the owning feature is preferred
            // over the owning sketch.
            featureName ??= targetRef?.OwningFeature ?? targetRef?.OwningSketch;
            componentPath ??= targetRef?.ComponentPath;
            facePid ??= targetRef?.AssemblyEntityPid;

            // The hole must be addressable by name or by bore face. A feature handle alone does
            // not satisfy this check.
            if (string.IsNullOrWhiteSpace(featureName) && string.IsNullOrWhiteSpace(facePid))
            {
                return (null, OperationResult.ValidationFailed(
                    $"{HoleDiamSetFeatureTool.ToolName} requires 'featureName' (a Cut-Extrude circle, a Boss-Extrude or Cut-Revolve circle that carries a diameter or radial dimension, " +
                    "their profile sketch, or a SimpleHole2/SketchHole (plain-Ø Simple/Legacy)) or 'facePid' (a bore face from get_selection / find_holes). " +
                    $"Example: {HoleDiamSetFeatureTool.ToolName}(featureName='Cut-Extrude2', diameterMm=22). " +
                    $"Or: {HoleDiamSetFeatureTool.ToolName}(facePid='...', increaseByPercent=10)."));
            }

            // Relative changes and bounds are read from the root again by their own readers,
            // independent of the key loop above.
            var (relative, relError) = RelativeMagnitudeReader.Read(root, HoleDiamSetFeatureTool.ToolName);
            if (relError is not null)
            {
                return (null, OperationResult.ValidationFailed(relError));
            }

            var (bounds, boundsError) = SizeBoundsReader.Read(root, HoleDiamSetFeatureTool.ToolName, SizeQuantity.Diameter);
            if (boundsError is not null)
            {
                return (null, OperationResult.ValidationFailed(boundsError));
            }

            // Bounds are checked for internal validity before conflicts are judged.
            var boundsInvalid = bounds.Validate(HoleDiamSetFeatureTool.ToolName, 10.0);
            if (boundsInvalid is not null)
            {
                return (null, OperationResult.ValidationFailed(boundsInvalid));
            }

            // A diameter set carries no callout, so hasCallout is false; bound conflicts are judged from
            // the bounds value passed alongside.
            var conflict = SizeTargetConflict.Describe(
                HoleDiamSetFeatureTool.ToolName,
                hasAbsolute: radiusMetersResolved.HasValue,
                hasCallout: false,
                relative,
                bounds);
            // Any combination that SizeTargetConflict reports, such as bounds mixed with another
            // way of sizing, ends the parse here.
            if (conflict is not null)
            {
                return (null, OperationResult.ValidationFailed(conflict));
            }

            // Bounds are handed to the executor, which resolves them against the current bore.
            if (bounds.IsSpecified)
            {
                // The bounds path returns before the absolute-or-relative checks below, so it
                // needs no size and carries no radius or relative change. Blank path and handle
                // strings become null.
                return (new HoleDiamSetSpec
                {
                    FeatureName = featureName ?? "",
                    Bounds = bounds,
                    ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                    TargetRef = targetRef,
                    FacePid = string.IsNullOrWhiteSpace(facePid) ? null : facePid,
                    FeaturePid = string.IsNullOrWhiteSpace(featurePid) ? null : featurePid,
                }, null);
            }

            // Reached only without bounds: at least one of an absolute size or a relative change
            // is required.
            if (!radiusMetersResolved.HasValue && !relative.IsSpecified)
            {
                return (null, OperationResult.ValidationFailed(
                    $"{HoleDiamSetFeatureTool.ToolName} needs either an absolute size or a relative change. " +
                    $"Absolute: {HoleDiamSetFeatureTool.ToolName}(featureName='Cut-Extrude2', diameterMm=22). " +
                    $"Relative ({string.Join(" / ", RelativeMagnitudeReader.CanonicalKeys)}): " +
                    $"{HoleDiamSetFeatureTool.ToolName}(featureName='Cut-Extrude2', reduceByPercent=10) — " +
                    "the tool measures the current bore and scales it, so never pre-compute the target yourself."));
            }

            // This check runs after the conflict check, so this message covers any pair that check
            // let through.
            if (radiusMetersResolved.HasValue && relative.IsSpecified)
            {
                // An absolute size together with a relative change is ambiguous.
                return (null, OperationResult.ValidationFailed(
                    $"{HoleDiamSetFeatureTool.ToolName} received both an absolute size and a relative change. " +
                    "Send one or the other."));
            }

            // A relative change skips the positivity and range checks below. The executor scales
            // the measured bore, so no target size exists yet at this point.
            if (relative.IsSpecified)
            {
                return (new HoleDiamSetSpec
                {
                    FeatureName = featureName ?? "",
                    Relative = relative,
                    ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                    TargetRef = targetRef,
                    FacePid = string.IsNullOrWhiteSpace(facePid) ? null : facePid,
                    FeaturePid = string.IsNullOrWhiteSpace(featurePid) ? null : featurePid,
                }, null);
            }

            // Zero or negative absolute sizes are rejected before the small-size check, with the
            // implied radius shown in millimetres.
            if (radiusMetersResolved!.Value <= 0)
            {
                return (null, OperationResult.ValidationFailed(
                    $"Hole diameter must be positive. Received implied radius {UnitConvert.MetersToMm(radiusMetersResolved.Value):F4} mm. " +
                    "SolidWorks geometry dimensions must be greater than zero."));
            }

            // Catches sizes too small to build, typically a bare diameter meant as metres. For
            // example, diameter=0.008 resolves to a 4-micron radius.
            if (FeatureSizeLimits.IsUnbuildablySmall(radiusMetersResolved.Value))
            {
                return (null, OperationResult.ValidationFailed(
                    $"Computed radius {radiusMetersResolved.Value} m is implausibly small for a hole. " +
                    "A bare 'diameter' is MILLIMETRES, so diameter=0.008 is eight microns, not 8 mm. " +
                    "Use diameterMm=8, or diameterM=0.008 if you really meant metres."));
            }

            // Sizes stated in metres skip the plausibility check.
            if (diamMeters is null && radiusMeters is null
                && radiusMetersResolved.Value * 2.0 > 1.0)
            {
                // Rejects diameters over 1 m unless they came from a metres key. For example,
                // diameterMm=1200 gives 1.2 m and fails, while diameterM=1.2 passes. A raw size
                // with a metre unit hint is still checked.
                return (null, OperationResult.ValidationFailed(
                    $"{HoleDiamSetFeatureTool.ToolName} diameter {UnitConvert.MetersToMm(radiusMetersResolved.Value * 2.0):F1} mm is outside the plausible range " +
                    $"(0, {PlausibleInputLimits.MaxLocalFeatureSizeMm:F0}] mm for a hole. State it in metres " +
                    "(diameterM / radiusMeters) if a bore that size is genuinely meant."));
            }

            // SizeKey always holds a real alias here because an absolute size was resolved. The
            // fallback text only matters for specs built without one.
            return (new HoleDiamSetSpec
            {
                FeatureName = featureName ?? "",
                RadiusMeters = radiusMetersResolved.Value,
                SizeKey = suppliedKey ?? "the relative change",
                ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                TargetRef = targetRef,
                FacePid = string.IsNullOrWhiteSpace(facePid) ? null : facePid,
                FeaturePid = string.IsNullOrWhiteSpace(featurePid) ? null : featurePid,
            }, null);
        }
    }
}
