/*
 * Turns create_chamfer JSON into a ChamferCreateSpec or a failure result. Parse walks the supplied
 * properties once, matching each name against case-insensitive alias sets and converting
 * millimetres to metres and degrees to radians. After the walk, ResolveChamferType checks any
 * explicit type tokens through ReadChamferType and NormalizeToken, the first distance is range
 * checked, InferType fills in a missing type, and type-specific checks run before the spec is
 * built. The public alias collections tell the entity dispatcher which keys carry edge selection
 * and which carry entity identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.ChamferCreate;

/// <summary>
/// Alias tables and input parsing for <c>create_chamfer</c>. The caller supplies
/// the distance(s), an optional angle, type, flip and edge-selection flags, and
/// edge or vertex ids; the normalizer works out which chamfer type that means.
/// </summary>
public static class ChamferCreateInputNormalizer
{
    /// <summary>
    /// A bare <c>distance</c>/<c>size</c>/<c>d</c> is accepted as the same
    /// quantity as an explicit <c>distanceMm</c>: all of these keys are read
    /// as millimetres.
    /// </summary>
    private static readonly HashSet<string> DistanceMmAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "distanceMm",
        "distance_mm",
        "d1Mm",
        "d1_mm",
        "d1",
        "dmm",
        "d_mm",
        "widthMm",
        "width_mm",
        "chamferMm",
        "chamfer_mm",
        "chamferDistance",
        "chamfer_distance",
        "distanceInMm",
        "sizeMm",
        "size_mm",
        "valueMm",
        "value_mm",
        "mm",
        "distanceValue",
        "distance",
        "d",
        "size",
        "value",
    };

    /// <summary>
    /// Second-distance keys from the shared InputAliases set; Parse reads them as millimetres and
    /// converts them to metres, the same way it treats the first distance.
    /// </summary>
    private static readonly IReadOnlySet<string> Distance2MmAliases = InputAliases.SecondDistanceMm;

    /// <summary>
    /// Degree keys for the angle; Parse converts their value to radians before storing it.
    /// </summary>
    private static readonly IReadOnlySet<string> AngleDegAliases = InputAliases.AngleDeg;

    /// <summary>
    /// Radian keys are stored unchanged. They fill the same angle slot as the degree keys, so the
    /// first usable angle under either set wins.
    /// </summary>
    private static readonly IReadOnlySet<string> AngleRadAliases = InputAliases.AngleRad;

    /// <summary>
    /// One row of the chamfer-type vocabulary: the mode name that is published
    /// in <see cref="ChamferTypeTokens"/>, the chamfer type it maps to, and the
    /// normalized spellings that select it.
    /// </summary>
    private sealed record ChamferTypeEntry(
        string Token,
        ChamferCreateType Type,
        string[] Spellings);

    /// <summary>
    /// <c>chamferType</c> value → chamfer type. Declared after
    /// <see cref="ChamferTypeEntry"/> so the static initializer never references
    /// a type declared later in the file.
    /// </summary>
    private static readonly ChamferTypeEntry[] ChamferTypeVocabulary =
    {
        new("equal", ChamferCreateType.EqualDistance,
            new[] { "equal", "equaldistance", "equaldist", "symmetric", "symmetrical" }),
        new("angleDistance", ChamferCreateType.AngleDistance,
            new[] { "angle", "angledistance", "angledist", "distanceangle", "angleanddistance" }),
        new("distanceDistance", ChamferCreateType.DistanceDistance,
            new[] { "distancedistance", "twodistance", "twodistances", "asymmetric", "asymmetrical", "unequal" }),
        new("vertex", ChamferCreateType.Vertex,
            new[] { "vertex", "vert", "vertexchamfer", "corner" }),
    };

    /// <summary>
    /// <c>chamferType</c> values the tool will read, in declaration order.
    /// Derived from <see cref="ChamferTypeVocabulary"/>, so the refusal text
    /// always matches what the resolver accepts.
    /// </summary>
    public static IReadOnlyList<string> ChamferTypeTokens { get; } =
        Array.ConvertAll(ChamferTypeVocabulary, static entry => entry.Token);

    /// <summary>
    /// Keys whose value is a chamfer-type token. Every usable occurrence is collected, not only the
    /// first, so ResolveChamferType can reject two keys that disagree.
    /// </summary>
    private static readonly HashSet<string> ChamferTypeAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "chamferType",
        "chamfer_type",
        "type",
        "mode",
        "chamferMode",
    };

    /// <summary>
    /// Read as booleans with no first-wins guard, so a later flip key overrides an earlier one.
    /// </summary>
    private static readonly HashSet<string> FlipAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "flip",
        "flipDirection",
        "flip_direction",
        "reverse",
        "reversed",
    };

    /// <summary>
    /// Boolean flags that widen the edge selection to a face's edges; the last readable value wins,
    /// and the keys are also listed in EntityInputAliases.
    /// </summary>
    private static readonly HashSet<string> SelectFaceEdgesAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "selectFaceEdges",
        "select_face_edges",
        "faceEdges",
        "face_edges",
        "allFaceEdges",
        "all_face_edges",
        "allEdgesOfFace",
        "allTopEdges",
        "all_top_edges",
        "faceSelect",
        "expandFace",
    };

    /// <summary>
    /// Boolean flags that widen the edge selection to similar edges; as with the face flags, the
    /// last readable value wins.
    /// </summary>
    private static readonly HashSet<string> SelectSimilarEdgesAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "selectSimilarEdges",
        "select_similar_edges",
        "similarEdges",
        "similar_edges",
        "allParallelEdges",
        "all_parallel_edges",
        "parallel",
        "parallelEdges",
        "expandParallel",
        "allEdges",
    };

    /// <summary>
    /// The edge-identity keys, shared with the dispatcher through
    /// <see cref="InputAliases.EdgePids"/>.
    /// </summary>
    private static readonly IReadOnlySet<string> EdgePidsAliases = InputAliases.EdgePids;

    /// <summary>
    /// Vertex id keys. Supplying any vertex id turns the chamfer into a vertex chamfer unless a
    /// type was named explicitly.
    /// </summary>
    private static readonly HashSet<string> VertexPidsAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "vertexPids",
        "vertex_pids",
        "vertexPid",
        "vertex_pid",
        "vertPids",
        "vert_pids",
        "vertPid",
        "vert_pid",
    };

    /// <summary>
    /// The entity-selector keys, shared through <see cref="InputAliases.EdgeSelector"/>.
    /// </summary>
    private static readonly IReadOnlySet<string> EdgeSelectorAliases = InputAliases.EdgeSelector;

    /// <summary>
    /// Every key that names a chamfer's EDGE SELECTION, for the entity
    /// dispatcher's <c>consumedKeys</c>.
    /// </summary>
    public static IReadOnlyCollection<string> EntityInputAliases { get; } =
        new HashSet<string>(
            EdgePidsAliases
                .Concat(VertexPidsAliases)
                .Concat(EdgeSelectorAliases)
                .Concat(SelectFaceEdgesAliases)
                .Concat(SelectSimilarEdgesAliases),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The entity-IDENTITY keys of this tool: the edge and vertex PID spellings.
    /// Selector keywords and the operation's own state (distance, angle, type,
    /// <c>flip</c>, the <c>select*Edges</c> flags) are deliberately NOT here.
    /// </summary>
    public static IReadOnlyCollection<string> EntityIdentityAliases { get; } =
        new HashSet<string>(
            EdgePidsAliases.Concat(VertexPidsAliases),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns exactly one non-null member: a complete spec, or the first failure found. Type
    /// tokens are checked first, then the first distance, then the values the chosen type needs.
    /// </summary>
    public static (ChamferCreateSpec? Spec, OperationResult? Failure) Parse(string? inputJson)
    {
        // Null, empty or whitespace-only input fails here, before any JSON parsing is attempted.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "create_chamfer received empty input. Required: distanceMm (chamfer distance in millimetres, e.g. distanceMm=2)."));
        }

        // Malformed JSON returns the failure built by ToolInputDocument without reading any
        // properties.
        if (!ToolInputDocument.TryParse(inputJson, "create_chamfer", out var doc, out OperationResult? parseFailure))
        {
            return (null, parseFailure);
        }

        // The parsed document is disposed at the end of this block, so every value is read from
        // input inside it.
        using (doc)
        {
            JsonElement input = doc.RootElement;
            // Null means no usable value has been read yet. The "is null" guards in the loop keep
            // the first usable value for the distances, the angle, the component path and the
            // selector.
            double? distanceMeters = null;
            double? distance2Meters = null;
            double? angleRadians = null;
            // Only ever null or true. It is set together with angleRadians, so true means an angle
            // key held a usable number.
            bool? angleWasSupplied = null;
            bool flip = false;
            // Remembers which alias supplied the distance so the range errors can name the key the
            // caller actually used.
            string? distanceKey = null;
            bool selectFaceEdges = false;
            bool selectSimilarEdges = false;

            string? componentPath = null;
            var edgePids = new List<string>();
            var vertexPids = new List<string>();
            var chamferTypesSupplied = new List<(string Key, string Token)>();
            string? edgeSelector = null;

            // Each property goes to at most one branch: the first alias set that matches in this
            // order. Once a slot is filled, a later key from the same set skips its branch and is
            // tested against the following branches instead.
            foreach (JsonProperty property in input.SuppliedProperties())
            {
                string name = property.Name;
                if (distanceMeters is null && DistanceMmAliases.Contains(name))
                {
                    // If the value cannot be read as a magnitude, the slot stays null and a later
                    // alias can still supply the distance. For example, distanceMm=2 is stored as
                    // 0.002 m.
                    if (JsonScalarReader.TryReadSuppliedMagnitude(property.Value, out double value))
                    {
                        distanceMeters = UnitConvert.MmToMeters(value);
                        distanceKey = name;
                    }
                }
                else if (distance2Meters is null && Distance2MmAliases.Contains(name))
                {
                    // Converted to metres in the same way as the first distance, so distance2Mm=5
                    // becomes 0.005 m.
                    if (JsonScalarReader.TryReadSuppliedMagnitude(property.Value, out double value))
                    {
                        distance2Meters = UnitConvert.MmToMeters(value);
                    }
                }
                else if (angleRadians is null && AngleDegAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(property.Value, out double value))
                    {
                        // For example, angleDeg=45 is stored as about 0.785 rad.
                        angleRadians = UnitConvert.DegreesToRadians(value);
                        angleWasSupplied = true;
                    }
                }
                else if (angleRadians is null && AngleRadAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(property.Value, out double value))
                    {
                        angleRadians = value;
                        angleWasSupplied = true;
                    }
                }
                else if (ChamferTypeAliases.Contains(name))
                {
                    // Kept with its key: two spellings that disagree must be
                    // named rather than silently settling on whichever one
                    // arrived first.
                    if (JsonScalarReader.TryReadIdentifier(property.Value, out string? token)
                        && !string.IsNullOrWhiteSpace(token))
                    {
                        // Trimmed so surrounding spaces do not affect the conflict message; the
                        // key is kept alongside the token for that message.
                        chamferTypesSupplied.Add((name, token.Trim()));
                    }
                }
                else if (FlipAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadBool(property.Value, out bool value))
                    {
                        // A value that is not a readable boolean is ignored, leaving any earlier
                        // setting in place.
                        flip = value;
                    }
                }
                else if (SelectFaceEdgesAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadBool(property.Value, out bool value))
                    {
                        selectFaceEdges = value;
                    }
                }
                else if (SelectSimilarEdgesAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadBool(property.Value, out bool value))
                    {
                        selectSimilarEdges = value;
                    }
                }
                else if (componentPath is null && ComponentPathReader.IsKey(name))
                {
                    // Only the first component-path key is read; any later one falls through to
                    // the branches below.
                    componentPath = ComponentPathReader.Read(property.Value);
                }
                else if (EdgePidsAliases.Contains(name))
                {
                    // An array contributes each non-blank string element and silently skips
                    // elements of other kinds; a scalar contributes one id. Repeated keys append
                    // to the same list, and duplicates are not removed.
                    if (property.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement element in property.Value.EnumerateArray())
                        {
                            if (element.ValueKind == JsonValueKind.String
                                && element.GetString() is { } collected
                                && !string.IsNullOrWhiteSpace(collected))
                            {
                                edgePids.Add(collected);
                            }
                        }
                    }
                    else if (JsonScalarReader.TryReadIdentifier(property.Value, out string? one)
                        && !string.IsNullOrWhiteSpace(one))
                    {
                        edgePids.Add(one);
                    }
                }
                else if (VertexPidsAliases.Contains(name))
                {
                    // Collected the same way as edge ids: array elements that are non-blank
                    // strings, or a single scalar id, appended across repeated keys.
                    if (property.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement element in property.Value.EnumerateArray())
                        {
                            if (element.ValueKind == JsonValueKind.String
                                && element.GetString() is { } collected
                                && !string.IsNullOrWhiteSpace(collected))
                            {
                                vertexPids.Add(collected);
                            }
                        }
                    }
                    else if (JsonScalarReader.TryReadIdentifier(property.Value, out string? one)
                        && !string.IsNullOrWhiteSpace(one))
                    {
                        vertexPids.Add(one);
                    }
                }
                else if (edgeSelector is null
                    && EdgeSelectorAliases.Contains(name)
                    && JsonScalarReader.TryReadIdentifier(property.Value, out string? selector)
                    && !string.IsNullOrWhiteSpace(selector))
                {
                    edgeSelector = selector.Trim();
                }
            }

            (ChamferCreateType? explicitType, OperationResult? typeFailure) = ResolveChamferType(chamferTypesSupplied);
            // Unknown or conflicting type tokens are reported before any distance check, even when
            // the distance is also missing.
            if (typeFailure is not null)
            {
                return (null, typeFailure);
            }

            // Every chamfer type needs this first distance, including vertex chamfers.
            if (distanceMeters is null)
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_chamfer requires distanceMm (chamfer distance in millimetres, e.g. distanceMm=2 for 2 mm).",
                    "Example: create_chamfer(distanceMm=2)  // 2 mm equal-distance chamfer"));
            }

            // Zero and negative distances are rejected; the message converts the value back to
            // millimetres and names the key.
            if (distanceMeters.Value <= 0)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"Chamfer distance must be greater than zero (got '{distanceKey}' = {UnitConvert.MetersToMm(distanceMeters.Value):F3} mm).",
                    "Provide a positive distance in millimetres (e.g. distanceMm=2)."));
            }

            // Anything over 1 m counts as a unit mistake. For example, distance=1500 reads as 1500
            // mm, which is 1.5 m, and is refused here.
            if (distanceMeters.Value > 1.0)
            {
                return (null, OperationResult.PreconditionFailed(
                    $"Chamfer distance {distanceMeters.Value:F3} m is implausibly large (via '{distanceKey}'). "
                    + "Did you mean millimetres? Use distanceMm=N.",
                    "Example: 2 mm → distanceMm=2. Not distance=0.002 or distance=2."));
            }

            // The lower bound comes from FeatureSizeLimits. It catches metre values written under
            // a millimetre key, such as distance=0.002 being read as 0.002 mm.
            if (FeatureSizeLimits.IsUnbuildablySmall(distanceMeters))
            {
                return (null, OperationResult.PreconditionFailed(
                    $"Chamfer distance {distanceMeters} m is implausibly small (via '{distanceKey}').",
                    "A bare 'distance' is MILLIMETRES, so distance=0.002 is a two micron chamfer, not 2 mm. "
                    + "Use distanceMm=2, or distanceMeters=0.002 if you really meant metres."));
            }

            // An explicit type always wins. Otherwise InferType checks the angle before the second
            // distance, so supplying both angleDeg and distance2Mm gives an angle-distance
            // chamfer, and the second distance is still copied into the spec.
            ChamferCreateType type = explicitType
                ?? InferType(
                    angleWasSupplied == true,
                    distance2Meters is not null);

            // Only the angle-distance and distance-distance types have extra requirements;
            // equal-distance and vertex chamfers go straight through.
            switch (type)
            {
                case ChamferCreateType.AngleDistance:
                    // An explicit angleDistance type without a usable positive angle fails here.
                    if (angleRadians is null || angleRadians.Value <= 0)
                    {
                        return (null, OperationResult.PreconditionFailed(
                            $"Angle-distance chamfer requires angleDeg (chamfer angle in degrees, e.g. angleDeg=45).",
                            "Example: create_chamfer(distanceMm=3, angleDeg=30)"));
                    }

                    // The check is made in radians against pi, which is 180 degrees. For example,
                    // 3.2 rad fails and is reported as about 183.3°.
                    if (angleRadians.Value >= Math.PI)
                    {
                        return (null, OperationResult.PreconditionFailed(
                            $"Chamfer angle must be less than 180°. Got {UnitConvert.RadiansToDegrees(angleRadians.Value):F1}°.",
                            "Typical chamfer angles are between 1° and 89°."));
                    }

                    break;

                case ChamferCreateType.DistanceDistance:
                    // Whether the type was named or inferred, a distance-distance chamfer needs a
                    // positive second distance.
                    if (distance2Meters is null || distance2Meters.Value <= 0)
                    {
                        return (null, OperationResult.PreconditionFailed(
                            "Distance-distance chamfer requires distance2Mm (second distance in millimetres).",
                            "Example: create_chamfer(distanceMm=3, distance2Mm=5)"));
                    }

                    // The same 1 m ceiling that applies to the first distance.
                    if (distance2Meters.Value > 1.0)
                    {
                        return (null, OperationResult.PreconditionFailed(
                            $"Second chamfer distance {distance2Meters.Value:F3} m is implausibly large. Did you mean mm?",
                            "Example: create_chamfer(distanceMm=3, distance2Mm=5)"));
                    }

                    // The same lower bound that applies to the first distance, for the same unit
                    // mistake.
                    if (FeatureSizeLimits.IsUnbuildablySmall(distance2Meters))
                    {
                        return (null, OperationResult.PreconditionFailed(
                            $"Second chamfer distance {distance2Meters.Value} m is implausibly small.",
                            "A bare 'distance2' is MILLIMETRES, so distance2=0.005 is five microns, not 5 mm. "
                            + "Example: create_chamfer(distanceMm=3, distance2Mm=5)"));
                    }

                    break;
            }

            // Supplied vertex ids make it a vertex chamfer unless a type was named.
            if (vertexPids.Count > 0 && explicitType is null)
            {
                // This runs after the switch, so an inferred vertex chamfer has already passed the
                // checks for the inferred type. For example, vertexPids=["v1"], distanceMm=2 and
                // angleDeg=30 first infer angle-distance, pass its angle check, and then become a
                // vertex chamfer.
                type = ChamferCreateType.Vertex;
            }

            // A missing second distance is stored as 0. The id lists are stored even when empty.
            var spec = new ChamferCreateSpec
            {
                ChamferType = type,
                DistanceMeters = distanceMeters.Value,
                Distance2Meters = distance2Meters ?? 0,
                AngleRadians = angleRadians
                    ?? (type == ChamferCreateType.AngleDistance ? Math.PI / 4.0 : 0.0),
                Flip = flip,
                SelectFaceEdges = selectFaceEdges,
                SelectSimilarEdges = selectSimilarEdges,
                ComponentPath = componentPath,
                EdgePids = edgePids,
                VertexPids = vertexPids,
                EdgeSelector = edgeSelector,
            };

            return (spec, null);
        }
    }

    /// <summary>
    /// Resolves the chamfer type the <c>chamferType</c>/<c>type</c>/<c>mode</c>
    /// keys supplied. Returns <c>null</c> when none were supplied, so the shape
    /// heuristic still decides. More than one spelling is accepted only when
    /// they name the same type.
    /// </summary>
    private static (ChamferCreateType? Type, OperationResult? Failure) ResolveChamferType(
        IReadOnlyList<(string Key, string Token)> supplied)
    {
        // Remains null when no type key was supplied, so Parse falls back to InferType.
        ChamferCreateType? resolved = null;
        string? resolvedKey = null;
        string? resolvedToken = null;

        foreach ((string key, string token) in supplied)
        {
            ChamferCreateType? type = ReadChamferType(token);
            // A single unrecognized token fails the whole call, even when other keys named a valid
            // type.
            if (type is null)
            {
                return (null, OperationResult.ValidationFailed(
                    $"create_chamfer received {key}='{token}', which is not a recognized chamfer "
                    + $"type. Supported: {string.Join(", ", ChamferTypeTokens)}. Omit it and the type follows from "
                    + "angleDeg (angleDistance), distance2Mm (distanceDistance) or vertexPids (vertex)."));
            }

            // Every earlier token matched the resolved type, so comparing against it is enough.
            // The message names the first key and token that set the type. For example,
            // type='equal' followed by mode='vertex' is refused.
            if (resolved is { } chosen
                && chosen != type.Value
                && resolvedKey is not null && resolvedToken is not null)
            {
                return (null, OperationResult.ValidationFailed(
                    $"create_chamfer received {resolvedKey}='{resolvedToken}' and {key}='{token}', which "
                    + "are two different chamfer types. Send one."));
            }

            resolved = type.Value;
            // The ??= operator keeps the first key and token, so later agreeing spellings do not
            // change what the conflict message names.
            resolvedKey ??= key;
            resolvedToken ??= token;
        }

        return (resolved, null);
    }

    /// <summary>
    /// Maps a <c>chamferType</c> token onto the mode by matching it against the
    /// spellings in <see cref="ChamferTypeVocabulary"/>. Tokens are matched after
    /// case folding and separator removal, so <c>Angle_Distance</c> and
    /// <c>angle-distance</c> both land on <see cref="ChamferCreateType.AngleDistance"/>.
    /// </summary>
    private static ChamferCreateType? ReadChamferType(string raw)
    {
        // For example, "Angle_Distance" normalizes to "angledistance", which matches the
        // angleDistance row. A token such as "chamfer" matches no row and returns null.
        string token = NormalizeToken(raw);

        foreach (ChamferTypeEntry entry in ChamferTypeVocabulary)
        {
            // This uses ordinal equality. It works because every listed spelling is already
            // lower-case letters and digits, the same form NormalizeToken produces.
            if (Array.IndexOf(entry.Spellings, token) >= 0)
            {
                return entry.Type;
            }
        }

        return null;
    }

    /// <summary>
    /// Lower-cases a token and strips separators, so the JSON value <c>Angle Distance</c>,
    /// <c>angle_distance</c> and <c>angleDistance</c> all reduce to the mode name.
    /// </summary>
    private static string NormalizeToken(string raw)
    {
        // Every character that is not a letter or digit is dropped, including spaces, hyphens and
        // underscores. A token made only of separators reduces to "", which matches no spelling.
        var builder = new StringBuilder(raw.Length);
        foreach (char character in raw)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Picks the chamfer type from the supplied values: an angle means
    /// angle-distance, a second distance means distance-distance, and
    /// otherwise the chamfer is equal-distance.
    /// </summary>
    private static ChamferCreateType InferType(bool hasAngle, bool hasDistance2)
    {
        // The angle is checked first, so it takes precedence over a second distance when both were
        // supplied.
        if (hasAngle)
        {
            return ChamferCreateType.AngleDistance;
        }

        if (hasDistance2)
        {
            return ChamferCreateType.DistanceDistance;
        }

        return ChamferCreateType.EqualDistance;
    }
}
