/*
 * Turns the raw edit_pattern JSON into a PatternEditSpec, or into a validation failure, without
 * throwing. Parse rejects blank input and lets ToolInputDocument handle malformed JSON. It then
 * walks the root object once and matches each property name against alias sets, so one value can
 * arrive under several spellings. Millimetres and degrees become metres and radians before
 * Validate runs. Validate applies range checks in a fixed order and returns only the first failure
 * it finds.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.PatternEdit;

/// <summary>
/// Parses and validates the edit_pattern input.
/// </summary>
public static class PatternEditInputNormalizer
{
    /// <summary>
    /// This ceiling applies to both linear spacings after conversion to metres. For example,
    /// spacingMm 1500 becomes 1.5 m, which is rejected with a "1000 mm ceiling" message.
    /// </summary>
    private const double MaxSpacingMeters = 1.0;

    /// <summary>
    /// These keys extend the shared feature-name aliases so that pattern-specific spellings also
    /// identify the target feature.
    /// </summary>
    private static readonly FrozenSet<string> FeatureNameKeys =
        FeatureNameReader.Extend("patternName", "pattern_name", "pattern");

    private static readonly IReadOnlySet<string> InstancesKeys =
        InputAliases.InstanceCount;

    /// <summary>
    /// Each alias set feeds exactly one spec field. Because of the null guards in the loop, only
    /// the first matching property in document order that reads successfully fills that field.
    /// </summary>
    private static readonly IReadOnlySet<string> SpacingMmKeys = InputAliases.Of(
        "spacingMm", "spacing_mm", "spacing", "pitchMm", "pitch_mm", "pitch",
        "d1SpacingMm", "d1_spacing_mm", "distanceMm", "distance_mm");

    private static readonly IReadOnlySet<string> SpacingAngleDegKeys = InputAliases.Of(
        "spacingAngleDeg", "spacing_angle_deg", "angleDeg", "angle_deg", "angle",
        "stepAngle", "step_angle", "spacingAngle", "spacing_angle");

    private static readonly IReadOnlySet<string> EqualSpacingKeys = InputAliases.Of(
        "equalSpacing", "equal_spacing", "evenSpacing", "even_spacing",
        "evenlySpaced", "evenly_spaced");

    private static readonly IReadOnlySet<string> Instances2Keys = InputAliases.Of(
        "instances2", "instances_2", "d2TotalInstances", "d2_total_instances",
        "totalInstances2", "total_instances_2", "count2", "count_2");

    private static readonly IReadOnlySet<string> Spacing2MmKeys = InputAliases.Of(
        "spacing2Mm", "spacing2_mm", "spacing2", "d2SpacingMm", "d2_spacing_mm",
        "pitch2Mm", "pitch2_mm");

    private static readonly IReadOnlySet<string> Reverse2Keys = InputAliases.Of(
        "reverseDirection2", "reverse_direction_2", "reverse2",
        "flipDirection2", "flip_direction_2");

    private static readonly IReadOnlySet<string> SkipInstancesKeys = InputAliases.Of(
        "skipInstances", "skip_instances",
        "skippedInstances", "skipped_instances",
        "instancesToSkip", "instances_to_skip");

    /// <summary>
    /// Parses and validates input. Failures come back as result payloads rather than
    /// exceptions, matching the rest of the engine.
    /// </summary>
    public static (PatternEditSpec? Spec, OperationResult? Failure) Parse(string? inputJson)
    {
        // Null or whitespace input is rejected before any JSON parsing, with a message that lists
        // the minimum fields a call needs.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "edit_pattern received empty input. Required: featureName, plus at least one of " +
                "instances / spacingMm / spacingAngleDeg / skipInstances."));
        }

        // A parse failure is passed back unchanged, so the caller sees the error that
        // ToolInputDocument produced.
        if (!ToolInputDocument.TryParse(inputJson, "edit_pattern", out var document, out var failure))
        {
            return (null, failure);
        }

        // The using block disposes the parsed document on every return path inside this block,
        // including both validation returns.
        using (document)
        {
            var root = document.RootElement;
            string? featureName = null;
            string? componentPath = null;
            int? instances = null;
            double? spacingMm = null;
            double? spacingAngleDeg = null;
            bool? equalSpacing = null;
            bool? reverseDirection = null;
            int? instances2 = null;
            double? spacing2Mm = null;
            bool? reverseDirection2 = null;
            List<int>? skipInstances = null;

            foreach (var prop in root.EnumerateObject())
            {
                // Skip indices are tested before the content check, so an array, string or number
                // under a skip alias always goes to IntegerList.Read. A skip alias holding any
                // other kind falls through to the else branch, where no other alias set claims it.
                if (skipInstances is null && SkipInstancesKeys.Contains(prop.Name) &&
                    prop.Value.ValueKind is JsonValueKind.Array or JsonValueKind.String or JsonValueKind.Number)
                {
                    skipInstances = IntegerList.Read(prop.Value);
                }
                else if (OptionalJsonValue.CarriesContent(prop.Value))
                {
                    // A property lands in the first unset field whose alias set contains its name.
                    // If a reader returns null, the field stays null and a later alias can still
                    // fill it. The feature name is trimmed, which lets the blank check below catch
                    // a whitespace-only value.
                    if (featureName is null && FeatureNameKeys.Contains(prop.Name))
                        featureName = JsonScalarReader.ReadIdentifier(prop.Value)?.Trim();
                    else if (componentPath is null && ComponentPathReader.IsKey(prop.Name))
                        componentPath = ComponentPathReader.Read(prop.Value);
                    else if (instances is null && InstancesKeys.Contains(prop.Name))
                        instances = JsonScalarReader.TryReadInt(prop.Value);
                    else if (spacingMm is null && SpacingMmKeys.Contains(prop.Name))
                        spacingMm = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    else if (spacingAngleDeg is null && SpacingAngleDegKeys.Contains(prop.Name))
                        spacingAngleDeg = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    else if (equalSpacing is null && EqualSpacingKeys.Contains(prop.Name))
                        equalSpacing = JsonScalarReader.TryReadBool(prop.Value);
                    else if (reverseDirection is null && InputAliases.FlipDirection.Contains(prop.Name))
                        reverseDirection = JsonScalarReader.TryReadBool(prop.Value);
                    else if (instances2 is null && Instances2Keys.Contains(prop.Name))
                        instances2 = JsonScalarReader.TryReadInt(prop.Value);
                    else if (spacing2Mm is null && Spacing2MmKeys.Contains(prop.Name))
                        spacing2Mm = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    else if (reverseDirection2 is null && Reverse2Keys.Contains(prop.Name))
                        reverseDirection2 = JsonScalarReader.TryReadBool(prop.Value);
                }
            }

            // featureName is still null here when no alias was present or the value could not be
            // read as an identifier.
            if (string.IsNullOrWhiteSpace(featureName))
            {
                return (null, OperationResult.ValidationFailed(
                    "edit_pattern requires 'featureName' — the pattern feature to change, e.g. " +
                    "\"CirPattern1\" or \"LPattern1\". Call list_features(typeFilter=\"pattern\") to find it."));
            }

            // Conversion happens before validation, so every check works in metres and radians.
            // For example, spacingMm 25 becomes 0.025 m and spacingAngleDeg 30 becomes about
            // 0.5236 rad, while counts, flags and skip indices pass through unchanged.
            var spec = new PatternEditSpec
            {
                FeatureName = featureName,
                ComponentPath = componentPath,
                Instances = instances,
                SpacingMeters = spacingMm.HasValue ? UnitConvert.MmToMeters(spacingMm.Value) : null,
                SpacingRadians = spacingAngleDeg.HasValue ? UnitConvert.DegreesToRadians(spacingAngleDeg.Value) : null,
                EqualSpacing = equalSpacing,
                ReverseDirection = reverseDirection,
                Instances2 = instances2,
                Spacing2Meters = spacing2Mm.HasValue ? UnitConvert.MmToMeters(spacing2Mm.Value) : null,
                ReverseDirection2 = reverseDirection2,
                SkipInstances = skipInstances
            };

            // Exactly one element of the returned tuple is non-null.
            var validationFailure = Validate(spec);
            return validationFailure is not null
                ? (null, validationFailure)
                : (spec, null);
        }
    }

    private static OperationResult? Validate(PatternEditSpec spec)
    {
        // Zero and negative counts are rejected, while 1 is accepted and leaves only the seed.
        if (spec.Instances is { } instances && instances < 1)
        {
            return OperationResult.ValidationFailed(
                $"edit_pattern received instances={instances}. A pattern holds at least the " +
                "seed, so the count is 1 or more; to remove instances from the middle use skipInstances.");
        }

        if (spec.Instances2 is { } instances2 && instances2 < 1)
        {
            return OperationResult.ValidationFailed(
                $"edit_pattern received instances2={instances2}. Direction 2 holds at least " +
                "one row; send 1 to collapse the pattern to a single row.");
        }

        // Both linear spacings share the same checks. A null spacing is skipped, and the first
        // spacing that fails is reported.
        foreach (var length in new[] { spec.SpacingMeters, spec.Spacing2Meters })
        {
            if (length is not { } meters)
            {
                continue;
            }

            // NaN, infinity, zero and negative values fail here. The message converts the value
            // back to millimetres, so 0.0001 m appears as 0.1 mm.
            if (!double.IsFinite(meters) || meters <= 0)
            {
                return OperationResult.ValidationFailed(
                    $"edit_pattern needs a positive spacing; got {UnitConvert.MetersToMm(meters):0.###} mm.");
            }

            // The comparison is strictly greater than, so exactly 1000 mm passes.
            if (meters > MaxSpacingMeters)
            {
                return OperationResult.ValidationFailed(
                    $"edit_pattern spacing {UnitConvert.MetersToMm(meters):0.###} mm is above " +
                    $"the {UnitConvert.MetersToMm(MaxSpacingMeters):0} mm ceiling.");
            }
        }

        // Exactly 360 degrees (2π rad) passes, while 400 degrees, about 6.98 rad, exceeds 6.283
        // and is rejected.
        if (spec.SpacingRadians is { } step)
        {
            // A circular pattern's step is the angle between instances, so the largest
            // meaningful step is a full revolution.
            if (!double.IsFinite(step) || step <= 0 || step > 2 * Math.PI)
            {
                return OperationResult.ValidationFailed(
                    $"edit_pattern needs a step angle greater than 0 and at most 360 degrees; got " +
                    $"{UnitConvert.RadiansToDegrees(step):0.###}.");
            }
        }

        // An empty list skips this check. When several indices are below 1, the message names the
        // first one in list order, so a 0-based list such as [0, 2] reports 0.
        if (spec.SkipInstances is { Count: > 0 } indices && indices.Any(i => i < 1))
        {
            return OperationResult.ValidationFailed(
                $"edit_pattern skipInstances are 1-based; got {indices.First(i => i < 1)}. " +
                "Instance 1 is the seed.");
        }

        // At least one directive must carry a value.
        if (spec.Instances is null && spec.SpacingMeters is null && spec.SpacingRadians is null &&
            spec.EqualSpacing is null && spec.ReverseDirection is null &&
            spec.Instances2 is null && spec.Spacing2Meters is null && spec.ReverseDirection2 is null &&
            spec.SkipInstances is null)
        {
            // ComponentPath does not count as a directive, so a name plus a component scope with
            // nothing else still fails here.
            return OperationResult.ValidationFailed(
                $"edit_pattern was given '{spec.FeatureName}' and nothing to change. Send " +
                "instances, spacingMm (linear), spacingAngleDeg (circular), equalSpacing, reverseDirection, " +
                "instances2 / spacing2Mm (linear direction 2), or skipInstances.");
        }

        // A null return means the spec passed every check and Parse will return it.
        return null;
    }
}
