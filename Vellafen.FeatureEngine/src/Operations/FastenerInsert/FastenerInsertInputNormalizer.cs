/*
 * Turns the JSON input of insert_fastener into a FastenerInsertSpec, or into a failed
 * OperationResult; exactly one half of the returned tuple is non-null. Parse walks the top-level
 * properties once and matches each name against case-insensitive alias sets, then validates the
 * gathered values in a fixed order. Each validation failure returns an error with a hint for the
 * caller. ParseSource turns a source string that has passed validation into a FastenerSourceKind.
 * TryReadBool reads the addMates flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.FastenerInsert.Sources;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert;

public static class FastenerInsertInputNormalizer
{
    /// <summary>
    /// These are checked together with ComponentPathReader.IsKey, so either kind of name can supply
    /// the hole component.
    /// </summary>
    private static readonly HashSet<string> HoleComponentKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "holeComponent", "hole_component", "holePart"
    };

    /// <summary>
    /// Values under these keys are taken as millimetres. There is no first-wins guard, so the last
    /// readable alias in the object sets the diameter.
    /// </summary>
    private static readonly HashSet<string> DiameterKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "holeDiameterMm", "hole_diameter_mm", "diameterMm", "diameter_mm", "diameter",
        "boreMm", "bore"
    };

    private static readonly HashSet<string> DepthKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "holeDepthMm", "hole_depth_mm", "depthMm", "depth_mm", "depth"
    };

    /// <summary>
    /// These scalar coordinates are replaced wholesale when a usable position array is present,
    /// whatever the key order.
    /// </summary>
    private static readonly HashSet<string> XKeys = new(StringComparer.OrdinalIgnoreCase) { "xMm", "x_mm", "x", "posX", "positionX" };
    private static readonly HashSet<string> YKeys = new(StringComparer.OrdinalIgnoreCase) { "yMm", "y_mm", "y", "posY", "positionY" };
    private static readonly HashSet<string> ZKeys = new(StringComparer.OrdinalIgnoreCase) { "zMm", "z_mm", "z", "posZ", "positionZ" };

    /// <summary>
    /// The first alias with a non-blank identifier wins. Once facePid is set, later aliases skip
    /// this branch and match no other set, so they are ignored.
    /// </summary>
    private static readonly HashSet<string> FacePidKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "holeFacePid", "hole_face_pid", "facePid", "face_pid", "borePid", "bore_pid"
    };

    /// <summary>
    /// The last readable, non-blank source value wins. Case is kept here and lowered only when the
    /// spec is built.
    /// </summary>
    private static readonly HashSet<string> SourceKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "source", "fastenerSource", "fastener_source", "screwSource"
    };

    /// <summary>
    /// This set is checked first in the loop. A blank or unreadable value still consumes the
    /// property without setting a path, so a later alias can still fill it.
    /// </summary>
    private static readonly HashSet<string> CompanyPathKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "companyPartPath", "company_part_path", "screwPath", "screw_path", "partPath",
        "libraryPath", "library"
    };

    private static readonly HashSet<string> AddMatesKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "addMates", "add_mates", "mate", "automate", "auto_mate"
    };

    /// <summary>Keys whose array value is a whole x/y/z position rather than three named scalars.
    /// When present with at least three entries, the array overrides any x/y/z scalars.</summary>
    private static readonly HashSet<string> PositionArrayKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "position", "seed", "seedPoint", "seedMm", "mouth"
    };

    /// <summary>
    /// Returns (spec, null) on success and (null, error) on any failure.
    /// </summary>
    public static (FastenerInsertSpec? Spec, OperationResult? Error) Parse(string? inputJson)
    {
        // Blank input is rejected as a validation failure before any JSON parsing happens.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "insert_fastener received empty input. Required: holeComponent + holeDiameterMm (from find_holes)."));
        }

        // The error from ToolInputDocument.TryParse is passed back unchanged.
        if (!ToolInputDocument.TryParse(inputJson, "insert_fastener", out var root, out var error))
        {
            return (null, error);
        }

        // The using block disposes the parsed document on every return path, including the early
        // precondition failures below.
        using (root)
        {
            var rootEl = root.RootElement;

            string? holeComponent = null;
            string? facePid = null;
            string? companyPath = null;
            // Defaults: the source is auto and mates are added. Numbers start at 0, so an absent
            // diameter fails the "> 0" check below.
            var source = "auto";
            var diameter = 0d;
            var depth = 0d;
            var x = 0d;
            var y = 0d;
            var z = 0d;
            var addMates = true;
            double[]? positionArray = null;

            // A property takes the first branch whose set contains its name. Each branch ends with
            // continue, so a property fills at most one field, and names in no set are skipped.
            foreach (var prop in rootEl.EnumerateObject())
            {
                var name = prop.Name;
                if (companyPath is null && CompanyPathKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var cp) && !string.IsNullOrWhiteSpace(cp))
                    {
                        companyPath = cp.Trim();
                    }
                    continue;
                }

                // If ComponentPathReader.Read yields null, holeComponent stays unset and a later
                // alias can still fill it.
                if (holeComponent is null &&
                    (ComponentPathReader.IsKey(name) || HoleComponentKeys.Contains(name)))
                {
                    holeComponent = ComponentPathReader.Read(prop.Value);
                    continue;
                }
                if (facePid is null && FacePidKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var fp) && !string.IsNullOrWhiteSpace(fp))
                    {
                        facePid = fp.Trim();
                    }
                    continue;
                }
                if (SourceKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var s) && !string.IsNullOrWhiteSpace(s))
                    {
                        source = s.Trim();
                    }
                    continue;
                }
                // A non-array value, or an array with fewer than three entries, falls through. No
                // later set contains these names, so such a property is ignored.
                if (PositionArrayKeys.Contains(name) && prop.Value.ValueKind == JsonValueKind.Array &&
                    prop.Value.GetArrayLength() >= 3)
                {
                    // Only the first three elements are read. For example, [4, 2, 9, 7] gives (4,
                    // 2, 9). An element TryReadDouble rejects leaves 0 in its slot.
                    var arr = new double[3];
                    var i = 0;
                    foreach (var el in prop.Value.EnumerateArray())
                    {
                        if (i >= 3) { break; }
                        if (JsonScalarReader.TryReadDouble(el, out var d)) { arr[i] = d; }
                        i++;
                    }
                    positionArray = arr;
                    continue;
                }
                if (DiameterKeys.Contains(name))
                {
                    // An unreadable value leaves the earlier diameter in place instead of
                    // resetting it.
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var d)) { diameter = d; }
                    continue;
                }
                if (DepthKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var d)) { depth = d; }
                    continue;
                }
                if (XKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var d)) { x = d; }
                    continue;
                }
                if (YKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var d)) { y = d; }
                    continue;
                }
                if (ZKeys.Contains(name))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var d)) { z = d; }
                    continue;
                }
                if (AddMatesKeys.Contains(name))
                {
                    var b = TryReadBool(prop.Value);
                    if (b.HasValue) { addMates = b.Value; }
                    continue;
                }
            }

            // The array coordinates override any x/y/z scalars, even ones that appear after the
            // array in the object.
            if (positionArray is not null)
            {
                x = positionArray[0];
                y = positionArray[1];
                z = positionArray[2];
            }

            if (string.IsNullOrWhiteSpace(holeComponent))
            {
                return (null, OperationResult.PreconditionFailed(
                    "insert_fastener requires 'holeComponent' (the component owning the hole, from find_holes/list_components).",
                    "Call find_holes to enumerate unfilled holes, then pass holeComponent + holeDiameterMm + the mouth x/y/z."));
            }

            // This also catches a missing diameter, which stays at its default 0, as well as
            // negative values.
            if (diameter <= 0)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"insert_fastener requires holeDiameterMm > 0 (got {diameter}).",
                    "Pass the bore diameter from find_holes (e.g. holeDiameterMm=5.5)."));
            }

            // Values above 100 are refused on the reading that a unit other than millimetres was
            // sent.
            if (diameter > 100d)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"insert_fastener holeDiameterMm {diameter} is implausibly large (mm expected).",
                    "Provide the bore diameter in millimetres."));
            }

            // The diameter is converted to metres before the size check. For example, 0.0055 sent
            // for a 5.5 mm bore becomes 5.5e-6 m.
            if (FeatureSizeLimits.IsUnbuildablySmall(UnitConvert.MmToMeters(diameter)))
            {
                return (null, OperationResult.PreconditionFailed(
                    $"insert_fastener holeDiameterMm {diameter} is implausibly small — no " +
                    "fastener fits a bore that size. holeDiameterMm is MILLIMETRES, so a value under one " +
                    "thousandth of a millimetre is almost always a metre value sent to a millimetre key.",
                    "Pass the bore diameter from find_holes in millimetres, e.g. holeDiameterMm=5.5."));
            }

            // The check is case-insensitive, so "Toolbox" passes and is stored as "toolbox".
            if (!IsKnownSource(source))
            {
                return (null, OperationResult.PreconditionFailed(
                    $"insert_fastener: unknown source '{source}'. Supported: auto, company, toolbox, parametric.",
                    "Use source='auto' to let the tool pick (Company → Toolbox → Parametric)."));
            }

            // The null-forgiving operator on holeComponent is justified by the whitespace check
            // above. Source is stored lowercased, so ParseSource and other consumers see one
            // casing.
            return (new FastenerInsertSpec
            {
                HoleComponent = holeComponent!,
                HoleDiameterMm = diameter,
                HoleDepthMm = depth,
                XMm = x,
                YMm = y,
                ZMm = z,
                HoleFacePid = facePid,
                Source = source.ToLowerInvariant(),
                CompanyPartPath = companyPath,
                AddMates = addMates
            }, null);
        }
    }

    /// <summary>
    /// Map a source string to the policy enum. Returns <c>null</c> for "auto" because the policy
    /// itself owns the auto-selection logic — surfacing the decision up here would just duplicate
    /// it on every caller.
    /// </summary>
    public static FastenerSourceKind? ParseSource(string? source) => source?.ToLowerInvariant() switch
    {
        "company" => FastenerSourceKind.Company,
        "toolbox" => FastenerSourceKind.Toolbox,
        "parametric" or "generate" or "generated" => FastenerSourceKind.Parametric,
        _ => null
    };

    /// <summary>
    /// This accepts every name ParseSource maps, plus "auto". A new alias added to one method
    /// without the other would be rejected here or mapped to null there.
    /// </summary>
    private static bool IsKnownSource(string s)
    {
        return s.ToLowerInvariant() switch
        {
            "auto" or "company" or "toolbox" or "parametric" or "generate" or "generated" => true,
            _ => false
        };
    }

    /// <summary>
    /// Null means the value was not recognised, and the caller then keeps its default of true.
    /// Integers map as non-zero equals true, so 2 gives true. A number that does not fit
    /// TryGetInt32, such as 0.5, fails the case guard and reaches default, which returns null.
    /// </summary>
    private static bool? TryReadBool(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number when el.TryGetInt32(out var n):
                return n != 0;
            case JsonValueKind.String:
                // Strings are trimmed and compared case-insensitively, so " YES " gives true.
                // Unrecognised words such as "maybe" give null.
                var s = el.GetString()?.Trim();
                if (s is null) { return null; }
                if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1" || s.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s == "0" || s.Equals("no", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return null;
            default:
                return null;
        }
    }
}
