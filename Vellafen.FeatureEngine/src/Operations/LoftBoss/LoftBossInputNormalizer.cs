/*
 * Turns a create_loft JSON request into either a validated LoftBossSpec or an OperationResult
 * refusal. Parse walks the root object's properties once, in document order, and matches each name
 * case-insensitively against alias sets. For profiles, guides, centerline, wall thickness and
 * component path, the first alias that yields a value wins. For tangency, tangent length, guide
 * influence and the booleans, a later alias overwrites an earlier one. Unrecognised tangency or
 * influence words are collected during the walk and refused afterwards. Only then come the
 * profile-count checks, the thin-feature thickness check and construction of the spec.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.LoftBoss;

/// <summary>
/// Parses a create_loft request into a validated LoftBossSpec,
/// accepting both canonical and snake_case aliases for every field and
/// turning a missing required field into a usage example.
/// </summary>
public static class LoftBossInputNormalizer
{
    // Geometric domain of the end-tangency magnitude: 0.1–10 (a dimensionless
    // multiplier of the section size), so a strength outside it cannot be meant
    // as a magnitude and reads as the fallback default.
    private const double MinTangentLength = 0.1;
    /// <summary>
    /// ReadTangentLength treats both bounds as inclusive: 0.1 and 10 are accepted, while 0.09 or
    /// 10.5 keep the prior value.
    /// </summary>
    private const double MaxTangentLength = 10d;

    /// <summary>
    /// Guarded by profileNames.Count == 0, so a later alias only fills the list if no earlier alias
    /// produced names. For example, "profiles": [] followed by "sketches": ["A","B"] still yields A
    /// and B.
    /// </summary>
    private static readonly HashSet<string> ProfileKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "profileSketchNames", "profile_sketch_names", "profilesketchnames",
            "profileSketches", "profile_sketches", "profiles",
            "profileNames", "profile_names", "sketches", "sketchNames", "sketch_names",
            "profile", "sketch",
        };

    /// <summary>
    /// Same first-wins rule as the profile keys, applied to guideNames.
    /// </summary>
    private static readonly HashSet<string> GuideCurveKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "guideCurveNames", "guide_curve_names", "guidecurvenames",
            "guideCurves", "guide_curves", "guidecurves",
            "guides", "guide", "guideCurve", "guide_curve",
        };

    /// <summary>
    /// A blank centerline value leaves centerlineName null, so a later alias can still supply one.
    /// </summary>
    private static readonly HashSet<string> CenterlineKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "centerlineName", "centerline_name", "centerlinename",
            "centerline", "centerLine", "center_line",
            "centreline", "centre_line", "centrelineName",
        };

    /// <summary>
    /// Start and end tangency report unknown words into one shared tangencyChoice, so a single
    /// refusal covers both ends.
    /// </summary>
    private static readonly HashSet<string> StartTangencyKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "startTangency", "start_tangency", "starttangency",
            "startConstraint", "start_constraint",
        };

    private static readonly HashSet<string> EndTangencyKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "endTangency", "end_tangency", "endtangency",
            "endConstraint", "end_constraint",
        };

    /// <summary>
    /// Each read falls back to the value held so far, so an out-of-range later alias keeps an
    /// earlier accepted strength.
    /// </summary>
    private static readonly HashSet<string> StartTangentLengthKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "startTangentLength", "start_tangent_length", "startTangentMagnitude",
        };

    private static readonly HashSet<string> EndTangentLengthKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "endTangentLength", "end_tangent_length", "endTangentMagnitude",
        };

    private static readonly HashSet<string> GuideCurveInfluenceKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "guideCurveInfluence", "guide_curve_influence", "guideInfluence",
        };

    /// <summary>
    /// A value that is not a boolean resets closed to false rather than keeping an earlier alias's
    /// value.
    /// </summary>
    private static readonly HashSet<string> ClosedKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "closed", "close", "closeLoft", "close_loft",
            "closedLoft", "closed_loft", "loop",
        };

    /// <summary>
    /// Shared alias sets come from InputAliases, so other operations accept the same merge and
    /// thin-wall spellings.
    /// </summary>
    private static readonly IReadOnlySet<string> MergeKeys =
        InputAliases.MergeResult;

    private static readonly IReadOnlySet<string> ThinFeatureKeys =
        InputAliases.ThinFeature;

    private static readonly IReadOnlySet<string> WallThicknessMmKeys =
        InputAliases.WallThicknessMm;

    private static readonly IReadOnlySet<string> WallThicknessMetersKeys =
        InputAliases.WallThicknessMeters;

    /// <summary>
    /// toolName only prefixes messages, so a caller reaching this parser under another tool name
    /// gets refusals worded with its own name.
    /// </summary>
    public static (LoftBossSpec? Spec, OperationResult? Error) Parse(
        string? inputJson, string toolName = "create_loft")
    {
        // Empty or whitespace input is refused before any JSON parsing, and the message carries a
        // usage example.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                toolName + " received empty input. Provide 'profileSketchNames' — an ordered list of at least two profile sketches to blend (e.g. [\"Sketch1\",\"Sketch2\"]). Optional: guideCurveNames, centerlineName, closed, thinFeature, wallThicknessMm."));
        }

        if (!ToolInputDocument.TryParse(inputJson, toolName, out var doc, out var error))
        {
            return (null, error);
        }

        // Disposing the document invalidates its JsonElements. The spec keeps only strings,
        // numbers and enums read out during the walk, so nothing refers to the document
        // afterwards.
        using (doc)
        {
            var root = doc.RootElement;
            var profileNames = new List<string>();
            var guideNames = new List<string>();
            string? centerlineName = null;
            var closed = false;
            var startTangency = LoftEndTangency.None;
            var endTangency = LoftEndTangency.None;
            // Both tangent lengths start at 1, matching the LoftBossSpec default used when the
            // request omits them.
            var startTangentLength = 1d;
            var endTangentLength = 1d;
            var guideCurveInfluence = LoftGuideCurveInfluence.ToNextGuide;
            var merge = true;
            var thinFeature = false;
            double? wallThicknessMeters = null;
            string? componentPath = null;

            // These are locals rather than readonly fields, so the Note calls below change these
            // same values that WasSent later reads.
            UnmappedChoice tangencyChoice = default;
            UnmappedChoice guideInfluenceChoice = default;

            foreach (var prop in root.EnumerateObject())
            {
                var name = prop.Name;

                // When the list is already filled, a second profile alias falls through the later
                // checks. It is ignored unless a later branch matches its name.
                if (profileNames.Count == 0 && ProfileKeys.Contains(name))
                {
                    AppendNames(profileNames, prop.Value);
                    continue;
                }

                if (guideNames.Count == 0 && GuideCurveKeys.Contains(name))
                {
                    AppendNames(guideNames, prop.Value);
                    continue;
                }

                if (centerlineName is null && CenterlineKeys.Contains(name))
                {
                    var value = JsonScalarReader.ReadString(prop.Value);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        centerlineName = value.Trim();
                    }

                    continue;
                }

                if (StartTangencyKeys.Contains(name))
                {
                    // Read returns null for both a blank word and an unknown word. Either way the
                    // property is noted, and the whole request is refused after the loop.
                    var value = LoftEndTangencyNames.Read(JsonScalarReader.ReadString(prop.Value));
                    if (value is null)
                    {
                        tangencyChoice.Note(name, prop.Value);
                    }
                    else
                    {
                        startTangency = value.Value;
                    }

                    continue;
                }

                if (EndTangencyKeys.Contains(name))
                {
                    var value = LoftEndTangencyNames.Read(JsonScalarReader.ReadString(prop.Value));
                    if (value is null)
                    {
                        tangencyChoice.Note(name, prop.Value);
                    }
                    else
                    {
                        endTangency = value.Value;
                    }

                    continue;
                }

                if (StartTangentLengthKeys.Contains(name))
                {
                    startTangentLength = ReadTangentLength(prop.Value, startTangentLength);
                    continue;
                }

                if (EndTangentLengthKeys.Contains(name))
                {
                    endTangentLength = ReadTangentLength(prop.Value, endTangentLength);
                    continue;
                }

                if (GuideCurveInfluenceKeys.Contains(name))
                {
                    var value =
                        LoftGuideCurveInfluenceNames.Read(JsonScalarReader.ReadString(prop.Value));
                    if (value is null)
                    {
                        guideInfluenceChoice.Note(name, prop.Value);
                    }
                    else
                    {
                        guideCurveInfluence = value.Value;
                    }

                    continue;
                }

                if (ClosedKeys.Contains(name))
                {
                    // A non-boolean value resets closed to false; the last closed alias in the
                    // request wins.
                    closed = JsonScalarReader.TryReadBool(prop.Value) ?? false;
                    continue;
                }

                if (MergeKeys.Contains(name))
                {
                    // An unreadable merge value falls back to true, the spec default, not to
                    // false.
                    merge = JsonScalarReader.TryReadBool(prop.Value) ?? true;
                    continue;
                }

                if (ThinFeatureKeys.Contains(name))
                {
                    thinFeature = JsonScalarReader.TryReadBool(prop.Value) ?? false;
                    continue;
                }

                // Whichever wall-thickness alias appears first with a number wins, whether in
                // millimetres or meters. The millimetre form is converted to meters, and any later
                // thickness alias is skipped.
                if (wallThicknessMeters is null && WallThicknessMmKeys.Contains(name))
                {
                    var value = JsonScalarReader.TryReadDouble(prop.Value);
                    if (value.HasValue)
                    {
                        wallThicknessMeters = UnitConvert.MmToMeters(value.Value);
                    }

                    continue;
                }

                if (wallThicknessMeters is null && WallThicknessMetersKeys.Contains(name))
                {
                    var value = JsonScalarReader.TryReadDouble(prop.Value);
                    if (value.HasValue)
                    {
                        wallThicknessMeters = value.Value;
                    }

                    continue;
                }

                // The last branch, so it needs no continue. Only the first component-path key is
                // read.
                if (componentPath is null && ComponentPathReader.IsKey(name))
                {
                    componentPath = ComponentPathReader.Read(prop.Value);
                }
            }

            // The word refusals are checked before the profile checks, so a bad tangency word is
            // reported even when profiles are also missing. Tangency is checked before guide
            // influence.
            if (tangencyChoice.WasSent)
            {
                return (null, tangencyChoice.Refusal(
                    toolName, LoftEndTangencyNames.Accepted));
            }

            if (guideInfluenceChoice.WasSent)
            {
                return (null, guideInfluenceChoice.Refusal(
                    toolName, LoftGuideCurveInfluenceNames.Accepted));
            }

            if (profileNames.Count == 0)
            {
                return (null, OperationResult.PreconditionFailed(
                    toolName + " requires 'profileSketchNames' — an ordered list of profile sketches to blend. Provide at least two sketch names, e.g. profileSketchNames=[\"Sketch1\",\"Sketch2\"].",
                    "Call list_features() to find sketch names, then retry with two or more profiles in blend order."));
            }

            // Exactly one profile reaches this branch, so indexing profileNames[0] is in range.
            // For example, ["Sketch1"] is refused, naming 'Sketch1'.
            if (profileNames.Count < 2)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{toolName} needs at least TWO profile sketches to blend between; received {profileNames.Count} " +
                    $"('{profileNames[0]}'). A loft interpolates between two or more profiles.",
                    "Add a second profile sketch and pass both in blend order, e.g. profileSketchNames=[\"Sketch1\",\"Sketch2\"]."));
            }

            // The thin-feature output needs a wall thickness the engine cannot infer, so an
            // enabled request without a valid one is refused before anything is built.
            var thinFeatureRefusal = ThinFeatureThickness.Validate(thinFeature, wallThicknessMeters);
            if (thinFeatureRefusal is not null)
            {
                return (null, thinFeatureRefusal);
            }

            // WallThicknessMeters becomes 0 when no thickness was given. That only reaches the
            // spec when thinFeature is false, since the thin-feature check has already passed.
            var spec = new LoftBossSpec
            {
                ProfileSketchNames = profileNames,
                GuideCurveNames = guideNames,
                CenterlineName = string.IsNullOrWhiteSpace(centerlineName) ? null : centerlineName,
                Closed = closed,
                StartTangency = startTangency,
                StartTangentLength = startTangentLength,
                EndTangentLength = endTangentLength,
                GuideCurveInfluence = guideCurveInfluence,
                EndTangency = endTangency,
                Merge = merge,
                ThinFeature = thinFeature,
                WallThicknessMeters = wallThicknessMeters ?? 0d,
                ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
            };
            return (spec, null);
        }
    }

    // A tangent-strength scalar inside the API's geometric domain, else the
    // prior value: an out-of-range or malformed value is ignored.
    private static double ReadTangentLength(JsonElement el, double fallback)
    {
        // For example, 0.05 or a non-numeric value returns the fallback, while 2.5 returns 2.5.
        var value = JsonScalarReader.TryReadDouble(el);
        return value is { } strength && strength >= MinTangentLength && strength <= MaxTangentLength
            ? strength
            : fallback;
    }

    /// <summary>
    /// Appends ordered sketch names from a JSON array (of strings) or a single
    /// string; comma/semicolon separated strings are split too.
    /// </summary>
    private static void AppendNames(List<string> target, JsonElement el)
    {
        // Array items are taken as whole names and not split on separators; blank items are
        // skipped.
        if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                var s = JsonScalarReader.ReadString(item);
                if (!string.IsNullOrWhiteSpace(s))
                {
                    target.Add(s.Trim());
                }
            }

            return;
        }

        var single = JsonScalarReader.ReadString(el);
        if (string.IsNullOrWhiteSpace(single))
        {
            return;
        }

        // A single string may hold several names. For example, "Sketch1, Sketch2" becomes two
        // entries in the order written.
        foreach (var part in single.Split(JsonScalarReader.NameListSeparators,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting leaves the spaces next to each separator, so every part is trimmed, and a
            // part of spaces only is dropped.
            var trimmed = part.Trim();
            if (trimmed.Length > 0)
            {
                target.Add(trimmed);
            }
        }
    }
}
