/*
 * Turns create_fillet's JSON input into a FilletCreateSpec or an error result. Parse walks each
 * top-level property once and matches its name case-insensitively against the alias sets below. It
 * gathers the radius in metres, the fillet type, the flags, the edge selector and the edge and
 * face reference lists. A radius given under a unit-neutral key is converted only after the loop,
 * so a unit hint can appear anywhere in the object. The checks then run in a fixed order: variable
 * radius, missing radius, non-positive radius, radius too large, radius too small. The entity
 * alias sets are also exposed for the contract.
 */
namespace Vellafen.FeatureEngine.Operations.FilletCreate;

using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

using System.Text.Json;

using static Vellafen.FeatureEngine.Base.UnitConvert;

public static class FilletCreateInputNormalizer
{
    /// <summary>
    /// Values under these keys are taken as millimetres and converted to metres at once.
    /// </summary>
    private static readonly HashSet<string> RadiusMmAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        // Millimetres
        "radiusmm", "radius_mm", "radiusinmm", "r_mm", "rmm",
        "newradiusmm", "newradius_mm", "fillet_mm", "filletmm",
        "mm", "valuemm", "value_mm",
    };

    // Unit-neutral: normalized against the unit hint once the whole object is
    // read (see Parse). "radius": 3.2 under unit="in" is 3.2 inches = 81.28 mm.
    private static readonly HashSet<string> RadiusNeutralAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "radius", "r", "r1", "value", "newradius",
    };

    // Explicit-metres synonyms resolve through the shared dispatch set.
    private static readonly IReadOnlySet<string> RadiusMetersAliases = InputAliases.RadiusMeters;

    /// <summary>
    /// Plain "type" and "mode" also select the fillet type, so such a key never reaches any later
    /// branch.
    /// </summary>
    private static readonly HashSet<string> FilletTypeAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "fillettype", "fillet_type", "type", "filletmode", "mode",
    };

    /// <summary>
    /// The start and end radii are read only to detect a variable-radius request; they never go
    /// into the spec.
    /// </summary>
    private static readonly HashSet<string> StartRadiusMmAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "startradiusmm", "start_radius_mm", "startmm", "radiusstart_mm",
        "r1mm", "r1_mm",
        "startradius", "start_radius", "radiusstart",
    };

    private static readonly HashSet<string> EndRadiusMmAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "endradiusmm", "end_radius_mm", "endmm", "radiusend_mm",
        "r2mm", "r2_mm",
        "endradius", "end_radius", "radiusend",
    };

    /// <summary>
    /// The last readable boolean under any of these keys wins; it defaults to true.
    /// </summary>
    private static readonly HashSet<string> TangentPropAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "tangentpropagation", "tangent_propagation", "propagate", "tangentprop", "tangent",
    };

    /// <summary>
    /// All of these set the same flag, and the last readable boolean wins.
    /// </summary>
    private static readonly HashSet<string> SelectSimilarAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "selectsimilaredges", "select_similar_edges", "selectsimilar", "allsimilar",
        "allparallel", "expandselection", "expand_selection", "selectall",
        "similaredges", "similar_edges",
    };

    private static readonly IReadOnlySet<string> EdgePidsAliases = InputAliases.EdgePids;

    private static readonly IReadOnlySet<string> EdgeSelectorAliases = InputAliases.EdgeSelector;

    /// <summary>
    /// Every one of these keys appends to a single list in the order the JSON gives them. A
    /// full-round fillet's side1/centre/side2 order therefore follows the input order, not the
    /// digit in the key.
    /// </summary>
    private static readonly HashSet<string> FacePidsAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "facepids", "face_pids", "facepid", "face_pid", "face1pid", "face2pid", "face3pid",
    };

    /// <summary>
    /// Input property names that name the geometry to fillet.
    /// </summary>
    public static IReadOnlyCollection<string> EntityInputAliases { get; } = new HashSet<string>(
        EdgePidsAliases.Concat(EdgeSelectorAliases).Concat(FacePidsAliases).Concat(SelectSimilarAliases),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Input property names that carry edge or face references.
    /// </summary>
    public static IReadOnlyCollection<string> EntityIdentityAliases { get; } = new HashSet<string>(
        EdgePidsAliases.Concat(FacePidsAliases),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// On success it returns a spec with a null error; on failure it returns a null spec with the
    /// error.
    /// </summary>
    public static (FilletCreateSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        // Empty or whitespace input fails here, before any JSON parsing, with a message that names
        // the one required field.
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "create_fillet received empty input. Required: radiusMm (fillet radius in millimetres)."));

        // A parse failure returns the error that ToolInputDocument built, unchanged.
        if (!ToolInputDocument.TryParse(inputJson, "create_fillet", out var doc, out var parseError))
            return (null, parseError);

        // The document is disposed when this block ends. Only strings and doubles copied out of it
        // go into the spec.
        using (doc)
        {
            var root = doc.RootElement;

            // radius stays null until a millimetre or metre key is read, or until the neutral
            // value is folded in after the loop. rawMagnitude keeps the number as the caller wrote
            // it, for error messages.
            double? radius = null;
            string? radiusKey = null;
            LinearUnit? hintedUnit = null;
            double? rawMagnitude = null;
            double? startRadius = null;
            double? endRadius = null;
            // These defaults (constant type, tangent propagation on) match the defaults stated in
            // the contract.
            var fType = FilletCreateType.Constant;
            var tangentProp = true;
            string? componentPath = null;
            bool selectSimilarEdges = false;
            string? edgeSelector = null;
            var edgePids = new List<string>();
            var facePids = new List<string>();

            // The else-if chain decides precedence. Once radius is set, later radius keys fall
            // through the chain and are ignored.
            foreach (var item in root.EnumerateObject())
            {
                var name = item.Name;

                // A unit hint is handled before any other key. An unrecognised hint fails the
                // whole call, even if no neutral radius is present.
                if (LinearUnits.IsHintKey(name))
                {
                    var hint = item.Value.ReadString();
                    if (!LinearUnits.TryParse(hint, out hintedUnit))
                        return (null, OperationResult.ValidationFailed(
                            $"create_fillet received an unrecognized unit '{hint}'. " +
                            $"Supported linear units: {LinearUnits.SupportedHints}. A bare radius is millimetres."));
                    continue;
                }

                // If a millimetre or metre key is read first, any later radius key is ignored. A
                // neutral key does not set radius, so a later millimetre key still overrides it.
                // For example, {"radius":3,"radiusMm":5} ends with radius 0.005 m and rawMagnitude
                // 5.
                if (radius is null && RadiusMmAliases.Contains(name))
                {
                    // A value that is not a number leaves radius null, so a later alias can still
                    // supply it.
                    if (item.Value.TryReadDouble(out var v))
                    {
                        radius = MmToMeters(v);
                        // A radius means nothing without its unit, and MmToMeters
                        // destroys that, so the raw value is kept for the error.
                        rawMagnitude = v;
                        radiusKey = name;
                    }
                }
                else if (radius is null && RadiusNeutralAliases.Contains(name))
                {
                    // Only the magnitude is kept here; the conversion waits until the unit hint is
                    // known. A second neutral key overwrites the first.
                    if (item.Value.TryReadDouble(out var v))
                    {
                        rawMagnitude = v;
                        radiusKey = name;
                    }
                }
                else if (radius is null && RadiusMetersAliases.Contains(name))
                {
                    // These keys are already in metres and are stored as they are.
                    if (item.Value.TryReadDouble(out var v))
                    {
                        radius = v;
                        rawMagnitude = v;
                        radiusKey = name;
                    }
                }
                else if (startRadius is null && StartRadiusMmAliases.Contains(name))
                {
                    if (item.Value.TryReadDouble(out var v))
                        startRadius = MmToMeters(v);
                }
                else if (endRadius is null && EndRadiusMmAliases.Contains(name))
                {
                    if (item.Value.TryReadDouble(out var v))
                        endRadius = MmToMeters(v);
                }
                else if (FilletTypeAliases.Contains(name))
                {
                    // No null guard: the last readable type key wins. An unreadable value keeps
                    // the type set before.
                    if (item.Value.TryReadIdentifier(out var s))
                        fType = ParseFilletType(s);
                }
                else if (TangentPropAliases.Contains(name))
                {
                    if (item.Value.TryReadBool(out var b))
                        tangentProp = b;
                }
                else if (componentPath is null && ComponentPathReader.IsKey(name))
                {
                    // The first component-path key wins; later ones fall through and are ignored.
                    componentPath = ComponentPathReader.Read(item.Value);
                }
                else if (SelectSimilarAliases.Contains(name))
                {
                    if (item.Value.TryReadBool(out var b))
                        selectSimilarEdges = b;
                }
                else if (EdgePidsAliases.Contains(name))
                {
                    // Accept either a JSON array of strings OR a bare string (yielding
                    // a single-element list). Agents commonly send a scalar.
                    if (item.Value.ValueKind == JsonValueKind.Array)
                    {
                        // Array elements that are not strings, and blank strings, are skipped
                        // silently. Several edge-pid keys add to one list, and duplicates are
                        // kept.
                        foreach (var el in item.Value.EnumerateArray())
                        {
                            if (el.ValueKind != JsonValueKind.String) continue;
                            var s = el.GetString();
                            if (s is not null && !string.IsNullOrWhiteSpace(s))
                                edgePids.Add(s);
                        }
                    }
                    else if (item.Value.TryReadIdentifier(out var s) && !string.IsNullOrWhiteSpace(s))
                    {
                        edgePids.Add(s);
                    }
                }
                else if (edgeSelector is null && EdgeSelectorAliases.Contains(name))
                {
                    // The first non-blank selector wins and is trimmed. A later selector key is
                    // ignored.
                    if (item.Value.TryReadIdentifier(out var s) && !string.IsNullOrWhiteSpace(s))
                        edgeSelector = s.Trim();
                }
                else if (FacePidsAliases.Contains(name))
                {
                    if (item.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in item.Value.EnumerateArray())
                        {
                            if (el.ValueKind != JsonValueKind.String) continue;
                            var s = el.GetString();
                            if (s is not null && !string.IsNullOrWhiteSpace(s))
                                facePids.Add(s);
                        }
                    }
                    else if (item.Value.TryReadIdentifier(out var s) && !string.IsNullOrWhiteSpace(s))
                    {
                        facePids.Add(s);
                    }
                }
            }

            // Fold a neutral-unit radius in now the whole object is read: the
            // hint applies no matter which key it appeared before.
            if (radius is null && rawMagnitude is double neutral)
            {
                // Converts with the hinted unit, which is null when no hint was given. Under unit
                // "in", radius 3.2 becomes 0.08128 m.
                radius = NamedMagnitude.NeutralToMeters(neutral, hintedUnit);
                rawMagnitude = neutral;
            }

            // Rejects a variable request when the type resolves to Variable, or when both start
            // and end radii are given with no radius. If a radius is also given, start and end are
            // dropped and a constant fillet proceeds.
            if (fType == FilletCreateType.Variable || (startRadius is not null && endRadius is not null && radius is null))
                return (null, OperationResult.ValidationFailed(
                    "VELLAFEN cannot create variable-radius fillets. Every documented API path was measured to " +
                    "return no feature — CreateDefinition(swFmVarFillet) yields nothing, and FeatureFillet3 with Ftyp=1 returns Nothing in every argument shape — " +
                    "while a constant fillet on the same edge builds. This is NOT a radius problem, and no macro reaches a path the API itself declines. " +
                    "create_fillet CAN build constant-radius edge fillets (filletType='constant', radiusMm=N), face fillets " +
                    "(filletType='face') and full-round fillets (filletType='fullround'). Use filletType='constant' and tell the user " +
                    "the start-to-end taper was not applied."));

            // Reached when no radius key held a readable number, including the case of one start
            // or end radius given on its own.
            if (radius is null)
                return (null, OperationResult.PreconditionFailed(
                    "create_fillet requires radiusMm (fillet radius in millimetres, e.g. radiusMm=5 for 5 mm).",
                    "Example: create_fillet(radiusMm=5)  // 5 mm constant fillet"));

            // Reject non-positive radii before the feature is built.
            if (radius.Value <= 0)
            {
                // Shows the number as the caller wrote it, in invariant culture. For example,
                // radius=-2 reports "got -2 via 'radius'", not a metre value.
                var n = radiusKey is not null ? rawMagnitude?.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
                var shown = n ?? "?";
                return (null, OperationResult.PreconditionFailed(
                    $"Radius must be greater than zero (got {shown} via '{radiusKey}').",
                    "Provide a positive radius in millimetres (e.g. radiusMm=5)."));
            }

            // The limit is 1 m. radiusMm=5000 (5 m) is rejected, as is radiusMeters=5.
            if (radius.Value > 1d)
                return (null, OperationResult.PreconditionFailed(
                    $"Radius {radius.Value} m is implausibly large (via '{radiusKey}'). " +
                    "Bare aliases (radius/r/value) are millimetres — use radiusMm=N.",
                    "Example: 5 mm → radiusMm=5 (or radius=5). Not radius=5000 or radiusMeters=5."));
            // The lower limit comes from FeatureSizeLimits. A bare radius=0.005 is read as
            // millimetres and lands here.
            if (FeatureSizeLimits.IsUnbuildablySmall(radius.Value))
                return (null, OperationResult.PreconditionFailed(
                    $"Radius {radius.Value} m is implausibly small (via '{radiusKey}').",
                    "Bare aliases (radius/r/value) are MILLIMETRES, so radius=0.005 is a five micron fillet, not 5 mm. " +
                    "Use radiusMm=5, or radiusMeters=0.005 if you really meant metres."));

            // The reference lists may be empty. Checking that some edge or face was named is left
            // to the code that runs the spec.
            return (new FilletCreateSpec
            {
                RadiusMeters = radius.Value,
                FilletType = fType,
                TangentPropagation = tangentProp,
                ComponentPath = componentPath,
                SelectSimilarEdges = selectSimilarEdges,
                EdgeSelector = edgeSelector,
                EdgePids = edgePids,
                FacePids = facePids
            }, null);
        }
    }

    /// <summary>
    /// Exact names are matched first. Anything else is tested by substring in the order full round,
    /// then variable, then face, and defaults to Constant. For example, "variable_radius" gives
    /// Variable, "face_blend" gives Face and "chamfer" gives Constant.
    /// </summary>
    private static FilletCreateType ParseFilletType(string s)
    {
        var lower = s.Trim().ToLowerInvariant();
        return lower switch
        {
            "constant" => FilletCreateType.Constant,
            "variable" => FilletCreateType.Variable,
            "var" => FilletCreateType.Variable,
            "face" => FilletCreateType.Face,
            "fullround" => FilletCreateType.FullRound,
            "full" => FilletCreateType.FullRound,
            _ => lower.Contains("fullround") || lower.Contains("full round") || lower.Contains("full_round")
                ? FilletCreateType.FullRound
                : lower.Contains("variable")
                    ? FilletCreateType.Variable
                    : lower.Contains("face")
                        ? FilletCreateType.Face
                        : FilletCreateType.Constant,
        };
    }
}
