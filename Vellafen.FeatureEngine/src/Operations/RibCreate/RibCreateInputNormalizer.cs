using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.RibCreate;

/// <summary>
/// Pure translation: <c>create_rib</c> JSON args → <see cref="RibCreateSpec"/>.
///
/// Aliases the thickness field. Two groups map to it:
///   - <c>thicknessMm</c> / <c>ribThickness</c> / <c>wallThickness</c> / <c>thickness</c> / ... (supplied in mm; converted to meters)
///   - <c>thicknessMeters</c> / <c>meters</c> / <c>m</c> / ...                                   (already in meters)
/// </summary>
public static class RibCreateInputNormalizer
{
    /// <summary>
    /// Comparison ignores case, so "thicknessMm" and "ThicknessMM" both match "thicknessmm". The
    /// bare "thickness" and "mm" keys are read as millimetres.
    /// </summary>
    private static readonly HashSet<string> ThicknessMmAliases = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "thicknessmm", "thickness_mm", "ribthickness", "rib_thickness",
        "ribthicknessmm", "rib_thickness_mm", "wallthickness", "wall_thickness",
        "wallthicknessmm", "wall_thickness_mm", "thickness",
        // friendly short forms
        "thick", "t", "mm"
    };

    // Aliases for the metres-unit thickness field: the shared thickness-in-metres
    // set plus the bare "meters" and "m".
    private static readonly System.Collections.Generic.IReadOnlySet<string> ThicknessMetersAliases =
        InputAliases.Plus(InputAliases.ThicknessMeters, "meters", "m");

    // Two-sided flag. Grow the wall on both sides of the sketch plane; forwarded
    // as InsertRib's first argument. The one-sided default is left unchanged when
    // the field is absent.
    private static readonly HashSet<string> IsTwoSidedAliases = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "isTwoSided", "is_two_sided", "twoSided", "two_sided", "bothSides", "both_sides",
        "doubleSided", "double_sided", "symmetric", "isSymmetric", "is_symmetric",
        "extendsBothSides", "extends_both_sides"
    };

    // Reverse-direction flag for the rib's material side. FALSE (default) keeps
    // the insertion builder's convention; TRUE asks for the opposite side.
    private static readonly System.Collections.Generic.IReadOnlySet<string> ReverseDirectionAliases =
        InputAliases.Plus(InputAliases.FlipDirection,
            "reverseMaterialDir", "reverse_material_dir", "flipSide", "flip_side");

    // Sketch-normal toggle (isNormToSketch), forwarded to InsertRib. Off by default.
    private static readonly HashSet<string> IsNormToSketchAliases = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "isnormtosketch", "is_norm_to_sketch", "normtosketch", "norm_to_sketch",
        "normaltosketch", "normal_to_sketch", "normaltoplane", "normal_to_plane",
        "perpendicular", "perpendiculartosketch"
    };

    /// <summary>Aliases that name the feature-stage sketch to use as the profile.</summary>
    private static readonly HashSet<string> SketchNameAliases = new(System.StringComparer.OrdinalIgnoreCase)
    {
        // camelCase
        "sketchName", "sketch", "profileSketch", "ribSketch", "ribSketchName",
        // underscore_case
        "sketch_name", "profile_sketch", "rib_sketch", "rib_sketch_name"
    };

    /// <summary>Parse a raw JSON argument string into a typed rib spec.</summary>
    /// <param name="inputJson">JSON text from an AI tool call.</param>
    /// <returns>The spec on success, or a validation failure.</returns>
    public static (RibCreateSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (
                null,
                OperationResult.ValidationFailed(
                    "create_rib received empty input. Required field: thicknessMm (rib thickness in mm, e.g. thicknessMm=4)."));
        }

        if (!ToolInputDocument.TryParse(inputJson, "create_rib", out var doc, out var parseError))
            return (null, parseError);

        // The parsed JsonDocument is disposed when Parse returns; root is not used after that.
        using var _ = doc;
        var root = doc!.RootElement;

        double? meters = null;
        string? keyMatched = null;
        bool isMm = false;
        bool isTwoSided = false;
        bool reverseDirection = false;
        bool isNormToSketch = false;
        string? sketchName = null;
        string? componentPath = null;

        foreach (var prop in root.EnumerateObject())
        {
            var key = prop.Name;

            // The first thickness key that parses wins, whether it is a millimetre or a metre
            // alias; later thickness keys are ignored, and a key whose value does not parse leaves
            // the field open for a later one.
            if (meters is null && ThicknessMmAliases.Contains(key))
            {
                // Millimetre aliases are converted to metres.
                if (JsonScalarReader.TryReadDouble(prop.Value, out var mm))
                {
                    // Example: thicknessMm=4 is stored as 0.004 m.
                    meters = UnitConvert.MmToMeters(mm);
                    keyMatched = key;
                    isMm = true;
                }
            }
            else if (meters is null && ThicknessMetersAliases.Contains(key))
            {
                if (JsonScalarReader.TryReadDouble(prop.Value, out var m))
                {
                    meters = m;
                    keyMatched = key;
                    isMm = false;
                }
            }
            else if (IsTwoSidedAliases.Contains(key))
            {
                // A missing or unparseable value leaves the one-sided default, so
                // 'isTwoSided: null' from a sloppy caller can't silently toggle it.
                if (JsonScalarReader.TryReadBool(prop.Value, out var b))
                    isTwoSided = b;
            }
            else if (ReverseDirectionAliases.Contains(key))
            {
                if (JsonScalarReader.TryReadBool(prop.Value, out var b))
                    reverseDirection = b;
            }
            else if (IsNormToSketchAliases.Contains(key))
            {
                if (JsonScalarReader.TryReadBool(prop.Value, out var b))
                    isNormToSketch = b;
            }
            else if (sketchName is null && SketchNameAliases.Contains(key))
            {
                if (JsonScalarReader.TryReadIdentifier(prop.Value, out var sn) && !string.IsNullOrWhiteSpace(sn))
                    sketchName = sn;
            }
            else if (componentPath is null && ComponentPathReader.IsKey(key))
            {
                // The first component-path key is stored as read, even if it reads as null, so any
                // later path keys are skipped.
                componentPath = ComponentPathReader.Read(prop.Value);
            }
        }

        if (meters is null)
        {
            return (
                null,
                OperationResult.ValidationFailed(
                    "create_rib requires thicknessMm (rib thickness in millimetres, e.g. thicknessMm=4). " +
                    "This field is missing from the tool call."));
        }

        // The error message shows the value in the unit the caller used: -2 passed in mm appears
        // as "-2.000 mm", not in metres.
        if (meters <= 0)
        {
            // Surface the value with the correct unit so the message matches what the caller passed.
            var displayValue = isMm
                ? $"{UnitConvert.MetersToMm(meters.Value):F3} mm"
                : $"{meters.Value:F6} m";
            return (
                null,
                OperationResult.ValidationFailed(
                    $"Rib thickness must be greater than zero (got {displayValue} via '{keyMatched}'). " +
                    "Provide a positive value in millimetres (e.g. thicknessMm=4)."));
        }

        // The one-metre limit is applied to the value after conversion, so thicknessMm=1500 and
        // thicknessMeters=1.5 are both refused.
        if (meters > 1.0)
        {
            // Implausibly large. The thickness must not depend on which
            // key the caller spelled it with, or the metres and mm aliases
            // would disagree about the same number.
            return (
                null,
                OperationResult.ValidationFailed(
                    $"Rib thickness {meters.Value:F3} m ({UnitConvert.MetersToMm(meters.Value):F0} mm) " +
                    "is implausibly large for a rib wall. Pass millimetres with thicknessMm=N (e.g. thicknessMm=4)."));
        }

        // This check runs after the sign and size checks, so it only sees positive values up to
        // one metre.
        if (FeatureSizeLimits.IsUnbuildablySmall(meters))
        {
            // A positive but unbuildably thin wall usually means a millimetre
            // value was given in metres (or vice versa); refuse it up front.
            return (
                null,
                OperationResult.ValidationFailed(
                    $"Rib thickness {meters} m is implausibly small. A bare 'thickness' is " +
                    "MILLIMETRES, so thickness=0.004 is a four micron rib, not 4 mm. " +
                    "Pass thicknessMm=4, or thicknessM=0.004 if you really meant metres."));
        }


        return (
            new RibCreateSpec
            {
                ThicknessMeters = meters.Value,
                IsTwoSided = isTwoSided,
                ReverseDirection = reverseDirection,
                IsNormToSketch = isNormToSketch,
                SketchName = sketchName,
                ComponentPath = componentPath
            },
            null);
    }
}
