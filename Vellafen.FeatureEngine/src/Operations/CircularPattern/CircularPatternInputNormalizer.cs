/*
 * Turns the loosely shaped JSON sent for create_circular_pattern into a CircularPatternSpec, or
 * into an OperationResult explaining what is wrong. Parse walks the root object once, matching
 * each property name against alias sets to fill local variables. It then derives a spacing angle
 * from a total arc when one was given. Only after that does it validate the collected values in a
 * fixed order, returning at the first failure. TryReadBool backs the three boolean fields and
 * accepts JSON booleans, integers and a few words.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.CircularPattern;

public static class CircularPatternInputNormalizer
{
    // Several alias sets are shared with Dispatch.InputAliases.
    private static readonly System.Collections.Frozen.FrozenSet<string> SeedFeatureKeys =
        FeatureNameReader.Extend("seedfeaturename", "seed_feature_name", "seedfeature", "seed_feature", "seed");

    /// <summary>
    /// Compared case-insensitively, so camelCase spellings such as axisName or rotationAxis match
    /// the lowercase entries listed here.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> AxisNameKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "axisname", "axis_name", "axis",
        "axisfeature", "axis_feature", "axisfeaturename", "axis_feature_name",
        "rotationaxis", "rotation_axis",
    };
    private static readonly System.Collections.Generic.IReadOnlySet<string> GeometryPatternKeys =
        Dispatch.InputAliases.GeometryPattern;
    private static readonly System.Collections.Generic.IReadOnlySet<string> ReverseDirKeys =
        Dispatch.InputAliases.FlipDirection;
    private static readonly System.Collections.Generic.IReadOnlySet<string> FacePidKeys =
        Dispatch.InputAliases.FacePid;
    private static readonly System.Collections.Generic.IReadOnlySet<string> TotalInstancesKeys =
        Dispatch.InputAliases.InstanceCount;
    private static readonly System.Collections.Generic.HashSet<string> EqualSpacingKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "equalspacing", "equal_spacing", "evenspacing", "even_spacing", "isequalspacing",
        "evenly_spaced", "evenlyspaced",
    };
    /// <summary>
    /// The bare keys spacing, angleDeg and angle_deg are read as the gap between neighbouring
    /// instances, never as the total arc.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> SpacingAngleDegKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "spacingangledeg", "spacing_angle_deg", "spacingdegrees", "spacing_degrees",
        "spacingangle", "spacing_angle", "angledeg", "angle_deg",
        "stepangle", "step_angle", "spacing",
    };
    // Total arc in degrees covered by all instances (from seed to last).
    // When specified together with totalInstances and no spacingAngleDeg,
    // the normalizer derives the spacing from it (see Parse).
    private static readonly System.Collections.Generic.HashSet<string> TotalAngleDegKeys = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "totalangledeg", "total_angle_deg", "totalangle", "total_angle",
        "spreadangle", "spread_angle", "spanangle", "span_angle",
        "angularspan", "angular_span", "arcdeg", "arc_deg", "arc",
    };

    /// <summary>
    /// Exactly one element of the returned pair is non-null: a spec on success, or an error result.
    /// </summary>
    public static (CircularPatternSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        const string operationName = "create_circular_pattern";
        // Empty or whitespace input is a ValidationFailed result, while every check after parsing
        // returns PreconditionFailed.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                $"{operationName} received empty input. Required: seedFeatureName, totalInstances, equalSpacing."));
        }

        if (!ToolInputDocument.TryParse(inputJson, operationName, out var document, out var parseError))
        {
            return (null, parseError);
        }
        // The parsed document is disposed when Parse returns, and all reads of root happen before
        // that point.
        using var ownedDocument = document;

        var root = document!.RootElement;

        string? seedFeature = null;
        string? axisName = null;
        string? facePid = null;
        // Nullable locals record whether a key was seen at all. spacingAngleDeg instead uses 0.0
        // for not supplied, so a supplied 0 ends up the same as an absent one.
        int? count = null;
        bool? equalSpacing = null;
        double spacingAngleDeg = 0.0;
        double? totalAngleDeg = null;
        string? componentPath = null;
        bool geometryPattern = false;
        bool reverseDir = false;

        foreach (var prop in root.EnumerateObject())
        {
            var name = prop.Name;
            // The is-null guards make the first usable alias win for these fields. Geometry
            // pattern, reverse direction and spacing angle have no guard, so a later readable
            // alias overwrites an earlier one. A value that fails to read leaves a guarded field
            // null, so a later alias can still supply it.
            if (seedFeature is null && SeedFeatureKeys.Contains(name))
            {
                if (JsonScalarReader.TryReadIdentifier(prop.Value, out var rawSeed)
                    && !string.IsNullOrWhiteSpace(rawSeed))
                {
                    seedFeature = rawSeed.Trim();
                }
            }
            else if (axisName is null && AxisNameKeys.Contains(name))
            {
                if (JsonScalarReader.TryReadIdentifier(prop.Value, out var rawAxis))
                {
                    axisName = rawAxis.Trim();
                }
            }
            else if (facePid is null && FacePidKeys.Contains(name))
            {
                if (JsonScalarReader.TryReadIdentifier(prop.Value, out var rawPid)
                    && !string.IsNullOrWhiteSpace(rawPid))
                {
                    facePid = rawPid.Trim();
                }
            }
            else if (count is null && TotalInstancesKeys.Contains(name))
            {
                // Only values TryReadInt accepts set the count. Otherwise it stays null and is
                // reported as missing after the loop, unless another alias supplies it.
                if (JsonScalarReader.TryReadInt(prop.Value, out var v))
                {
                    count = v;
                }
            }
            else if (equalSpacing is null && EqualSpacingKeys.Contains(name))
            {
                // A null from TryReadBool, such as for the string maybe, leaves equalSpacing unset
                // so the later default applies.
                var b = TryReadBool(prop.Value);
                if (b is not null)
                {
                    equalSpacing = b.Value;
                }
            }
            else if (GeometryPatternKeys.Contains(name))
            {
                var b = TryReadBool(prop.Value);
                if (b is not null)
                {
                    geometryPattern = b.Value;
                }
            }
            else if (ReverseDirKeys.Contains(name))
            {
                var b = TryReadBool(prop.Value);
                if (b is not null)
                {
                    reverseDir = b.Value;
                }
            }
            else if (SpacingAngleDegKeys.Contains(name))
            {
                if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out var v))
                {
                    spacingAngleDeg = v;
                }
            }
            else if (totalAngleDeg is null && TotalAngleDegKeys.Contains(name))
            {
                if (JsonScalarReader.TryReadSuppliedMagnitude(prop.Value, out var v))
                {
                    totalAngleDeg = v;
                }
            }
            else if (componentPath is null && Operations.Shared.ComponentPathReader.IsKey(name))
            {
                // ComponentPathReader decides both which keys count and how the value is read, and
                // its result is passed to the spec unchanged.
                componentPath = Operations.Shared.ComponentPathReader.Read(prop.Value);
            }
        }

        // Derive spacing from totalAngleDeg + count when spacingAngleDeg
        // wasn't explicitly supplied:
        //   - totalAngleDeg = 360 (full circle): equal spacing is used, unless
        //     equalSpacing=false was passed explicitly, in which case
        //     spacing = 360 / count.
        //   - totalAngleDeg < 360: spacing = totalAngleDeg / (count - 1), because
        //     the seed is at start AND the last is at totalAngleDeg (open arc) —
        //     X instances produce X-1 intervals.
        if (totalAngleDeg is not null
            && spacingAngleDeg == 0.0
            && count is not null
            && count.Value >= 2)
        {
            // Example: totalAngleDeg=180 with totalInstances=4 reaches the open-arc branch and
            // gives 180 / 3 = 60 degrees. This block runs only when count is at least 2, so the
            // count - 1 divisor is never zero.
            var total = totalAngleDeg.Value;
            if (total <= 0)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{operationName} 'totalAngleDeg' must be > 0.",
                    "Provide a positive total arc in degrees (e.g. 180 for a half-circle)."));
            }
            // Anything within half a degree of 360, such as 359.6, counts as a full circle. With
            // totalInstances=6 and equalSpacing=false the spacing becomes 360 / 6 = 60.
            if (System.Math.Abs(total - 360.0) < 0.5)
            {
                if (equalSpacing == false)
                {
                    spacingAngleDeg = total / count.Value;
                }
                else
                {
                    // Here spacingAngleDeg stays 0, so the block below leaves equalSpacing true
                    // and the spec carries no explicit angle.
                    equalSpacing = true;
                }
            }
            else
            {
                spacingAngleDeg = total / (count.Value - 1);
            }
        }

        // Once a spacing angle is known, equalSpacing is set to "false"
        // (explicit spacing) so that angle is used.
        if (spacingAngleDeg > 0.0)
        {
            // This overrides an explicit equalSpacing=true: passing equalSpacing=true with
            // spacingAngleDeg=30 yields a spec with EqualSpacing false and a 30 degree step.
            equalSpacing = false;
        }

        // Validation starts only after the whole object has been read, so the order of keys in the
        // input does not change the order of the checks below.
        if (string.IsNullOrWhiteSpace(seedFeature))
        {
            return (null, OperationResult.PreconditionFailed(
                $"{operationName} requires 'seedFeatureName' (the feature to pattern, e.g. \"M6 Tapped Hole1\").",
                "Use the featureName returned from create_hole_wizard, or list_features to discover available features."));
        }

        if (count is null)
        {
            return (null, OperationResult.PreconditionFailed(
                $"{operationName} requires 'totalInstances' (number of instances including the seed, >= 2).",
                "Example: totalInstances=6 produces 6 holes including the seed."));
        }
        if (count.Value < 2)
        {
            return (null, OperationResult.PreconditionFailed(
                $"{operationName} 'totalInstances' must be >= 2 (got {count.Value}).",
                "A pattern of 1 is a no-op. Use 2+ to produce additional instances."));
        }
        // The limit comes from PlausibleInputLimits, and the hint text quotes 1000 separately.
        if (count.Value > PlausibleInputLimits.MaxPatternInstances)
        {
            return (null, OperationResult.PreconditionFailed(
                $"{operationName} 'totalInstances' of {count.Value} is implausibly large.",
                "Limit to <= 1000. Larger patterns are almost always a mistake."));
        }

        // Without an equalSpacing key and without any angle, the pattern defaults to equal
        // spacing.
        var equalSpacingResolved = equalSpacing ?? true;
        // Reached only when equalSpacing=false was passed explicitly and no spacing angle was
        // given or derived.
        if (!equalSpacingResolved && spacingAngleDeg <= 0)
        {
            return (null, OperationResult.PreconditionFailed(
                $"{operationName} with equalSpacing=false requires a positive 'spacingAngleDeg' (degrees).",
                "Example: spacingAngleDeg=60 for 6 instances over 360°. Or set equalSpacing=true to auto-distribute."));
        }
        // Derived spacing is checked too: totalAngleDeg=720 with totalInstances=2 gives 720 / 1 =
        // 720 degrees and is rejected here.
        if (spacingAngleDeg > 360.0)
        {
            return (null, OperationResult.PreconditionFailed(
                $"{operationName} 'spacingAngleDeg' of {spacingAngleDeg}° is implausibly large.",
                "Use a value <= 360° (typically 360 / totalInstances)."));
        }

        // Both may be supplied, and both are then kept in the spec.
        var hasAxisName = !string.IsNullOrWhiteSpace(axisName);
        var hasFacePid = !string.IsNullOrWhiteSpace(facePid);
        // A rotation axis is required: either axisName or facePid must be given.
        if (!hasAxisName && !hasFacePid)
        {
            return (null, OperationResult.PreconditionFailed(
                $"{operationName} requires either 'axisName' ('X', 'Y', or 'Z') or 'facePid' (same face PID from create_hole_wizard / get_selection).",
                "For bolt circles pass facePid from the seed face, or axisName='Y' for top/bottom faces. Do NOT call list_features(typeFilter='axis')."));
        }

        // An absent axis name becomes an empty string, while FacePid and ComponentPath stay null
        // when not given.
        return (new CircularPatternSpec
        {
            SeedFeatureName = seedFeature,
            AxisName = axisName ?? "",
            FacePid = facePid,
            Count = count.Value,
            EqualSpacing = equalSpacingResolved,
            SpacingAngleDeg = spacingAngleDeg,
            GeometryPattern = geometryPattern,
            ReverseDir = reverseDir,
            ComponentPath = componentPath,
        }, null);
    }

    /// <summary>
    /// Returns null for anything it cannot map, which callers treat as not supplied. Integer
    /// numbers count as true when non-zero, so 2 is true, but 1.5 fails TryGetInt32 and gives null.
    /// Strings are trimmed and compared in lowercase, so ' YES ' is true.
    /// </summary>
    private static bool? TryReadBool(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number when el.TryGetInt32(out var n) => n != 0,
        JsonValueKind.String when !string.IsNullOrWhiteSpace(el.GetString()) => el.GetString()!.Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "1" => true,
            "false" or "no" or "0" => false,
            _ => (bool?)null,
        },
        _ => (bool?)null,
    };
}
