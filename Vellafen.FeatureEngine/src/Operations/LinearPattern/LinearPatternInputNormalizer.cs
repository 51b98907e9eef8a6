/*
 * Turns the JSON input of the linear pattern command into either a LinearPatternSpec or a failure
 * result; each return fills exactly one of the two. Parse rejects blank text, lets
 * ToolInputDocument parse the JSON, then walks the root object once and matches each property name
 * against the alias sets below. Some fields keep the first readable value and others the last. It
 * then folds cols/rows into the instance counts, infers the grid flag, and runs checks in a fixed
 * order, returning the first that fails. The private helpers read loosely typed booleans and
 * normalise direction names for the finished spec.
 */
using System.Collections.Frozen;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.LinearPattern;

/// <summary>
/// Boundary parser for the <c>create_linear_pattern</c> tool. Fans the alias bag into
/// <see cref="LinearPatternSpec"/>: a 1D pattern (Direction 1) by default, or a 2D grid when
/// <c>bidir=true</c> (Direction 2 also supplied).
///
/// <para>Seed feature name. <c>seedFeatureName</c> is the standard parameter on the wire, so that
/// key leads the lists, ahead of the longer historical aliases.</para>
///
/// <para>Standard plane aliases. <c>Direction1</c>/<c>Direction2</c> may be a standard plane name,
/// normalised via <see cref="PatternDirectionSelector.NormalizeStandardPlaneName(string)"/>.</para>
/// </summary>
public static class LinearPatternInputNormalizer
{
    /// <summary>
    /// Seed aliases, merged through FeatureNameReader.Extend. Parse stops matching them once seed
    /// holds a non-blank value, so the first usable alias in document order wins.
    /// </summary>
    private static readonly FrozenSet<string> SeedFeatureKeys = FeatureNameReader.Extend(
    [
        "seedfeaturename", "seed_feature_name", "seedfeature", "seed_feature", "seed", "patternfeature", "pattern_feature",
    ]);

