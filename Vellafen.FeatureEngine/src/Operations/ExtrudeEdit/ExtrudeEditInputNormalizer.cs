using System.Collections.Frozen;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ExtrudeEdit;

public static class ExtrudeEditInputNormalizer
{
    /// <summary>
    /// Returns exactly one of spec or error; the error is always non-null when the spec is null.
    /// </summary>
    public static (ExtrudeEditSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                $"{ExtrudeEditToolNames.Primary} requires a JSON input object. Required: featureName (string), depthMm (number)."));

        if (!ToolInputDocument.TryParse(inputJson, ExtrudeEditToolNames.Primary, out var document, out var parseError))
            return (null, parseError);

        using (document)
        {
            JsonElement r = document.RootElement;

            var (relative, relativeError) = RelativeMagnitudeReader.Read(r, ExtrudeEditToolNames.Primary);
            if (relativeError is not null)
                return (null, OperationResult.ValidationFailed(relativeError));
            // Only a scale factor becomes a relative change here; the reader's deltaMm is handled
            // separately as an additive delta.
            var rel = relative.ScaleFactor is { } factor
                ? new RelativeMagnitude(factor, null) // legacy alias → a proportional scale factor
                : RelativeMagnitude.None;

            // deltaMm from the relative reader, converted to metres.
            double? depthDeltaMeters = relative.DeltaMm is { } dMm
                ? UnitConvert.MmToMeters(dMm)
                : null;
            // These are filled by the key loop below; when a key family appears twice, the later
            // property overwrites the earlier one.
            double? depthMm = null;
            double? depthMeters = null;
            double? depthRaw = null;
            double? depth2Mm = null;
            double? depth2Meters = null;
            double? depthSpecificDeltaMm = null;
            double? deltaMeters = null;
            double? deltaRaw = null;

            string? featureName = null;
            string? explicitUnitHint = null;
            // With no direction key the edit targets the positive face.
            bool forward = true;
            var unmapped = default(UnmappedChoice);
            bool flipDirection = false;
            bool? reversed = null;
            int? endCondition = null;
            string? componentPath = null;

            // Every key the caller supplied.
            foreach (JsonProperty supplied in OptionalJsonValue.SuppliedProperties(r))
            {
                string key = supplied.Name;

                if (FeatureNameKeys.Contains(key))
                {
                    // Trimmed so a name with stray spaces still counts; all-blank names are
                    // refused after the loop.
                    featureName = JsonScalarReader.ReadString(supplied.Value)?.Trim();
                }
                else if (DepthMmKeys.Contains(key))
                {
                    // Length-class: mm → m.
                    if (JsonScalarReader.TryReadSuppliedMagnitude(supplied.Value) is { } v)
                        depthMm = UnitConvert.MmToMeters(v);
                }
                else if (DepthMetersExplicitKeys.Contains(key))
                {
                    // Explicit metres names — honoured as
                    // written, never converted or misread against the session hint.
                    if (JsonScalarReader.TryReadSuppliedMagnitude(supplied.Value) is { } v)
                        depthMeters = v;
                }
                else if (DepthRawKeys.Contains(key))
                {
                    // Bare `depth` keeps its unit-neutral raw semantics (unchanged).
                    if (JsonScalarReader.TryReadSuppliedMagnitude(supplied.Value) is { } v)
                        depthRaw = v;
                }
                else if (Depth2MmKeys.Contains(key))
                {
                    // Converted to metres on read, so the "Mm" in the variable names means "came
                    // from an mm key", not the unit held.
                    if (JsonScalarReader.TryReadSuppliedMagnitude(supplied.Value) is { } v)
                        depth2Mm = UnitConvert.MmToMeters(v);
                }
                else if (Depth2MetersKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(supplied.Value) is { } v)
                        depth2Meters = v;
                }
                else if (DepthSpecificDeltaMmKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(supplied.Value) is { } v)
                        depthSpecificDeltaMm = UnitConvert.MmToMeters(v);
                }
                else if (DecreaseMmKeys.Contains(key))
                {
                    // The sign comes from the key, not the value: decreaseBy 5 and decreaseBy -5
                    // both give -0.005 m.
                    if (JsonScalarReader.TryReadSuppliedMagnitude(supplied.Value) is { } v)
                        depthSpecificDeltaMm = -Math.Abs(UnitConvert.MmToMeters(v));
                }
                else if (IncreaseMmKeys.Contains(key))
                {
                    // Likewise always positive: increaseBy -5 gives +0.005 m.
                    if (JsonScalarReader.TryReadSuppliedMagnitude(supplied.Value) is { } v)
                        depthSpecificDeltaMm = Math.Abs(UnitConvert.MmToMeters(v));
                }
                else if (DeltaMetersKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(supplied.Value) is { } v)
                        deltaMeters = v;
                }
                else if (DeltaRawKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(supplied.Value) is { } v)
                        deltaRaw = v;
                }
                else if (LinearUnits.IsHintKey(key))
                {
                    // A non-string hint is stored as null, which the unit parser after the loop
                    // treats as no hint.
                    explicitUnitHint = supplied.Value.ValueKind == JsonValueKind.String
                        ? supplied.Value.GetString()?.ToLowerInvariant() : null;
                }
                // direction — tri-state: accepted forms resolve, UNPARSEABLE forms refuse, silence
                // means the positive face. Unrecognised forms FAIL CLOSED via UnmappedChoice.
                else if (DirectionKeys.Contains(key))
                {
                    // A value that is neither accepted nor refused here is only noted; the refusal
                    // happens after the loop so every key is seen first.
                    if (ResolveDirection(supplied.Value) is { } forwardAnswer)
                        forward = forwardAnswer;
                    else
                        unmapped.Note(key, supplied.Value);
                }
                // Explicit reversed flag, read as a boolean.
                else if (ReversedKeys.Contains(key))
                {
                    // An unreadable value leaves reversed null, as if the key were absent.
                    reversed = TryReadBool(supplied.Value);
                }
                // flipDirection is an ABSOLUTE assertion ("the shaft boss points the other
                // way") and survives as boolean.
                else if (FlipDirectionKeys.Contains(key))
                {
                    // Unreadable values fall back to false rather than refusing.
                    flipDirection = TryReadBool(supplied.Value) ?? false;
                }
                else if (EndConditionKeys.Contains(key))
                {
                    int endCondCode;
                    if (JsonScalarReader.TryReadDouble(supplied.Value) is { } numEndCond)
                    {
                        // Numeric codes are truncated, so 1.9 becomes 1; the applicability check
                        // below still gates the result.
                        endCondCode = (int)numEndCond;
                    }
                    else
                    {
                        // A non-string, non-number value reads as empty, which matches nothing and
                        // is refused.
                        string endCondStr = JsonScalarReader.ReadString(supplied.Value) ?? "";
                        if (ParseEndConditionString(endCondStr) is { } parsedCond)
                            endCondCode = parsedCond;
                        else
                            return (null, OperationResult.PreconditionFailed(
                                $"'endCondition' value '{endCondStr}' is not recognised. " +
                                $"Accepted: {ApplicableEndConditionList}.", ""));
                    }
                    // Both numeric and word forms pass through the same applicability check, so
                    // "upToSurface" parses but is still refused.
                    if (ValidateEndConditionApplicable(endCondCode) is { } endCondError)
                        return (null, endCondError);
                    endCondition = endCondCode;
                }
                else if (ComponentPathReader.IsKey(key))
                {
                    componentPath = ComponentPathReader.Read(supplied.Value);
                }
            }

            // Refuse LOUDLY at the boundary when the direction choice is not part of our vocabulary
            // — storing it would have let the dispatcher log "ok" while exercising no
            // control at all.
            if (unmapped.WasSent)
                return (null, unmapped.Refusal(ExtrudeEditToolNames.Primary, ExtrudeDirectionVocabulary.Accepted));

            // A null hint parses successfully with a null unit, meaning millimetres downstream.
            if (!LinearUnits.TryParse(explicitUnitHint, out LinearUnit? inputUnit))
                return (null, OperationResult.ValidationFailed(
                    $"{ExtrudeEditToolNames.Primary} received an unrecognized unit '{explicitUnitHint}'. " +
                    $"Supported linear units: {LinearUnits.SupportedHints}. Bare values with no unit are millimetres."));

            // Combines the mm, metres and raw depth readings; the raw one is interpreted in the
            // hinted unit.
            var extrudedDepthMeters = ResolveDepth(depthMm, depthMeters, depthRaw, inputUnit);
            // When both depth2 spellings are present, the mm form wins.
            var extrudedDepth2Meters = depth2Mm.HasValue ? depth2Mm : depth2Meters;
            // Family-specific exact delta wins over the generic alias merge. This keeps
            // open-form alias coverage while preventing accidental cross-family changes.

            // Additive depth change, in priority order: family-specific keys, deltaMm,
            // metres keys, then bare keys in the hinted unit (millimetres by default).
            double? deltaDepth;

            // Example: increaseBy=5 with delta=2 gives +0.005 m; the bare delta is ignored.
            if (depthSpecificDeltaMm.HasValue)
                deltaDepth = depthSpecificDeltaMm;
            else if (depthDeltaMeters.HasValue)
                deltaDepth = depthDeltaMeters;
            else if (deltaMeters.HasValue)
                deltaDepth = deltaMeters.Value;
            else if (deltaRaw is { } unhintedDelta)
                deltaDepth = inputUnit is null ? UnitConvert.MmToMeters(unhintedDelta) : LinearUnits.ToMeters(unhintedDelta, inputUnit.Value);
            else
                deltaDepth = null;

            bool isDelta = deltaDepth.HasValue;
            if (string.IsNullOrWhiteSpace(featureName))
                return (null, OperationResult.PreconditionFailed(
                    $"{ExtrudeEditToolNames.Primary} requires 'featureName'. Provide the exact name of the Boss-Extrude or Cut-Extrude feature (e.g. 'Boss-Extrude1'). Use list_features() to discover feature names.", ""));

            // Flip or reversal returns before any depth or relative value is checked, so those
            // values are dropped without error.
            if (flipDirection || reversed is not null)
            {
                // Reversal alone -- no depth change needed.
                return (new ExtrudeEditSpec
                {
                    FeatureName = featureName,
                    FlipDirection = flipDirection,
                    Reversed = reversed,
                    Forward = forward,
                    EndCondition = endCondition,
                    ComponentPath = componentPath,
                }, null);
            }

            // A relative fraction given TOGETHER with an absolute delta is ambiguous —
            // refuse rather than silently pick one.
            if (rel.IsSpecified && isDelta)
                return (null, OperationResult.ValidationFailed(
                    $"{ExtrudeEditToolNames.Primary} received both a relative scale and a millimetre delta. " +
                    $"Pass exactly one: reduceByPercent/increaseByPercent/percentDelta/scaleBy (proportional) " +
                    $"OR deltaMm (additive)."));

            // Carrying a relative change is a mode of its own alongside absolute / delta / end-condition.
            if (rel.IsSpecified)
            {
                // Refuse the ambiguous mix of a proportional change WITH an absolute depth,
                // rather than letting one silently win.
                if (extrudedDepthMeters is not null || extrudedDepth2Meters is not null)
                    return (null, OperationResult.ValidationFailed(
                        $"{ExtrudeEditToolNames.Primary} received BOTH an absolute depth and a relative change. " +
                        $"Pass exactly one: depthMm/depth2Mm (absolute) OR reduceByPercent/increaseByPercent/percentDelta/scaleBy (relative)."));

                // A relative spec carries no absolute depth or delta; the executor derives the new
                // depth from the feature's current one.
                return (new ExtrudeEditSpec
                {
                    FeatureName = featureName,
                    Relative = rel,
                    Forward = forward,
                    EndCondition = endCondition,
                    ComponentPath = componentPath,
                }, null);
            }

            // Reached only without relative input, so delta and scale never coexist in a spec.
            if (isDelta)
            {
                // Sanity: deltas beyond 10 m are almost certainly a wrong-unit mistake.
                if (Math.Abs(deltaDepth!.Value) > 10.0)
                    return (null, OperationResult.PreconditionFailed(
                        $"Delta {UnitConvert.MetersToMm(deltaDepth.Value):F0} mm seems too large. " +
                        $"If you meant millimetres, use 'deltaMm' instead of 'delta' or 'by'.", ""));

                // Any absolute depth supplied alongside the delta is dropped; the delta takes
                // precedence.
                return (new ExtrudeEditSpec
                {
                    FeatureName = featureName,
                    IsDelta = true, DeltaDepthMeters = deltaDepth!.Value,
                    Forward = forward,
                    EndCondition = endCondition,
                    ComponentPath = componentPath,
                }, null);
            }

            // End-condition edit alone (symmetrical, blind, throughAll) — no depth required.
            if (endCondition.HasValue && extrudedDepthMeters is null && extrudedDepth2Meters is null)
                return (new ExtrudeEditSpec
                {
                    FeatureName = featureName,
                    EndCondition = endCondition,
                    Forward = forward,
                    ComponentPath = componentPath,
                }, null);

            // With no depth, delta, relative, flip or end condition there is nothing to change.
            if (extrudedDepthMeters is null && extrudedDepth2Meters is null)
                return (null, OperationResult.PreconditionFailed(
                    $"{ExtrudeEditToolNames.Primary} requires one of: " +
                    $"'depthMm' (absolute target depth in mm), " +
                    $"'deltaMm' (signed change in mm, e.g. +10 to make deeper by 10 mm), " +
                    $"'endCondition' (e.g. 'throughAll' to switch end condition), " +
                    $"or 'flipDirection=true'. " +
                    $"Example: {ExtrudeEditToolNames.Primary}(featureName='Cut-Extrude1', depthMm=30). " +
                    $"For a relative change: {ExtrudeEditToolNames.Primary}(featureName='Cut-Extrude1', deltaMm=10). " +
                    $"For through-all: {ExtrudeEditToolNames.Primary}(featureName='Cut-Extrude1', endCondition='throughAll').",
                    ""));

            // Zero is refused as well as negatives; the message shows mm to four decimals so tiny
            // values are visible.
            if (extrudedDepthMeters is { } dp1 && dp1 <= 0)
                return (null, OperationResult.PreconditionFailed(
                    $"'depthMm' must be positive. Received: {UnitConvert.MetersToMm(dp1):F4} mm. " +
                    $"Extrude depth must be greater than zero.", ""));

            // Sanity ceiling: depths beyond 10 m are almost certainly a wrong-unit mistake.
            if (extrudedDepthMeters is { } dp2 && dp2 > 10.0)
                return (null, OperationResult.PreconditionFailed(
                    $"Computed depth {dp2:F3} m " +
                    $"({UnitConvert.MetersToMm(dp2):F0} mm) seems too large. " +
                    $"If the value is in mm, use 'depthMm' instead of 'depth' or 'value'.", ""));

            // Same rules for the second depth: strictly positive and at most 10 m.
            if (extrudedDepth2Meters is { } d2neg && d2neg <= 0)
                return (null, OperationResult.PreconditionFailed(
                    $"'depth2Mm' must be positive. Received: {UnitConvert.MetersToMm(d2neg):F4} mm.", ""));

            if (extrudedDepth2Meters is { } d2 && d2 > 10.0)
                return (null, OperationResult.PreconditionFailed(
                    $"Computed depth2 {d2:F3} m " +
                    $"({UnitConvert.MetersToMm(d2):F0} mm) seems too large. " +
                    $"Use 'depth2Mm' in millimetres.", ""));

            // An unset depth is written as 0; the checks above guarantee at least one depth is
            // positive.
            return (new ExtrudeEditSpec
            {
                FeatureName = featureName,
                DepthMeters = extrudedDepthMeters ?? 0,
                Depth2Meters = extrudedDepth2Meters ?? 0,
                Forward = forward,
                EndCondition = endCondition,
                ComponentPath = componentPath,
            }, null);
        }
    }

    /// <summary>
    /// Argument order differs from the shared resolver's (mm, raw, metres); keep the mapping when
    /// editing.
    /// </summary>
    static double? ResolveDepth(double? fromMm, double? fromMeters, double? fromRaw, LinearUnit? hintUnit)
    {
        return NamedMagnitude.ResolveMeters(fromMm, fromRaw, fromMeters, hintUnit);
    }

    /// <summary>
    /// Resolves the three-state direction answer for edit_extrude: true means the
    /// positive face, false the reverse face, and null is NOT OUR STATE TO GUESS ->
    /// the caller must refuse the unmapped value loudly. Word tokens delegate to the shared
    /// <see cref="ExtrudeDirectionVocabulary"/>; bare numeric codes are a PARALLEL decision:
    /// 1 is the positive face, 2 the reverse face; any other integer -> null
    /// (data fields, hints, face ids) and is refused instead of slipping through as "positive".
    /// </summary>
    static bool? ResolveDirection(JsonElement el)
    {
        // Booleans map straight: true is the positive face.
        if (el.ValueKind == JsonValueKind.True) return true;
        if (el.ValueKind == JsonValueKind.False) return false;
        // Non-integer numbers such as 1.5 fail TryGetInt32 and fall through to the word reader,
        // which sees no string.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int iVal))
            return iVal is 1 or 2 ? iVal == 1 : null;
        return ExtrudeDirectionVocabulary.Read(JsonScalarReader.ReadString(el) ?? "");
    }

    /// <summary>
    /// Returns null for anything unrecognised, letting each caller choose its own fallback.
    /// </summary>
    static bool? TryReadBool(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.True) return true;
        if (el.ValueKind == JsonValueKind.False) return false;
        if (el.ValueKind == JsonValueKind.String)
        {
            // Not null for a String kind value, so the null-forgiving operator holds.
            string s = el.GetString()!.ToLowerInvariant();
            if (s is "true" or "1" or "yes") return true;
            if (s is "false" or "0" or "no") return false;
        }
        // Any non-zero integer is true, unlike direction codes where only 1 and 2 count.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int i)) return i != 0;
        return null;
    }

    /// <summary>Feature-name keys: the shared spellings plus boss/cut/extrude names.</summary>
    static readonly FrozenSet<string> FeatureNameKeys =
        FeatureNameReader.Extend(new[] { "bossName", "boss_name", "cutName", "cut_name", "extrudeName", "extrude_name" });

    /// <summary>Depth length-class keys, mm tier.</summary>
    static readonly HashSet<string> DepthMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        // Absolute depth
        "depthMm", "depth_mm", "depthmm",
        "heightMm", "height_mm", "heightmm",
        "thicknessMm", "thickness_mm", "thicknessmm",
        "valueMm", "value_mm", "valuemm",
        "newDepthMm", "newdepthmm", "newHeightMm", "newheightmm",
        "toMm", "to_mm", "tomm",
        "targetMm", "target_mm", "targetmm",
        "targetDepthMm", "targetdepthmm",
        "newMm", "new_mm", "newmm",
        "depth1Mm", "depth1_mm", "depth1mm",
        "dir1DepthMm", "dir1_depth_mm",
        "direction1Mm", "direction1DepthMm",
    };

    /// <summary>Depth length-class keys, SI tier.</summary>
    static readonly HashSet<string> DepthMetersExplicitKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "depthMeters", "depth_meters", "depthmeters",
        "heightMeters", "height_meters", "heightmeters",
        "depthM", "heightM",
        "valueMeters", "value_meters",
    };

    /// <summary>Bare depth-family spellings are DATA -> raw unit-neutral semantics,
    /// deliberately outside the per-key unit contract:
    /// the caller's tool-level unit hint still applies to them.</summary>
    static readonly HashSet<string> DepthRawKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "newDepth", "newHeight", "newValue", "value",
        "depth", "height", "thickness",
    };

    /// <summary>Depth2 length-class keys, mm tier.</summary>
    static readonly HashSet<string> Depth2MmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "depth2Mm", "depth2_mm", "depth2mm",
        "depth2", "dir2DepthMm", "dir2_depth_mm",
        "direction2Mm", "direction2DepthMm",
        "d2Mm", "d2_mm", "depth_d2", "d2depth", "d2Depth",
    };

    /// <summary>Depth2 length-class keys, SI tier.</summary>
    static readonly HashSet<string> Depth2MetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "depth2Meters", "depth2M",
        "dir2DepthMeters", "direction2Meters",
    };

    /// <summary>Depth-specific delta length-class keys, mm tier.</summary>
    static readonly HashSet<string> DepthSpecificDeltaMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "deltaDepthMm", "deltadepthmm",
        "deltaHeightMm", "deltaheightmm",
        "changeBy", "change_by",
        "addMm", "add_mm", "by_mm",
    };

    /// <summary>Sign-encoded relative-delta keys.</summary>
    /// <remarks>decreaseBy/reduceBy/shrinkBy -> shallower (-|v|); increaseBy/deeperBy/extendBy ->
    /// (+|v|).</remarks>
    static readonly HashSet<string> DecreaseMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "decreaseBy","decrease_by","decreaseByMm","decreasebymm","reduceBy","reduce_by","reduceByMm","shallowerBy","shorterBy","shrinkBy",
    };
    static readonly HashSet<string> IncreaseMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "increaseBy","increase_by","increaseByMm","increasebymm","deeperBy","tallerBy","growBy","extendBy",
    };
    /// <summary>Delta length-class keys, SI tier (metres).</summary>
    static readonly HashSet<string> DeltaMetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "deltaMeters", "deltaM",
        "deltaDepthMeters", "deltaDepthM",
    };
    /// <summary>Bare delta spellings are DATA -> raw unit-neutral semantics: the
    /// caller's unit hint applies, millimetres when none is given.</summary>
    static readonly HashSet<string> DeltaRawKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "delta", "by",          // simple spellings
        "changeAmount","change_amount", // longer form used by some MCP callers
    };

    /// <summary>
    /// The single letter "d" is accepted as a direction key, so it cannot be reused for another
    /// field.
    /// </summary>
    static readonly HashSet<string> DirectionKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "direction","dir","d","directionIndex",
    };

    /// <summary>
    /// Kept apart from flip keys: a reversed value of false still takes the reversal-only path.
    /// </summary>
    static readonly HashSet<string> ReversedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "reversed","isReversed","is_reversed",
        "directionReversed","direction_reversed",
    };

    /// <summary>Key set is drawn from InputAliases.</summary>
    static readonly IReadOnlySet<string> FlipDirectionKeys = InputAliases.FlipDirection;

    /// <summary>
    /// Comparison ignores case, so the listed lower-case variants only add clarity.
    /// </summary>
    static readonly HashSet<string> EndConditionKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "endCondition","end_condition","endcondition","endCond","end_cond","endcond",
        "endType","end_type","terminationType","termination",
        "changeEndCondition","change_end_condition","setEndCondition","set_end_condition",
    };

    /// <summary>End conditions <c>edit_extrude</c> can apply:
    /// reference-free only — Blind / ThroughAll / ThroughNext / MidPlane. Up-To-Surface/Vertex/
    /// Offset-From would need a reference the tool cannot select.</summary>
    static readonly int[] ApplicableEndConditionCodes =
    {
        (int)swEndConditions_e.swEndCondBlind,
        (int)swEndConditions_e.swEndCondThroughAll,
        (int)swEndConditions_e.swEndCondThroughNext,
        (int)swEndConditions_e.swEndCondMidPlane,
    };

    /// <summary>
    /// Set form for lookups; the array keeps the order used in refusal text.
    /// </summary>
    static readonly HashSet<int> ApplicableEndConditions = new(ApplicableEndConditionCodes);

    /// <summary>Names and codes of the applicable end conditions — for refusal text.</summary>
    static readonly string ApplicableEndConditionList = string.Join(", ",
        ApplicableEndConditionCodes.Select(c => $"{SwEndCondition.Name(c)} ({c})"));

    /// <summary>
    /// Digit strings map by this table, not by enum value, so "4" and a numeric 4 can resolve to
    /// different conditions.
    /// </summary>
    static int? ParseEndConditionString(string raw) => raw.ToLowerInvariant().Trim() switch
    {
        "blind" or "swendcondblind" or "0"
            => (int)swEndConditions_e.swEndCondBlind,
        "throughall" or "through-all" or "through_all" or "throughtall" or "throughallcut" or "1"
            => (int)swEndConditions_e.swEndCondThroughAll,
        "throughnext" or "through-next" or "through_next" or "2"
            => (int)swEndConditions_e.swEndCondThroughNext,
        "uptosurface" or "up-to-surface" or "up_to_surface" or "4"
            => (int)swEndConditions_e.swEndCondUpToSurface,
        "symmetrical" or "midplane" or "mid-plane" or "mid_plane" or "symmetric" or "6"
            => (int)swEndConditions_e.swEndCondMidPlane,
        _ => null,
    };

    /// <summary>
    /// Refuses an <c>endCondition</c> value naming an entity-referencing condition (upToVertex /
    /// upToBody / offsetFromSurface ...) — kept as the explicit refusal that points at the right
    /// escape hatch rather than silently having nothing to do.
    /// </summary>
    static OperationResult? ValidateEndConditionApplicable(int code)
    {
        // Anything outside the four reference-free conditions is refused, including codes this
        // parser itself produces.
        if (ApplicableEndConditions.Contains(code))
            return null;

        // Name a condition we really do decode as needing an entity; everything else is simply
        // not one the tool performs.
        string why = SwEndCondition.NamesAnEntity(code)
            ? "needs a reference (a face, vertex, or body) that edit_extrude cannot select"
            : "is not an end condition edit_extrude can apply";

        // The second argument carries the suggested alternative, separate from the refusal text.
        return OperationResult.PreconditionFailed(
            $"endCondition '{SwEndCondition.Name(code)}' (code {code}) {why}, so it cannot be applied here. " +
            $"{ExtrudeEditToolNames.Primary} only supports reference-free end conditions: {ApplicableEndConditionList}.",
            "To terminate at a face/vertex/body, edit the feature in SolidWorks or recreate it (e.g. create_cut_extrude with endCondition='upToSurface' + targetFacePid). Otherwise use endCondition='blind' with a depth, or endCondition='throughAll'.");
    }
}
