/*
 * Turns a loosely shaped JSON tool input into either a RefPlaneSpec or a failure result; every
 * return fills exactly one side of the tuple. Parse walks the supplied properties once and matches
 * each name against the alias sets in a fixed else-if order, so a name is claimed by the first set
 * that still has room. After the scan it resolves the plane type, requires reference1, rejects
 * side keys on non-horizontal references, and then runs checks for the chosen type. Finally it
 * converts millimetres to metres and degrees to radians for the spec.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Serialization;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.RefPlane;

/// <summary>
/// LLM-input tolerance normalizer for <c>create_reference_plane</c>.
/// Key matching is case-insensitive and accepts common aliases for each parameter.
/// Magnitudes outside the millimetre band fail closed.
/// </summary>
public static class RefPlaneInputNormalizer {
    /// <summary>
    /// All alias sets compare case-insensitively, so "PlaneType" and "planetype" hit the same
    /// entry; the first property whose value reads as a string fills typeToken.
    /// </summary>
    private static readonly HashSet<string> PlaneTypeKeys = new(StringComparer.OrdinalIgnoreCase) {
        "planeType", "plane_type", "planetype", "type", "mode", "constraintType", "constraint_type", "method",
    };

    /// <summary>
    /// Only a non-blank string fills reference1, so an empty "ref" does not block a later "plane"
    /// key from supplying the value.
    /// </summary>
    private static readonly HashSet<string> Reference1Keys = new(StringComparer.OrdinalIgnoreCase) {
        "reference1", "reference_1", "ref1", "reference", "ref", "referencePlane", "reference_plane", "sourcePlane",
        "source_plane", "fromPlane", "from_plane", "basePlane", "base_plane", "plane",
    };

    /// <summary>
    /// Metre aliases share the offsetMm slot with the millimetre aliases, so whichever family
    /// appears first wins; offset_m: 0.04 becomes offsetMm 40.
    /// </summary>
    private static readonly HashSet<string> OffsetMKeys = new(StringComparer.OrdinalIgnoreCase) {
        "offsetM", "offset_m", "distanceM", "distance_m",
    };

    /// <summary>
    /// Values under these keys are taken as millimetres as given, with no conversion.
    /// </summary>
    private static readonly HashSet<string> OffsetMmKeys = new(StringComparer.OrdinalIgnoreCase) {
        "offsetMm", "offset_mm", "offsetmm", "distanceMm", "distance_mm", "distancemm", "offset", "distance",
        // Side keys, honoured only on a horizontal reference (see Parse).
        "above", "below", "value",
    };

    /// <summary>
    /// Angles are read as degrees and only converted to radians when the spec is built.
    /// </summary>
    private static readonly HashSet<string> AngleDegKeys = new(StringComparer.OrdinalIgnoreCase) {
        "angleDeg", "angle_deg", "angledeg", "angle", "degrees", "deg", "rotationAngle", "rotation_angle",
    };

    /// <summary>
    /// The flip branch has no already-set guard, so the last flip key in the input wins, and it can
    /// override the side chosen earlier by "above" or "below".
    /// </summary>
    private static readonly HashSet<string> FlipOffsetKeys = new(StringComparer.OrdinalIgnoreCase) {
        "flipOffset", "flip_offset", "flipoffset", "flip", "reverse", "flipDirection", "flip_direction",
        "reverseOffset", "reverse_offset",
    };

    /// <summary>
    /// Reference2 doubles as second vertex, second plane or through-point depending on the plane
    /// type; like reference3 it is trimmed but not name-normalized.
    /// </summary>
    private static readonly HashSet<string> Reference2Keys = new(StringComparer.OrdinalIgnoreCase) {
        "reference2", "reference_2", "ref2", "secondRef", "second_ref", "edgeRef", "edge_ref", "edgeName",
        "edge_name", "hingeEdge", "hinge_edge", "hinge", "hingeAxis", "hinge_axis", "axisRef", "axis_ref",
        "axisName", "axis_name",
    };

    private static readonly HashSet<string> Reference3Keys = new(StringComparer.OrdinalIgnoreCase) {
        "reference3", "reference_3", "ref3", "vertex3", "vertex_3", "thirdRef", "third_ref", "thirdVertex",
        "third_vertex",
    };

    /// <summary>
    /// Maps every accepted spelling onto one of five canonical type names; tokens missing from the
    /// map are lowercased and passed through unchanged.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PlaneTypeMap = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase) {
        ["offset"] = "offset",
        ["parallel"] = "offset",
        ["distance"] = "offset",
        ["offsetPlane"] = "offset",
        ["parallelPlane"] = "offset",
        ["angle"] = "angle",
        ["angled"] = "angle",
        ["angledPlane"] = "angle",
        ["atAngle"] = "angle",
        ["anglePlane"] = "angle",
        ["threePoint"] = "threePoint",
        ["3point"] = "threePoint",
        ["3vertices"] = "threePoint",
        ["throughPoints"] = "threePoint",
        ["through3Points"] = "threePoint",
        ["pointPlane"] = "threePoint",
        ["midplane"] = "midplane",
        ["midPlane"] = "midplane",
        ["mid"] = "midplane",
        ["middle"] = "midplane",
        ["midway"] = "midplane",
        ["halfway"] = "midplane",
        ["between"] = "midplane",
        ["symmetric"] = "midplane",
        ["centrePlane"] = "midplane",
        ["centerPlane"] = "midplane",
        ["parallelThroughPoint"] = "parallelThroughPoint",
        ["throughPoint"] = "parallelThroughPoint",
        ["parallelPoint"] = "parallelThroughPoint",
        ["parallelThroughVertex"] = "parallelThroughPoint",
    };

    /// <summary>
    /// Returns (spec, null) on success or (null, failure) on any rejection, checking in this order:
    /// empty input, JSON syntax, field scan, reference1, side key, then the rules for the chosen
    /// type.
    /// </summary>
    public static (RefPlaneSpec? Spec, OperationResult? Failure) Parse(string inputJson) {
        // Whitespace-only input is rejected here, before any JSON parsing, with a message that
        // lists the accepted fields.
        if (string.IsNullOrWhiteSpace(inputJson)) {
            return (null, OperationResult.ValidationFailed(
                "create_reference_plane received empty input. Required: reference1. " +
                "Optional: planeType (default 'offset'), offsetMm, angleDeg, flipOffset, " +
                "reference2, reference3, componentPath."));
        }

        // A JSON syntax failure is passed back unchanged as the second tuple element.
        if (!ToolInputDocument.TryParse(inputJson, "create_reference_plane", out var document, out var failure)) {
            return (null, failure);
        }

        // Every value is copied out of the document inside this block, because JsonElement values
        // cannot be used once the document is disposed.
        using (document) {
            var root = document.RootElement;
            string? typeToken = null;
            string? reference1 = null;
            double? offsetM = null;
            double? offsetMm = null;
            double? angleDeg = null;
            bool flipOffset = false;
            // Which side key produced offsetMm. A side is a KEY rather than a sign:
            // "below": 40 means 40 mm down.
            string? sideKey = null;
            string? reference2 = null;
            string? reference3 = null;
            string? componentPath = null;

            // A single pass over the input; the null checks in each branch make the first usable
            // value win for every field except flipOffset.
            foreach (var property in OptionalJsonValue.SuppliedProperties(root)) {
                var name = property.Name;
                // If the value is not a string, ReadString leaves typeToken null, so a later type
                // alias can still supply it.
                if (typeToken is null && PlaneTypeKeys.Contains(name)) {
                    typeToken = JsonScalarReader.ReadString(property.Value)?.Trim();
                } else if (reference1 is null && Reference1Keys.Contains(name)) {
                    var value = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(value)) {
                        reference1 = NormalizeStandardPlaneName(value.Trim());
                    }
                } else if (offsetMm is null && OffsetMKeys.Contains(name)) {
                    // An unreadable magnitude leaves offsetMm null, so a later offset key of
                    // either unit can still fill it.
                    var metres = JsonScalarReader.TryReadSuppliedMagnitude(property.Value);
                    if (metres is not null) {
                        offsetMm = UnitConvert.MetersToMm(metres.Value);
                    }
                } else if (offsetMm is null && OffsetMmKeys.Contains(name)) {
                    // The side key sets flipOffset and sideKey whatever the value is; "below": 40
                    // yields offsetMm 40 with flipOffset true.
                    offsetMm = JsonScalarReader.TryReadSuppliedMagnitude(property.Value);
                    // above/below name a side, not a magnitude. Remembering the key lets Parse
                    // reject the case that is actually ambiguous — a non-horizontal reference.
                    if (string.Equals(name, "below", StringComparison.OrdinalIgnoreCase)) {
                        flipOffset = true;
                        sideKey = name;
                    } else if (string.Equals(name, "above", StringComparison.OrdinalIgnoreCase)) {
                        flipOffset = false;
                        sideKey = name;
                    }
                } else if (angleDeg is null && AngleDegKeys.Contains(name)) {
                    angleDeg = JsonScalarReader.TryReadDouble(property.Value);
                } else if (FlipOffsetKeys.Contains(name)) {
                    // A value that does not read as a bool resets flipOffset to false rather than
                    // leaving it unchanged.
                    flipOffset = JsonScalarReader.TryReadBool(property.Value) ?? false;
                } else if (reference2 is null && Reference2Keys.Contains(name)) {
                    var text = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(text)) {
                        reference2 = text.Trim();
                    }
                } else if (reference3 is null && Reference3Keys.Contains(name)) {
                    var text = JsonScalarReader.ReadString(property.Value);
                    if (!string.IsNullOrWhiteSpace(text)) {
                        reference3 = text.Trim();
                    }
                } else if (componentPath is null && ComponentPathReader.IsKey(name)) {
                    // ComponentPathReader decides which names count as a component path key, and
                    // the first match is kept.
                    componentPath = ComponentPathReader.Read(property.Value);
                }
            }

            // "offset" is used when no type is given or when typeToken is blank.
            var normalizedType = "offset";
            if (!string.IsNullOrWhiteSpace(typeToken)) {
                if (PlaneTypeMap.TryGetValue(typeToken.Trim(), out var canonical)) {
                    normalizedType = canonical;
                } else {
                    // For example "Face" becomes "face"; no branch below handles it, so reference1
                    // is all it needs.
                    normalizedType = typeToken.Trim().ToLowerInvariant();
                }
            }

            // reference1 is required for every plane type, so this check runs before any
            // type-specific one.
            if (string.IsNullOrWhiteSpace(reference1)) {
                return (null, OperationResult.PreconditionFailed(
                    "create_reference_plane requires 'reference1' — the primary reference entity. " +
                    "For 'offset'/'angle': a plane name like 'Top Plane', 'Front Plane', or 'Right Plane'. " +
                    "For 'threePoint': the first vertex PID from get_selection() or get_body_topology().vertices[i].pid.",
                    "Provide reference1, e.g. reference1='Top Plane'."));
            }

            // Must precede the sign fold below, which turns a negative value into a flipped side.
            if (sideKey is not null
                && !reference1.Equals("Top Plane", StringComparison.OrdinalIgnoreCase)) {
                // This check applies whatever the plane type is. With "below": 40 and reference1
                // "top plane" the input passes, because it was normalized to "Top Plane"; with
                // "Front Plane" it fails.
                return (null, OperationResult.PreconditionFailed(
                    $"'{sideKey}' names a side only on a horizontal reference, but reference1 is " +
                    $"'{reference1}'. An offset runs along that plane's own normal — front→+Z, right→+X — so " +
                    $"'{sideKey}' does not say which side you mean and would silently build the plane on " +
                    "the wrong one.",
                    "Pass a signed offsetMm instead: offsetMm=-40 for the negative-normal side, offsetMm=40 for the positive-normal side."));
            }

            // Offset checks run in this order: missing value, sign fold, upper limit, lower limit.
            // Both limits therefore compare the absolute value.
            if (normalizedType == "offset") {
                if (offsetMm is null) {
                    return (null, OperationResult.PreconditionFailed(
                        "create_reference_plane with planeType='offset' requires 'offsetMm' in millimetres. " +
                        "Example: offsetMm=40 for a plane 40 mm from reference1.",
                        "Provide offsetMm (e.g. offsetMm=40). Use flipOffset=true for the opposite side."));
                }

                // A negative offset moves the sign into the flag: "below": -40 first sets
                // flipOffset to true, and the fold then makes it 40 with flipOffset false, which
                // puts the plane on the upper side.
                if (offsetMm.Value < 0) {
                    offsetMm = -offsetMm.Value;
                    flipOffset = !flipOffset;
                }

                // This upper bound catches values that look like metres passed under a millimetre
                // key.
                if (offsetMm.Value > PlausibleInputLimits.MaxOffsetMm) {
                    return (null, OperationResult.PreconditionFailed(
                        $"offsetMm={offsetMm.Value:F0} mm is implausibly large (> {PlausibleInputLimits.MaxOffsetMm:0} mm). " +
                        "Did you pass a value in metres instead of millimetres? Use 'offsetMm' for mm.",
                        "Pass the offset in millimetres, e.g. offsetMm=40."));
                }

                // The size check takes metres, so the millimetre value is converted first; the
                // message reports the offset in microns.
                if (FeatureSizeLimits.IsUnbuildablySmall(UnitConvert.MmToMeters(offsetMm.Value))) {
                    return (null, OperationResult.PreconditionFailed(
                        $"offsetMm={offsetMm.Value} mm is implausibly small — that is " +
                        $"{UnitConvert.MmToMeters(offsetMm.Value) * 1_000_000:F0} microns from reference1.",
                        "'offsetMm' is MILLIMETRES, so offsetMm=0.04 is 40 microns, not 40 mm. " +
                        "Pass offsetMm=40, or offsetM=0.04 if you really meant metres."));
                }
            } else if (normalizedType == "angle") {
                if (angleDeg is null) {
                    return (null, OperationResult.PreconditionFailed(
                        "create_reference_plane with planeType='angle' requires 'angleDeg' in degrees. " +
                        "Example: angleDeg=45 for a 45° plane.",
                        "Provide angleDeg (e.g. angleDeg=45)."));
                }
                // This is an open interval with no sign fold, so 0, negative angles and a full
                // revolution are all rejected.
                if (angleDeg.Value <= 0 || angleDeg.Value >= PlausibleInputLimits.FullRevolutionDegrees) {
                    return (null, OperationResult.PreconditionFailed(
                        $"angleDeg must be in range (0, 360). Received: {angleDeg.Value:F2}°.",
                        "Provide a valid angle, e.g. angleDeg=45 or angleDeg=90."));
                }
            } else if (normalizedType == "threePoint") {
                // A threePoint plane needs three vertices, so reference2 and reference3 are each
                // required, and each has its own message.
                if (string.IsNullOrWhiteSpace(reference2)) {
                    return (null, OperationResult.PreconditionFailed(
                        "create_reference_plane with planeType='threePoint' requires 'reference2' (the second vertex PID). " +
                        "Use get_selection() to obtain all 3 vertex PIDs.",
                        "Provide reference2 as the second vertex PID from get_selection()."));
                }
                if (string.IsNullOrWhiteSpace(reference3)) {
                    return (null, OperationResult.PreconditionFailed(
                        "create_reference_plane with planeType='threePoint' requires 'reference3' (the third vertex PID). " +
                        "Use get_selection() to obtain all 3 vertex PIDs.",
                        "Provide reference3 as the third vertex PID from get_selection()."));
                }
            } else if (normalizedType == "midplane") {
                if (string.IsNullOrWhiteSpace(reference2)) {
                    return (null, OperationResult.PreconditionFailed(
                        "create_reference_plane with planeType='midplane' requires 'reference2' — " +
                        "the second plane or planar face the new plane sits halfway between.",
                        "Provide reference2, e.g. reference2='Plane1' or a planar face PID from get_body_topology()."));
                }

                // A plane midway between a plane and itself is that plane, not an error the
                // model could act on — so fail here with the fix rather than as a solver error.
                if (string.Equals(reference1, reference2, StringComparison.OrdinalIgnoreCase)) {
                    // reference1 was normalized and reference2 was only trimmed, but the
                    // case-insensitive match still catches "Front Plane" against "front plane".
                    return (null, OperationResult.PreconditionFailed(
                        $"planeType='midplane' needs two DIFFERENT references; both were '{reference1}'. " +
                        "A plane midway between a plane and itself is that plane.",
                        "Pass the two bounding planes/faces, e.g. reference1='Front Plane', reference2='Plane1'."));
                }
            } else if (normalizedType == "parallelThroughPoint") {
                // Only the through-point is required here; the parallel reference is reference1.
                if (string.IsNullOrWhiteSpace(reference2)) {
                    return (null, OperationResult.PreconditionFailed(
                        "create_reference_plane with planeType='parallelThroughPoint' requires 'reference2' — " +
                        "the vertex or sketch point the plane must pass through.",
                        "Provide reference2 as a vertex PID from get_body_topology().vertices[i].pid."));
                }
            }
            // normalizedType == "face": reference1 alone is sufficient

            var spec = new RefPlaneSpec {
                PlaneType = normalizedType,
                Reference1 = reference1,
                OffsetMeters = normalizedType == "offset" && offsetMm.HasValue
                    ? UnitConvert.MmToMeters(offsetMm.Value)
                    : 0.0,
                AngleRadians = normalizedType == "angle" && angleDeg.HasValue
                    ? UnitConvert.DegreesToRadians(angleDeg.Value)
                    : 0.0,
                FlipOffset = flipOffset,
                Reference2 = reference2 ?? "",
                Reference3 = reference3 ?? "",
                ComponentPath = componentPath,
            };

            // The spec built above keeps OffsetMeters and AngleRadians at 0.0 unless its type uses
            // them, and sets absent reference2 or reference3 to empty strings rather than null.
            return (spec, null);
        }
    }

    /// <summary>
    /// Only the three standard plane names are normalized to their canonical capitalization, so
    /// "top PLANE" becomes "Top Plane"; any other name comes back trimmed but otherwise unchanged.
    /// </summary>
    private static string NormalizeStandardPlaneName(string planeName) {
        var trimmed = planeName.Trim();
        if (trimmed.Equals("right plane", StringComparison.OrdinalIgnoreCase)) {
            return "Right Plane";
        }

        if (trimmed.Equals("top plane", StringComparison.OrdinalIgnoreCase)) {
            return "Top Plane";
        }

        if (trimmed.Equals("front plane", StringComparison.OrdinalIgnoreCase)) {
            return "Front Plane";
        }

        return trimmed;
    }
}
