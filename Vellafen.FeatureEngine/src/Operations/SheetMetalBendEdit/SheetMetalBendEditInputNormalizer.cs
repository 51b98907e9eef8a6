/*
 * Validates raw JSON for the bend-radius edit and builds a spec in exactly one of two modes,
 * absolute or relative. Relative keys are read first by RelativeMagnitudeReader, then a single
 * pass over the object's properties collects an absolute radius, a bend-name filter and a
 * component path. The two targets are mutually exclusive and one of them is required. The chosen
 * target is range-checked before the spec is built, and an absolute radius is stored in metres.
 * Each rejection returns a failed OperationResult paired with a null spec.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;

/// <summary>
/// Turns raw <c>edit_sheet_metal_bends</c> input into a typed
/// <see cref="SheetMetalBendEditSpec"/>.
///
/// The tool takes EITHER an absolute bend radius (<c>radiusMm</c>) or a relative
/// change (<c>scaleBy</c> / <c>reduceByPercent</c> / <c>increaseByPercent</c> /
/// <c>percentDelta</c> / <c>deltaMm</c>). Being explicit about magnitude is the whole
/// point: <c>reduceByPercent=10</c> shrinks by exactly 10%.
///
/// The request “make all the bends 10% smaller” is <c>reduceByPercent=10</c>
/// or <c>scaleBy=0.9</c>.
///
/// Relative magnitude is read by
/// <see cref="RelativeMagnitudeReader"/>. A percent is
/// authored in PERCENTAGE POINTS; only <c>scaleBy</c> is a multiplier.
/// </summary>
public static class SheetMetalBendEditInputNormalizer
{
    // Upper plausibility bound for a RELATIVE scale factor (10×, an order of magnitude)
    // — a guard against a mis-transcribed percentage.
    private const double MaxRelativeBendRadiusScale = 10d;

    /// <summary>
    /// Case-insensitive keys read as millimetres, so bare "radius" and "mm" are millimetres too,
    /// not metres.
    /// </summary>
    private static readonly HashSet<string> RadiusMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "radiusmm", "radius_mm", "radius", "mm", "newradiusmm", "newradius",
    };
    private static readonly IReadOnlySet<string> RadiusMetersKeys = InputAliases.RadiusMeters;
    private static readonly IReadOnlySet<string> NameFilterKeys = InputAliases.Plus(InputAliases.NameFilter, "bendFilter");

    public static (SheetMetalBendEditSpec? Spec, OperationResult? Failure) Parse(string inputJson)
    {
        // Empty or whitespace input is rejected before any JSON parsing is attempted.
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "edit_sheet_metal_bends received empty input. Provide an absolute radius (radiusMm) or a relative " +
                "change (scaleBy / percentDelta / reduceByPercent / increaseByPercent)."));

        if (!ToolInputDocument.TryParse(inputJson,
                toolName: "edit_sheet_metal_bends", out var doc, out var failure)) return (null, failure);
        // Disposes the parsed document on every return path inside this block.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (null, OperationResult.ValidationFailed("edit_sheet_metal_bends input must be a JSON object."));

            // Relative magnitude via the shared reader.
            var (relative, relativeError) = RelativeMagnitudeReader.Read(root, "edit_sheet_metal_bends");
            // Relative keys are checked before the absolute keys, so a malformed relative value
            // fails the call even when radiusMm is also present.
            if (relativeError is not null)
                return (null, OperationResult.ValidationFailed(relativeError));

            // Absolute radius keys.
            double? absoluteRadius = null;
            string? nameFilter = null;
            string? componentPath = null;

            // When several radius keys are present, each successful read overwrites the last, so
            // the one appearing later in the object wins, whatever its unit.
            foreach (var property in root.EnumerateObject())
            {
                var key = property.Name;

                if (RadiusMmKeys.Contains(key))
                {
                    // A value that cannot be read leaves the earlier radius in place, and the key
                    // is still consumed by the continue.
                    if (JsonScalarReader.TryReadSuppliedMagnitude(property.Value, out var mm))
                        absoluteRadius = UnitConvert.MmToMeters(mm);
                    continue;
                }
                if (RadiusMetersKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(property.Value, out var meters))
                        absoluteRadius = meters;
                    continue;
                }
                // A filter key with a non-string value does not match here and falls through to
                // the component-path check; for string values the last one wins.
                if (NameFilterKeys.Contains(key) && property.Value.ValueKind == JsonValueKind.String)
                {
                    nameFilter = property.Value.GetString();
                    continue;
                }
                // The first component-path key that yields a non-null value is kept; later ones
                // are ignored.
                if (componentPath is null && ComponentPathReader.IsKey(key))
                    componentPath = ComponentPathReader.Read(property.Value);
            }

            // The absolute side counts as present only if some radius key was read successfully,
            // not merely supplied.
            bool hasAbsolute = absoluteRadius.HasValue;
            bool hasRelative = relative.IsSpecified;

            // Exactly one target.
            if (hasAbsolute && hasRelative)
                return (null, OperationResult.ValidationFailed(
                    "edit_sheet_metal_bends received BOTH an absolute radius and a relative change. Pass exactly " +
                    "one: radiusMm (absolute) OR scaleBy/percentDelta/reduceByPercent/increaseByPercent (relative)."));
            // Missing both targets is reported as a precondition failure with a worked example,
            // not as a validation failure.
            if (!hasAbsolute && !hasRelative)
                return (null, OperationResult.PreconditionFailed(
                    "edit_sheet_metal_bends needs a target. Pass 'radiusMm' (absolute, e.g. 3) or a relative change " +
                    "such as 'reduceByPercent'=10, 'percentDelta'=-10, or 'scaleBy'=0.9.",
                    "Example (10% smaller everywhere): edit_sheet_metal_bends(reduceByPercent=10)"));

            if (hasAbsolute)
            {
                var m = absoluteRadius!.Value;
                // Zero or negative radii are rejected.
                if (m <= 0)
                    return (null, OperationResult.PreconditionFailed(
                        "edit_sheet_metal_bends radius must be > 0.",
                        "Example: edit_sheet_metal_bends(radiusMm=3)"));
                // The limit is 1 m, which is 1000 mm; radiusMm=1500 becomes 1.5 m and fails here.
                if (m > 1d)
                    return (null, OperationResult.PreconditionFailed(
                        $"Radius {UnitConvert.MetersToMm(m):0.###} mm is implausibly large for a bend (limit 1000 mm). " +
                        "radius/radiusMm are MILLIMETRES — for metres use radiusM.",
                        "Example: edit_sheet_metal_bends(radiusMm=3)"));
                // Catches millimetre values passed as metres: radius=0.003 becomes 0.000003 m,
                // three microns.
                if (FeatureSizeLimits.IsUnbuildablySmall(m))
                    return (null, OperationResult.PreconditionFailed(
                        $"Radius {m} m is implausibly small for a bend. radius/radiusMm are MILLIMETRES, so " +
                        "radius=0.003 is three microns, not 3 mm — for metres use radiusM.",
                        "Example: edit_sheet_metal_bends(radiusMm=3)"));
                return (new SheetMetalBendEditSpec
                {
                    Mode = BendRadiusEditMode.Absolute,
                    TargetRadiusMeters = m,
                    NameFilter = NormalizeNameFilter(nameFilter),
                    ComponentPath = componentPath,
                }, null);
            }

            // Sanity-bound explicit RELATIVE magnitudes so a stray value can't hide in the model.
            if (relative.ScaleFactor is { } scale and > MaxRelativeBendRadiusScale)
                return (null, OperationResult.PreconditionFailed(
                    $"A relative bend-radius change resolved to a {scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}× scale — implausibly large " +
                    $"(limit {MaxRelativeBendRadiusScale}×). Did you mean an absolute radius? Use radiusMm.",
                    "Example: edit_sheet_metal_bends(radiusMm=5)"));
            // The delta limit is ±1 m, i.e. ±1000 mm; deltaMm=-1500 becomes 1.5 m in magnitude and
            // is rejected. The scale factor has only the upper bound above and no lower bound.
            if (relative.DeltaMm is { } deltaMm
                && Math.Abs(UnitConvert.MmToMeters(deltaMm)) > 1d)
                return (null, OperationResult.PreconditionFailed(
                    $"A bend-radius delta of {deltaMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} mm is implausibly large " +
                    $"(limit ±{UnitConvert.MetersToMm(1d):0} mm). deltaMm is MILLIMETRES.",
                    "Example (1 mm bigger everywhere): edit_sheet_metal_bends(deltaMm=1)"));

            // TargetRadiusMeters is left at its default here; each bend's new radius is computed
            // later from its current radius by ResolveTargetRadius.
            return (new SheetMetalBendEditSpec
            {
                Mode = BendRadiusEditMode.Relative,
                Relative = relative,
                NameFilter = NormalizeNameFilter(nameFilter),
                ComponentPath = componentPath,
            }, null);
        }
    }

    /// <summary>"all" ≡ no filter (every bend radius).</summary>
    private static string? NormalizeNameFilter(string? filter)
    {
        // Blank filters and "all" in any casing both mean every bend; any other filter is returned
        // exactly as given, without trimming.
        if (string.IsNullOrWhiteSpace(filter)) return null;
        if (filter.Equals("all", StringComparison.OrdinalIgnoreCase)) return null;
        return filter;
    }
}