    /// <summary>
    /// Case-insensitive, so "Axis" or "DIR" also match. The unnumbered generic names ("direction",
    /// "axis", "dir") belong to Direction 1 only; Direction 2 needs a numbered key.
    /// </summary>
    private static readonly HashSet<string> Direction1Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "direction1", "direction_1", "dir1", "dir_1", "direction", "dir",
        "axis", "axisName", "axis_name", "axisName1", "axis1",
    };

    /// <summary>
    /// Shared instance-count aliases plus numbered Direction 1 forms. The first value that reads as
    /// an int wins; one that fails to read leaves the count null, so a later alias can still supply
    /// it.
    /// </summary>
    private static readonly IReadOnlySet<string> TotalInstances1Keys = InputAliases.Plus(InputAliases.InstanceCount,
        "totalInstances1", "total_instances_1", "count1", "instances1", "num1");

    /// <summary>
    /// Unnumbered spacing, pitch and distance keys all count as Direction 1 spacing. Only the first
    /// readable number is kept.
    /// </summary>
    private static readonly HashSet<string> SpacingMm1Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "spacingMm1", "spacing_mm_1", "spacingMm", "spacing_mm", "spacing1", "spacing",
        "pitch1", "pitch", "pitchMm", "pitch_mm", "distance1", "distance",
    };

    /// <summary>
    /// Shared flip aliases plus numbered forms. Parse does no null check on this branch, so the
    /// last readable boolean among these keys wins.
    /// </summary>
    private static readonly IReadOnlySet<string> ReverseDir1Keys = InputAliases.Plus(InputAliases.FlipDirection,
        "reverseDir1", "reverse_dir1", "flipDir1", "flip_dir1", "reverse1", "flip1");

    /// <summary>
    /// Last readable value wins. An explicit false here turns off the automatic grid inference at
    /// the bidirFinal step, even if cols/rows or a second direction were supplied.
    /// </summary>
    private static readonly HashSet<string> BidirKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "bidir", "bidirectional", "twoD", "two_d", "2d", "grid", "isGrid", "is_grid",
        "isBidirectional", "is_bidirectional",
    };

    private static readonly HashSet<string> Direction2Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "direction2", "direction_2", "dir2", "dir_2", "axis2", "axisName2", "axis_name_2",
    };

    // "cols" and "rows" describe a 2D grid; they fill TotalInstances1 / TotalInstances2 when
    // those counts were not given explicitly.
    private static readonly HashSet<string> TotalInstances2Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "totalInstances2", "total_instances_2", "count2", "instances2", "num2",
    };
    /// <summary>
    /// Both "cols" and "columns" feed the same value. Only the first readable int is kept.
    /// </summary>
    private static readonly HashSet<string> GridColumnsKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "cols", "columns",
    };
    private static readonly HashSet<string> GridRowsKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "rows",
    };

    /// <summary>
    /// No null guard, so a later alias overwrites an earlier one. A value of 0 is indistinguishable
    /// from "not given", because the local starts at 0.0.
    /// </summary>
    private static readonly HashSet<string> SpacingMm2Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "spacingMm2", "spacing_mm_2", "spacing2", "pitch2", "pitchMm2", "pitch_mm_2", "distance2",
    };

    /// <summary>
    /// Last readable boolean wins, as with the Direction 1 flip keys.
    /// </summary>
    private static readonly HashSet<string> ReverseDir2Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        "reverseDir2", "reverse_dir2", "flipDir2", "flip_dir2", "reverse2", "flip2",
    };

    /// <summary>
    /// Shared alias set for the geometry-pattern flag, taken as is from InputAliases.
    /// </summary>
    private static readonly IReadOnlySet<string> GeometryPatternKeys = InputAliases.GeometryPattern;

    /// <summary>
    /// Returns (spec, null) on success or (null, failure) otherwise, so callers test Failure first.
    /// Failures come from the parser, then from the first validation check that fails.
    /// </summary>
    public static (LinearPatternSpec? Spec, OperationResult? Failure) Parse(string? inputJson)
    {
        // Blank input is reported as a validation failure that lists the required keys, rather
        // than as one of the precondition failures used below.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                $"{CommandNames.LinearPattern} received empty input. Required: seedFeatureName, direction1, totalInstances1, spacingMm1."));
        }

        // Malformed JSON or an unusable root comes back from ToolInputDocument already shaped as a
        // failure and is returned unchanged.
        if (!ToolInputDocument.TryParse(inputJson, CommandNames.LinearPattern, out var doc, out var earlyFailure))
        {
            return (null, earlyFailure);
        }

        // The document is disposed when parsing ends. Only strings, numbers and bools are copied
        // out of it into the locals below.
        using (doc)
        {
            var root = doc.RootElement;

            // Nullable locals mark "not yet seen" for the fields guarded by null checks. The
            // non-nullable ones start at their defaults and are simply overwritten.
            string? seed = null;
            string? direction1 = null;
            int? totalInstances1 = null;
            double? spacingMm1 = null;
            bool reverseDir1 = false;
            bool? bidir = null;
            string? direction2 = null;
            // Starts at 1, so later code treats any value of 1 or less as "no Direction 2 count
            // given". That includes an explicit 1.
            int totalInstances2 = 1;
            int? gridCols = null;
            int? gridRows = null;
            double spacingMm2 = 0.0;
            bool reverseDir2 = false;
            bool geometryPattern = false;
            string? componentPath = null;

            // Properties are visited in document order. The else-if chain means a property is
            // handled by the first branch whose guard and alias set both match. A duplicate key
            // for a first-wins field fails its guard and falls through to the later branches.
            foreach (var prop in root.EnumerateObject())
            {
                // A blank or unreadable seed leaves seed null, so a later seed alias can still
                // fill it.
                if (seed is null && SeedFeatureKeys.Contains(prop.Name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var sv) && !string.IsNullOrWhiteSpace(sv))
                    {
                        seed = sv.Trim();
                    }
                }
                else if (direction1 is null && Direction1Keys.Contains(prop.Name))
                {
                    // Unlike the seed, a blank string still sets direction1 (empty after Trim).
                    // That blocks later Direction 1 aliases and then fails the required-direction
                    // check.
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var dv))
                    {
                        direction1 = dv.Trim();
                    }
                }
                else if (totalInstances1 is null && TotalInstances1Keys.Contains(prop.Name))
                {
                    if (JsonScalarReader.TryReadInt(prop.Value, out var i))
                    {
                        totalInstances1 = i;
                    }
                }
                else if (spacingMm1 is null && SpacingMm1Keys.Contains(prop.Name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var s))
                    {
                        spacingMm1 = s;
                    }
                }
                else if (ReverseDir1Keys.Contains(prop.Name))
                {
                    // Bools go through TryReadBool, so "yes", 1 and true all count. Unreadable
                    // values leave the previous setting untouched.
                    var b = TryReadBool(prop.Value);
                    if (b.HasValue)
                    {
                        reverseDir1 = b.Value;
                    }
                }
                else if (BidirKeys.Contains(prop.Name))
                {
                    // Stored as nullable so that "omitted" can be told apart from an explicit
                    // false when bidirFinal is computed.
                    var b = TryReadBool(prop.Value);
                    if (b.HasValue)
                    {
                        bidir = b.Value;
                    }
                }
                else if (direction2 is null && Direction2Keys.Contains(prop.Name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var d2))
                    {
                        direction2 = d2.Trim();
                    }
                }
                else if (TotalInstances2Keys.Contains(prop.Name))
                {
                    // Overwrites on every readable alias, so the last one in the document wins.
                    if (JsonScalarReader.TryReadInt(prop.Value, out var i))
                    {
                        totalInstances2 = i;
                    }
                }
                else if (gridCols is null && GridColumnsKeys.Contains(prop.Name))
                {
                    if (JsonScalarReader.TryReadInt(prop.Value, out var c))
                    {
                        gridCols = c;
                    }
                }
                else if (gridRows is null && GridRowsKeys.Contains(prop.Name))
                {
                    if (JsonScalarReader.TryReadInt(prop.Value, out var r))
                    {
                        gridRows = r;
                    }
                }
                else if (SpacingMm2Keys.Contains(prop.Name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var s))
                    {
                        spacingMm2 = s;
                    }
                }
                else if (ReverseDir2Keys.Contains(prop.Name))
                {
                    var b = TryReadBool(prop.Value);
                    if (b.HasValue)
                    {
                        reverseDir2 = b.Value;
                    }
                }
                else if (GeometryPatternKeys.Contains(prop.Name))
                {
                    var b = TryReadBool(prop.Value);
                    if (b.HasValue)
                    {
                        geometryPattern = b.Value;
                    }
                }
                else if (componentPath is null && ComponentPathReader.IsKey(prop.Name))
                {
                    // If Read yields null, componentPath stays null and a later path key can try
                    // again.
                    componentPath = ComponentPathReader.Read(prop.Value);
                }
            }

            // cols/rows presence resolves the 2D-grid shape. When both are supplied they fill
            // whichever counts were not given explicitly; if only one is supplied, it fills
            // totalInstances1, or totalInstances2 when totalInstances1 is already set.
            var gridShapeSupplied = false;
            // Example: cols=4, rows=3 with no counts gives totalInstances1=4 and
            // totalInstances2=3. With totalInstances1=5 also given, it stays 5 and only
            // totalInstances2 becomes 3. Setting gridShapeSupplied makes the pattern a grid unless
            // bidir was set explicitly.
            if (gridCols is { } cols && gridRows is { } rows)
            {
                gridShapeSupplied = true;
                totalInstances1 ??= cols;
                // The default 1 and an explicit 1 look alike here, so rows overrides either one.
                if (totalInstances2 <= 1)
                {
                    totalInstances2 = rows;
                }
            }
            else if ((gridCols ?? gridRows) is { } single)
            {
                if (totalInstances1 is null)
                {
                    totalInstances1 = single;
                }
                else if (totalInstances2 <= 1)
                {
                    totalInstances2 = single;
                }
            }

            // An explicit bidir always wins. Otherwise a cols+rows pair or a usable second
            // direction switches the grid on. Example: direction2="Y" with totalInstances2=3 gives
            // true, while direction2="Y" alone with no count or spacing gives false.
            var bidirFinal = bidir ?? (gridShapeSupplied || SecondDirectionWasSupplied(direction2, totalInstances2, spacingMm2));

            // Checks run seed, direction1, count, then spacing, and after that the Direction 2
            // checks. Only the first failure is reported, so a caller sees one problem per call.
            if (string.IsNullOrWhiteSpace(seed))
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{CommandNames.LinearPattern} requires 'seedFeatureName' (the feature to repeat, e.g. \"HoleWzd1\").",
                    "Use the featureName returned from create_hole_wizard, or call list_features to discover available features."));
            }

            if (string.IsNullOrWhiteSpace(direction1))
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{CommandNames.LinearPattern} requires 'direction1' (the pattern direction: a named axis, edge, or 'X', 'Y', 'Z').",
                    "Pass 'X', 'Y', or 'Z' for the standard coordinate axes, or a named axis from list_features(typeFilter='axis')."));
            }

            // The count can be absent after the cols/rows folding only when no count alias, cols
            // or rows was readable.
            if (totalInstances1 is null)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{CommandNames.LinearPattern} requires 'totalInstances1' (number of instances including the seed, ≥ 2).",
                    "Example: totalInstances1=5 produces 5 holes including the seed (seed + 4 copies)."));
            }

            // Rejects 1, 0 and negatives alike, since the count includes the seed.
            if (totalInstances1.Value < 2)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{CommandNames.LinearPattern} 'totalInstances1' must be ≥ 2 (got {totalInstances1.Value}). A pattern of 1 is a no-op.",
                    "Use 2+ to produce additional instances."));
            }

            if (totalInstances1.Value > PlausibleInputLimits.MaxPatternInstances)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{CommandNames.LinearPattern} 'totalInstances1' of {totalInstances1.Value} is implausibly large. Are you sure you want that many instances?",
                    "Reduce to ≤ 1000. If you genuinely need more, confirm the count explicitly."));
            }

            // Covers both a missing spacing and a zero or negative one.
            if (spacingMm1 is null || spacingMm1.Value <= 0)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{CommandNames.LinearPattern} requires a positive 'spacingMm1' (spacing in mm between instances in Direction 1).",
                    "Example: spacingMm1=20 for 20 mm pitch."));
            }

            // Pattern pitches are capped at PlausibleInputLimits.MaxPatternSpacingMm: a huge pitch
            // is usually unit confusion, not a design intent.
            if (spacingMm1.Value > PlausibleInputLimits.MaxPatternSpacingMm)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{CommandNames.LinearPattern} 'spacingMm1' of {spacingMm1.Value} mm is implausibly large " +
                    $"(limit {PlausibleInputLimits.MaxPatternSpacingMm:0} mm). Did you mean mm?",
                    $"spacingMm1 is MILLIMETRES. Check the value against the size of the part you are patterning across."));
            }

            // Reject a pitch too small to build: neighbouring instances would overlap.
            if (FeatureSizeLimits.IsUnbuildablySmall(UnitConvert.MmToMeters(spacingMm1.Value)))
            {
                // The pitch is converted to metres before the size check, so the mm value is
                // compared against a metre-based limit. Example: a metre value of 0.02 sent as mm
                // becomes 0.00002 m here.
                return (null, OperationResult.PreconditionFailed(
                    $"{CommandNames.LinearPattern} 'spacingMm1' of {spacingMm1.Value} mm is implausibly " +
                    $"small — instances that close together overlap into one another. spacingMm1 is " +
                    $"MILLIMETRES, so a sub-micron pitch is almost always a metre value sent to a " +
                    $"millimetre key.",
                    "Example: spacingMm1=20 for a 20 mm pitch."));
            }

            // Direction 2 inputs are validated only for a grid. For a 1D pattern they are not
            // checked, and the spec still receives them as read (see the construction below).
            if (bidirFinal)
            {
                if (string.IsNullOrWhiteSpace(direction2))
                {
                    return (null, OperationResult.PreconditionFailed(
                        $"{CommandNames.LinearPattern} with bidir=true requires 'direction2' (the second pattern direction).",
                        "Pass 'X', 'Y', or 'Z', or a named axis from list_features(typeFilter='axis')."));
                }

                // Unlike Direction 1, a count of exactly 1 passes here. Values below 1 can arrive
                // from an explicit count or from rows/cols of 0.
                if (totalInstances2 < 1)
                {
                    return (null, OperationResult.PreconditionFailed(
                        $"{CommandNames.LinearPattern} 'totalInstances2' must be ≥ 1 (got {totalInstances2}).",
                        "Use 1 to keep a 1D pattern in Direction 2 (i.e. do not use bidir)."));
                }

                if (totalInstances2 > PlausibleInputLimits.MaxPatternInstances)
                {
                    return (null, OperationResult.PreconditionFailed(
                        $"{CommandNames.LinearPattern} 'totalInstances2' of {totalInstances2} is implausibly large. Are you sure?",
                        "Reduce to ≤ 1000."));
                }

                // Zero also means "never supplied", because spacingMm2 starts at 0.0, so an
                // omitted spacing fails here in grid mode.
                if (spacingMm2 <= 0)
                {
                    return (null, OperationResult.PreconditionFailed(
                        $"{CommandNames.LinearPattern} with bidir=true requires a positive 'spacingMm2' (spacing in mm for Direction 2).",
                        "Example: spacingMm2=15 for 15 mm pitch in Direction 2."));
                }

                if (spacingMm2 > PlausibleInputLimits.MaxPatternSpacingMm)
                {
                    return (null, OperationResult.PreconditionFailed(
                        $"{CommandNames.LinearPattern} 'spacingMm2' of {spacingMm2} mm is implausibly large " +
                        $"(limit {PlausibleInputLimits.MaxPatternSpacingMm:0} mm). Did you mean mm?",
                        $"spacingMm2 is MILLIMETRES. Check the value against the size of the part you are patterning across."));
                }

                // Same metre-based size check as Direction 1, applied to the Direction 2 pitch.
                if (FeatureSizeLimits.IsUnbuildablySmall(UnitConvert.MmToMeters(spacingMm2)))
                {
                    return (null, OperationResult.PreconditionFailed(
                        $"{CommandNames.LinearPattern} 'spacingMm2' of {spacingMm2} mm is implausibly " +
                        $"small — instances that close together overlap into one another. spacingMm2 is " +
                        $"MILLIMETRES, not metres.",
                        "Example: spacingMm2=15 for a 15 mm pitch in Direction 2."));
                }
            }

            // Every check above has passed. Directions are trimmed and plane-normalised, and a
            // missing direction2 is normalised from an empty string. TotalInstances2 is forced to
            // 1 when not a grid, while SpacingMm2 and ReverseDir2 pass through unchanged.
            return (new LinearPatternSpec
            {
                SeedFeatureName = seed,
                Direction1 = NormalizeDirection(direction1),
                TotalInstances1 = totalInstances1.Value,
                SpacingMm1 = spacingMm1.Value,
                ReverseDir1 = reverseDir1,
                Bidir = bidirFinal,
                Direction2 = NormalizeDirection(direction2 ?? ""),
                TotalInstances2 = bidirFinal ? totalInstances2 : 1,
                SpacingMm2 = spacingMm2,
                ReverseDir2 = reverseDir2,
                GeometryPattern = geometryPattern,
                ComponentPath = componentPath,
            }, null);
        }
    }

    /// <summary>
    /// True when the agent supplied a second direction together with a Direction-2 count above one
    /// or a positive Direction-2 spacing. Used to flip <c>Bidir</c> on automatically when
    /// <c>bidir</c> is omitted.
    /// </summary>
    private static bool SecondDirectionWasSupplied(string? direction2, int totalInstances2, double spacingMm2) =>
        !string.IsNullOrWhiteSpace(direction2) && (totalInstances2 > 1 || spacingMm2 > 0.0);

    /// <summary>
    /// Trims the direction and normalises standard plane names via
    /// <see cref="PatternDirectionSelector.NormalizeStandardPlaneName"/>.
    /// </summary>
    private static string NormalizeDirection(string direction) =>
        PatternDirectionSelector.NormalizeStandardPlaneName(direction.Trim());

    /// <summary>
    /// Returns null for anything it cannot interpret, which lets callers keep the earlier value.
    /// Any non-zero int is true (2 gives true), while a non-integer number such as 1.5 fails
    /// TryGetInt32 and gives null.
    /// </summary>
    private static bool? TryReadBool(System.Text.Json.JsonElement el) => el.ValueKind switch
    {
        System.Text.Json.JsonValueKind.True => true,
        System.Text.Json.JsonValueKind.False => false,
        System.Text.Json.JsonValueKind.Number when el.TryGetInt32(out var n) => n != 0,
        System.Text.Json.JsonValueKind.String => ParseBoolString(el.GetString()),
        _ => null,
    };

    /// <summary>
    /// Accepts "true"/"yes"/"false"/"no" in any case, plus exactly "1" or "0". Any other string,
    /// such as "on", gives null.
    /// </summary>
    private static bool? ParseBoolString(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Trimming first lets padded input such as " yes " match.
        var trimmed = raw.Trim();
        if (trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("1", StringComparison.Ordinal))
        {
            return true;
        }

        if (trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("no", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("0", StringComparison.Ordinal))
        {
            return false;
        }

        return null;
    }
}
