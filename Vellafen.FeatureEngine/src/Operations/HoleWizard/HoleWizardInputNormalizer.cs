/*
 * Turns the JSON input of the create_hole_wizard tool into a HoleWizardSpec or an OperationResult
 * failure, and each return carries exactly one of the two. Parse walks each supplied property once
 * and matches its name against case-insensitive alias sets; most slots keep the first value that
 * reads, while flat position keys keep the last. After the loop it fills the face and component
 * from any target reference, then checks, in a fixed order, the target face, unrecognised family,
 * standard or end condition, required fields, blind depth, depth unit hint, and depth and position
 * plausibility. Depths and positions are carried in metres: millimetre keys are converted as they
 * are read, and an inline position list gives its first point as the main position and the rest as
 * extra positions. The private helpers parse position arrays, single points and the two enums.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using LinearUnit = Vellafen.FeatureEngine.Base.LinearUnit;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Validates and normalizes create_hole_wizard tool input (JSON → HoleWizardSpec).
/// </summary>
public static class HoleWizardInputNormalizer
{
    /// <summary>
    /// The getter reads FacePidKeys at call time, so it sees that field although it is declared
    /// further down. It returns the face PID aliases only, whereas EntityInputAliases also holds
    /// the selector keys, and can read both sets only because static initializers run in
    /// declaration order and both are declared before it.
    /// </summary>
    public static IReadOnlyCollection<string> EntityIdentityAliases => FacePidKeys;

    /// <summary>
    /// Returns exactly one non-null member: a spec on success, or the failure from the first check
    /// that fails. The checks after the loop run in a fixed order, so when several things are wrong
    /// only the earliest is reported; a missing face, for example, is reported even if holeFamily
    /// was also unrecognised.
    /// </summary>
    public static (HoleWizardSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        // Whitespace-only input is refused with a validation failure before any JSON parsing is
        // tried.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "create_hole_wizard received empty input. Required: facePid, holeFamily, size, endCondition."));
        }

        // Malformed JSON comes back as the error built by ToolInputDocument, not as an exception;
        // the using block below disposes the document.
        if (!ToolInputDocument.TryParse(inputJson, "create_hole_wizard", out var doc, out var docError))
            return (null, docError!);
        using (doc)
        {
            var root = doc.RootElement;

            // Every slot starts null so the loop can tell "not yet supplied" from a value. Most
            // branches test their slot for null, so the first alias that yields a value wins and
            // later aliases for the same slot are skipped.
            string? facePid = null;
            string? faceSelector = null;
            HoleFamily? holeFamily = null;
            int? standardIndex = null;
            int? fastenerTypeIndex = null;
            string? size = null;
            HoleEndCondition? endCondition = null;
            double? depthM = null;
            string? depthUnitHint = null;
            // The flat positions default to 0.0, so positionSupplied is the only record of whether
            // a position key actually produced a number.
            double positionX = 0.0;
            double positionY = 0.0;
            var positionSupplied = false;
            List<SketchPointM>? positions = null;

            // The placement anchor stays at the face centre unless an anchor key is supplied.
            var positionRef = PlacementDatum.FaceCenter;

            string? componentPath = null;
            string? magnitudeKey = null;
            // These record a key whose value could not be mapped to a known family, standard or
            // end condition. The refusal comes only after the loop, once the face check has
            // passed.
            UnmappedChoice unknownFamily = default, unknownStandard = default, unknownEndCondition = default;
            // The depth number as typed, kept so a later depthUnit hint can convert it again and
            // so messages can echo it.
            double? rawDepthInput = null;
            CadTargetRef? targetRef = null;

            // Only supplied properties are visited, in document order. Each iteration stops at its
            // first matching branch, so a key is handled by at most one branch, in the order the
            // branches appear.
            foreach (var prop in OptionalJsonValue.SuppliedProperties(root))
            {
                var key = prop.Name;

                // This test runs before every other branch, so a key classified as a model-space
                // coordinate is refused even if it also appears in an alias set below.
                if (InPlaneOffsetInput.IsModelSpaceCoordinate(key,
                        JsonScalarReader.TryReadSuppliedMagnitude(prop.Value)))
                {
                    return (null, InPlaneOffsetInput.Refusal(VerbNames.CreateHoleWizard, key, "input"));
                }

                // A `targetRef`/`target` value may stand in for (or accompany) the
                // flat PID strings; it is parsed once and later fills whichever of
                // facePid / componentPath the flat keys did not supply.
                if (targetRef is null
                    && (key.Equals("targetRef", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("target", StringComparison.OrdinalIgnoreCase)))
                {
                    // Only the first target key is parsed. A malformed reference refuses the whole
                    // request at once instead of falling back to the flat keys.
                    if (!CadTargetRef.TryParse(prop.Value, out targetRef!, out var targetRefError))
                        return (null, targetRefError);
                    continue;
                }

                // If the value is not a readable identifier or is blank, facePid stays null and a
                // later face PID alias can still supply it.
                if (facePid is null && FacePidKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var pid) &&
                        !string.IsNullOrWhiteSpace(pid))
                    {
                        facePid = pid.Trim();
                    }
                    continue;
                }

                if (faceSelector is null && FaceSelectorKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var sel) &&
                        !string.IsNullOrWhiteSpace(sel))
                    {
                        faceSelector = sel.Trim();
                    }
                    continue;
                }

                if (holeFamily is null && HoleFamilyKeys.Contains(key))
                {
                    // A failed parse is noted but does not stop the loop. A later family alias can
                    // still fill holeFamily, yet the noted value still causes a refusal after the
                    // loop.
                    holeFamily = ParseHoleFamily(prop.Value);
                    if (holeFamily is null) unknownFamily.Note(key, prop.Value);
                    continue;
                }

                // Index keys and name keys share the standardIndex slot, so whichever first yields
                // a value wins. A non-integer index is dropped with no refusal.
                if (standardIndex is null && StandardIndexKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadInt(prop.Value, out var idx)) standardIndex = idx;
                    continue;
                }

                if (standardIndex is null && StandardNameKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var sName) && !string.IsNullOrWhiteSpace(sName))
                    {
                        // A numeric string such as "8" is used as the index directly, with no
                        // table lookup or range check. Only a non-numeric name goes through the
                        // table, and a name missing from it is noted for refusal.
                        if (int.TryParse(sName, NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out var numIdx))
                        {
                            standardIndex = numIdx;
                        }
                        else if (StandardNameToIndex.TryGetValue(sName.Trim(), out var resolved))
                        {
                            standardIndex = resolved;
                        }
                        else
                        {
                            unknownStandard.Note(key, prop.Value);
                        }
                    }
                    continue;
                }

                if (fastenerTypeIndex is null && FastenerTypeIndexKeys.Contains(key))
                {
                    // A value that does not read as an integer is ignored, and the index later
                    // defaults to 0.
                    if (JsonScalarReader.TryReadInt(prop.Value, out var fastIdx)) fastenerTypeIndex = fastIdx;
                    continue;
                }

                if (size is null && SizeKeys.Contains(key))
                {
                    // The size stays free text: any non-blank identifier is accepted, trimmed,
                    // with no format check.
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var s) && !string.IsNullOrWhiteSpace(s))
                    {
                        size = s.Trim();
                    }
                    continue;
                }

                if (endCondition is null && EndConditionKeys.Contains(key))
                {
                    endCondition = ParseEndCondition(prop.Value);
                    if (endCondition is null) unknownEndCondition.Note(key, prop.Value);
                    continue;
                }

                // Metre and millimetre depth keys share the depthM slot, so the first depth key of
                // either kind wins. The raw number and the key are kept for the unit hint and for
                // messages.
                if (depthM is null && DepthMetersKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var d))
                    {
                        depthM = d;
                        rawDepthInput = d;
                        magnitudeKey = key;
                    }
                    continue;
                }

                if (depthM is null && DepthMillimetersKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var mm))
                    {
                        // Millimetre keys, including the bare "depth", are converted here, so
                        // depthM is in metres after the loop while rawDepthInput keeps the typed
                        // number.
                        depthM = UnitConvert.MmToMeters(mm);
                        rawDepthInput = mm;
                        magnitudeKey = key;
                    }
                    continue;
                }

                // The hint is only stored here; it is checked and applied after the loop.
                if (depthUnitHint is null && LinearUnits.IsHintKey(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var hint)) depthUnitHint = hint;
                    continue;
                }

                // The four flat position branches have no null guard. If an axis is given more
                // than once, the last readable key wins, whether it names metres or millimetres.
                if (PositionXMetersKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var px))
                    {
                        positionX = px;
                        positionSupplied = true;
                    }
                    continue;
                }

                if (PositionXMillimetersKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var mm))
                    {
                        positionX = UnitConvert.MmToMeters(mm);
                        positionSupplied = true;
                    }
                    continue;
                }

                if (PositionYMetersKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var py))
                    {
                        positionY = py;
                        positionSupplied = true;
                    }
                    continue;
                }

                if (PositionYMillimetersKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var mm))
                    {
                        positionY = UnitConvert.MmToMeters(mm);
                        positionSupplied = true;
                    }
                    continue;
                }

                // The first list key wins. A malformed list stops parsing at once with the error
                // from TryParsePositionsArray instead of being skipped.
                if (positions is null && PositionsMillimetersKeys.Contains(key))
                {
                    if (!TryParsePositionsArray(prop.Value, millimeters: true, out positions, out var err))
                        return (null, err);
                    continue;
                }

                if (positions is null && PositionsMetersKeys.Contains(key))
                {
                    if (!TryParsePositionsArray(prop.Value, millimeters: false, out positions, out var err))
                        return (null, err);
                    continue;
                }

                // Anchor keys have no guard, so each one is parsed and the last wins. The result
                // of the identifier read is ignored, and whatever text it produced goes to
                // PlacementAnchor.TryParse; unrecognised text is refused at once.
                if (PlacementAnchor.IsInputKey(key))
                {
                    JsonScalarReader.TryReadIdentifier(prop.Value, out var anchorText);
                    if (!PlacementAnchor.TryParse(anchorText, out var parsedAnchor))
                        return (null, PlacementAnchor.Refusal(
                            VerbNames.CreateHoleWizard, key, anchorText));

                    positionRef = parsedAnchor;
                    continue;
                }

                // The first component path key wins, and this flat value takes priority over any
                // path from the target reference.
                if (componentPath is null && ComponentPathReader.IsKey(key))
                {
                    componentPath = ComponentPathReader.Read(prop.Value);
                    continue;
                }
            }

            // The target reference only fills what the flat keys left unset;
            // an explicit flat PID or component path always wins.
            facePid ??= targetRef?.AssemblyEntityPid;
            componentPath ??= targetRef?.ComponentPath;

            // Runs after the target-reference fill, so an entity PID from targetRef alone
            // satisfies this check.
            if (string.IsNullOrWhiteSpace(facePid) && string.IsNullOrWhiteSpace(faceSelector))
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_hole_wizard requires a target face: pass faceSelector ('top'/'bottom'/'front'/'back'/'left'/'right', +z/-z, or 'largest') to pick it autonomously, or facePid (a persistent face reference from get_selection / get_face_geometry).",
                    resolution: "In an autonomous build pass faceSelector='bottom' (no human selection). Otherwise call get_selection first and pass its pid as facePid."));
            }

            // Unmapped family, standard and end-condition values are refused before the
            // missing-field checks. A value that was sent but not recognised is therefore reported
            // as unrecognised, not as missing.
            if (unknownFamily.WasSent)
                return (null, unknownFamily.Refusal<HoleFamily>(VerbNames.CreateHoleWizard, null));
            if (unknownStandard.WasSent)
                return (null, unknownStandard.Refusal(VerbNames.CreateHoleWizard,
                    StandardNameToIndex.Keys, null));
            if (unknownEndCondition.WasSent)
                return (null, unknownEndCondition.Refusal<HoleEndCondition>(VerbNames.CreateHoleWizard, null));

            if (holeFamily is null)
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_hole_wizard requires 'holeFamily'. Allowed values: Simple, Tap, PipeTap, Counterbore, Countersink, Legacy.",
                    resolution: "Example: holeFamily=\"Tap\" for M-series threads, holeFamily=\"PipeTap\" for NPT/G/Rc."));
            }

            if (string.IsNullOrWhiteSpace(size))
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_hole_wizard requires 'size'. Examples: 'M6x1' (metric tap), '1/4-18 NPT' (pipe tap), 'G1/2' (ISO G), 'Rc1/4' (ISO Rc).",
                    resolution: "Always include the thread series for inch/pipe sizes — bare fractions are tolerated but more reliable when the full callout is supplied."));
            }

            if (endCondition is null)
            {
                return (null, OperationResult.PreconditionFailed(
                    "create_hole_wizard requires 'endCondition'. Allowed values: Blind, ThroughAll.",
                    resolution: "Use Blind with a 'depth' value (millimetres; e.g. depth=15). Use ThroughAll for full through-holes."));
            }

            // Only Blind needs a depth. ThroughAll accepts a missing depth, which becomes 0.0 in
            // the spec; a zero or negative blind depth is refused.
            if (endCondition.Value == HoleEndCondition.Blind)
            {
                if (depthM is null || depthM.Value <= 0.0)
                {
                    return (null, OperationResult.PreconditionFailed(
                        "create_hole_wizard with endCondition=Blind requires a positive 'depth' (millimetres by default; e.g. depth=15).",
                        resolution: "Example: depth=15  // 15 mm   — or — depthM=0.015 for metres"));
                }
            }

            // An optional depthUnit hint names the unit the supplied depth
            // magnitude was written in and re-converts that raw value. The
            // magnitude key is kept so failure messages still name the key
            // that was supplied.
            if (depthM is not null && depthUnitHint is not null)
            {
                // An unrecognised hint is refused whenever a depth and a hint are both present,
                // for either end condition. A parsed unit replaces the unit that the key implied,
                // and the plausibility checks below run on the converted value.
                if (!LinearUnits.TryParse(depthUnitHint, out var hintedUnit))
                    return (null, OperationResult.PreconditionFailed(
                        $"create_hole_wizard does not recognise depthUnit '{depthUnitHint}'.",
                        resolution: $"Supported units: {LinearUnits.SupportedHints}. " +
                                         "Omit depthUnit to use millimetres."));
                if (hintedUnit is not null && rawDepthInput is not null)
                    depthM = LinearUnits.ToMeters(rawDepthInput.Value, hintedUnit.Value);
            }

            // An implausibly large depth is the signature of an
            // m/mm unit confusion (e.g. Depth=50 interpreted as meters
            // instead of millimeters). 1.0 m = 1000 mm is the soft ceiling.
            if (depthM is not null && depthM.Value > 1.0)
            {
                var rawStr = rawDepthInput?.ToString(CultureInfo.InvariantCulture) ?? depthM.Value.ToString(CultureInfo.InvariantCulture);
                return (null, OperationResult.PreconditionFailed(
                    $"{VerbNames.CreateHoleWizard} depth {rawStr} m is implausibly large (via '{magnitudeKey}'). A bare 'depth' is millimetres — did you pass metres by mistake?",
                    resolution: "A bare 'depth' is millimetres (e.g. depth=15). For metres use depthM/depthMeters (e.g. depthM=0.015)."));
            }

            // A depth too small to form a body is the other half of the same
            // unit confusion; it is refused here, before dispatch.
            if (FeatureSizeLimits.IsUnbuildablySmall(depthM))
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{VerbNames.CreateHoleWizard} depth {depthM!.Value} m is implausibly small " +
                    $"(via '{magnitudeKey}').",
                    resolution: "A bare 'depth' is MILLIMETRES, so depth=0.015 is a fifteen micron hole, not " +
                        "15 mm. Use depth=15, or depthM/depthMeters=0.015 if you really meant metres."));
            }

            // Guardrail: a face-local sketch-position offset beyond 1 m is a
            // unit confusion, not a legitimate hole placement. Applies to the
            // single (x,y) hint and to every entry of a multi-position list alike.
            IReadOnlyList<SketchPointM> extraPositions = Array.Empty<SketchPointM>();
            // A non-empty list overrides any flat x/y keys. Its first point becomes the main
            // position and the rest become extras, so three entries give one main point and two
            // extras. An empty list leaves the flat values and positionSupplied unchanged.
            if (positions is { Count: > 0 })
            {
                positionX = positions[0].XM;
                positionY = positions[0].YM;
                positionSupplied = true;
                if (positions.Count > 1) extraPositions = positions.GetRange(1, positions.Count - 1);
            }

            // The bounds are strict and apply per axis in metres, so positionXm=1.0 passes and
            // positionXm=1.5 is refused. One out-of-range extra point refuses the whole request,
            // although the message shows only the main coordinates.
            if (Math.Abs(positionX) > 1.0 || Math.Abs(positionY) > 1.0 ||
                extraPositions.Any(p => Math.Abs(p.XM) > 1.0 || Math.Abs(p.YM) > 1.0))
            {
                return (null, OperationResult.PreconditionFailed(
                    $"{VerbNames.CreateHoleWizard} position ({positionX}, {positionY}) m is implausibly large for a face-local offset. Did you mean millimetres?",
                    resolution: "Pass millimetres as positionXMm / positionYMm (positionXMm=30 for 30 mm), positions=[{x,y},...] in millimetres, or metres as positionXm / positionYm."));
            }

            // FacePid becomes an empty string when only a selector was given, and a blank selector
            // becomes null. Missing standard and fastener indices default to 0 and a missing depth
            // to 0.0. Depth is already in metres, and DepthUnit is left null.
            return (new HoleWizardSpec
            {
                FacePid = facePid ?? "",
                FaceSelector = string.IsNullOrWhiteSpace(faceSelector) ? null : faceSelector,
                HoleFamily = holeFamily.Value,
                StandardIndex = standardIndex ?? 0,
                FastenerTypeIndex = fastenerTypeIndex ?? 0,
                Size = size!,
                EndCondition = endCondition.Value,
                Depth = depthM ?? 0.0,
                DepthUnit = null,
                PositionX = positionX,
                PositionSupplied = positionSupplied,
                PositionY = positionY,
                ExtraPositions = extraPositions,
                PositionRef = positionRef,
                ComponentPath = componentPath,
                TargetRef = targetRef
            }, null);
        }
    }

    /// <summary>
    /// Read an inline position list — a JSON array of {x,y} objects (or [x,y]
    /// pairs). <paramref name="millimeters"/> selects millimetres (the
    /// "positions" keys) versus meters (the "positionsM" keys).
    /// </summary>
    private static bool TryParsePositionsArray(JsonElement el, bool millimeters,
        out List<SketchPointM>? positions, out OperationResult? error)
    {
        // The outputs are cleared first, so a false return leaves positions null.
        positions = null;
        error = null;
        // A single object or scalar is refused; even a one-point list must be wrapped in an array.
        if (el.ValueKind != JsonValueKind.Array)
        {
            error = OperationResult.ValidationFailed(
                $"{VerbNames.CreateHoleWizard} 'positions' must be a JSON array of {{x,y}} objects (millimetres) or [x,y] pairs.");
            return false;
        }

        // The counter lets the error name the failing entry, e.g. positions[2] for the third one.
        // Parsing is all-or-nothing: one bad entry discards the whole list.
        var points = new List<SketchPointM>(el.GetArrayLength());
        var i = 0;
        foreach (var entry in el.EnumerateArray())
        {
            if (!TryReadPositionPoint(entry, millimeters, out var point, out var entryError))
            {
                error = OperationResult.ValidationFailed(
                    $"{VerbNames.CreateHoleWizard} positions[{i}] is invalid: {entryError}");
                return false;
            }

            points.Add(point);
            i++;
        }

        positions = points;
        return true;
    }

    /// <summary>
    /// Converts one list entry into a point in metres. error carries a short reason, which the
    /// caller wraps with the entry index.
    /// </summary>
    private static bool TryReadPositionPoint(JsonElement el, bool millimeters,
        out SketchPointM point, out string error)
    {
        point = default;
        error = "";

        // Compact [x, y] pair form.
        if (el.ValueKind == JsonValueKind.Array)
        {
            // At least two elements are required and only the first two are read, so [10, 20, 5]
            // is accepted as (10, 20) and the third value is ignored.
            if (el.GetArrayLength() < 2 ||
                !JsonScalarReader.TryReadDouble(el[0], out var px) ||
                !JsonScalarReader.TryReadDouble(el[1], out var py))
            {
                error = "expected [x, y] numeric pair";
                return false;
            }

            // In the pair form, the unit comes only from the list's key: millimetre lists are
            // converted and metre lists are used as they are.
            point = millimeters
                ? new SketchPointM(UnitConvert.MmToMeters(px), UnitConvert.MmToMeters(py))
                : new SketchPointM(px, py);
            return true;
        }

        if (el.ValueKind != JsonValueKind.Object)
        {
            error = "expected {x,y} object or [x,y] pair";
            return false;
        }

        double? x = null;
        double? y = null;
        // Keys other than the x and y aliases are ignored, except model-space coordinates, which
        // fail the entry. The first x alias and the first y alias win, and later duplicates are
        // skipped.
        foreach (var inner in el.EnumerateObject())
        {
            var innerKey = inner.Name;
            if (InPlaneOffsetInput.IsModelSpaceCoordinate(innerKey,
                    JsonScalarReader.TryReadSuppliedMagnitude(inner.Value)))
            {
                error = $"'{innerKey}' names a MODEL-space coordinate; a placement point is an " +
                        "in-plane (x, y) offset from positionRef with no third axis";
                return false;
            }

            if (x is null &&
                (PositionXMillimetersKeys.Contains(innerKey) || PositionXMetersKeys.Contains(innerKey)))
            {
                if (!JsonScalarReader.TryReadDouble(inner.Value, out var v))
                {
                    error = $"'{innerKey}' is not numeric";
                    return false;
                }

                // A metre-named key is always read as metres; any other x alias follows the list's
                // unit. In a millimetre list, {positionXm: 0.01} stays 0.01 m while {x: 10} is
                // converted from millimetres.
                x = (PositionXMetersKeys.Contains(innerKey) || !millimeters) ? v : UnitConvert.MmToMeters(v);
                continue;
            }

            if (y is null &&
                (PositionYMillimetersKeys.Contains(innerKey) || PositionYMetersKeys.Contains(innerKey)))
            {
                if (!JsonScalarReader.TryReadDouble(inner.Value, out var v))
                {
                    error = $"'{innerKey}' is not numeric";
                    return false;
                }

                y = (PositionYMetersKeys.Contains(innerKey) || !millimeters) ? v : UnitConvert.MmToMeters(v);
            }
        }

        // Both axes are required in the object form; a missing axis does not default to zero.
        if (x is null || y is null)
        {
            error = "missing x/y (or positionX/positionY)";
            return false;
        }

        point = new SketchPointM(x.Value, y.Value);
        return true;
    }

    /// <summary>
    /// A JSON number must be a defined enum value. A string is tried first as an integer, then in
    /// the alias table, then as a member name ignoring case. Any other JSON kind, or a blank
    /// string, yields null, which the caller records as unrecognised.
    /// </summary>
    private static HoleFamily? ParseHoleFamily(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number)
        {
            // Non-integral numbers such as 1.5 fail TryGetInt32 and yield null, as do integers
            // outside the enum.
            if (el.TryGetInt32(out var n) && Enum.IsDefined(typeof(HoleFamily), n))
                return (HoleFamily)n;
            return null;
        }

        if (el.ValueKind == JsonValueKind.String)
        {
            var raw = el.GetString();
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (int.TryParse(raw, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var n) &&
                Enum.IsDefined(typeof(HoleFamily), n))
            {
                return (HoleFamily)n;
            }
            // The alias table is checked before Enum.TryParse, so spellings with underscores or
            // spaces, such as "pipe tap", still map although they are not member names.
            if (HoleFamilyNameToValue.TryGetValue(raw.Trim(), out var mapped))
                return mapped;
            if (Enum.TryParse<HoleFamily>(raw.Trim(), ignoreCase: true, out var parsed))
                return parsed;
        }

        return null;
    }

    /// <summary>
    /// Tries the same steps as ParseHoleFamily in the same order: a defined number, an integer
    /// string, the alias table, then a member name ignoring case.
    /// </summary>
    private static HoleEndCondition? ParseEndCondition(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number)
        {
            if (el.TryGetInt32(out var n) && Enum.IsDefined(typeof(HoleEndCondition), n))
                return (HoleEndCondition)n;
            return null;
        }

        if (el.ValueKind == JsonValueKind.String)
        {
            var raw = el.GetString();
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (int.TryParse(raw, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var n) &&
                Enum.IsDefined(typeof(HoleEndCondition), n))
            {
                return (HoleEndCondition)n;
            }
            // Short forms such as "thru" resolve only through this table.
            if (EndConditionNameToValue.TryGetValue(raw.Trim(), out var mapped))
                return mapped;
            if (Enum.TryParse<HoleEndCondition>(raw.Trim(), ignoreCase: true, out var parsed))
                return parsed;
        }

        return null;
    }

    // The face, family, size and end-condition vocabularies are the shared
    // canonical aliases from Dispatch.InputAliases.
    private static readonly IReadOnlySet<string> FacePidKeys = InputAliases.FacePid;

    // Face selector keys pick the host face autonomously when no face PID is given.
    private static readonly IReadOnlySet<string> FaceSelectorKeys =
        Vellafen.FeatureEngine.Dispatch.InputAliases.FaceSelector;

    // The entity-identifying keys this operation reads: face PID and face selector.
    public static IReadOnlyCollection<string> EntityInputAliases { get; } =
        new HashSet<string>([.. FacePidKeys, .. FaceSelectorKeys], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Family, size and end-condition aliases come from the shared sets, unlike the local sets
    /// below.
    /// </summary>
    private static readonly IReadOnlySet<string> HoleFamilyKeys = InputAliases.HoleFamily;
    private static readonly IReadOnlySet<string> SizeKeys = InputAliases.HoleSize;
    private static readonly IReadOnlySet<string> EndConditionKeys = InputAliases.EndCondition;

    /// <summary>
    /// All local key sets compare ignoring case, so "StandardIndex" and "STD_INDEX" match as well.
    /// </summary>
    private static readonly HashSet<string> StandardIndexKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "standardindex", "standard_index", "stdindex", "std_index"
    };

    private static readonly HashSet<string> StandardNameKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "standard", "standardname", "standard_name"
    };
    /// <summary>
    /// Each of these keys, "fastener" and "fastenertype" included, needs an integer; a text value
    /// under them is dropped silently.
    /// </summary>
    private static readonly HashSet<string> FastenerTypeIndexKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "fastenertypeindex", "fastener_type_index", "fastenerindex", "fastener_index",
        "fastenertype", "fastener_type", "fastener", "typeindex"
    };

    // Closed name table -> standard index; unknown names are refused.
    private static readonly IReadOnlyDictionary<string, int> StandardNameToIndex =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["iso"] = 8, ["din"] = 8, ["iso/din"] = 8,
            ["metric"] = 1, ["ansi metric"] = 1,
            ["ansi inch"] = 0, ["inch"] = 0, ["ansi"] = 0, ["imperial"] = 0
        };

    /// <summary>
    /// Keys are matched after Trim and ignoring case, and several spellings map to one family.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HoleFamily> HoleFamilyNameToValue =
        new Dictionary<string, HoleFamily>(StringComparer.OrdinalIgnoreCase)
        {
            ["counterbore"] = HoleFamily.Counterbore,
            ["counter_bore"] = HoleFamily.Counterbore,
            ["countersink"] = HoleFamily.Countersink,
            ["counter_sink"] = HoleFamily.Countersink,
            ["simple"] = HoleFamily.Simple,
            ["pipetap"] = HoleFamily.PipeTap,
            ["pipe_tap"] = HoleFamily.PipeTap,
            ["pipe tap"] = HoleFamily.PipeTap,
            ["tap"] = HoleFamily.Tap,
            ["tapped"] = HoleFamily.Tap,
            ["taphole"] = HoleFamily.Tap,
            ["tapped_hole"] = HoleFamily.Tap,
            ["legacy"] = HoleFamily.Legacy
        };

    /// <summary>
    /// Every alias except "blind" maps to ThroughAll.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HoleEndCondition> EndConditionNameToValue =
        new Dictionary<string, HoleEndCondition>(StringComparer.OrdinalIgnoreCase)
        {
            ["blind"] = HoleEndCondition.Blind,
            ["throughall"] = HoleEndCondition.ThroughAll,
            ["through_all"] = HoleEndCondition.ThroughAll,
            ["through"] = HoleEndCondition.ThroughAll,
            ["thruall"] = HoleEndCondition.ThroughAll,
            ["thru_all"] = HoleEndCondition.ThroughAll,
            ["thru"] = HoleEndCondition.ThroughAll
        };

    /// <summary>
    /// These are the only metre depth keys, and they share the depthM slot with the millimetre keys
    /// below.
    /// </summary>
    private static readonly HashSet<string> DepthMetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "depthm", "depth_m", "depthmeters", "depth_meters"
    };

    /// <summary>
    /// Values under these keys are converted to metres on read; rawDepthInput keeps the millimetre
    /// number.
    /// </summary>
    private static readonly HashSet<string> DepthMillimetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        // The bare "depth" is millimetres; depthM/depthMeters are the metres keys.
        "depth", "depthmm", "depth_mm", "depthmillimeters", "depth_millimeters",
        "depthmillimetres", "depth_millimetres"
    };

    // Face-local position offsets; the bare x/y style keys are millimetres.
    private static readonly HashSet<string> PositionXMetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "positionxmeters", "position_x_meters", "positionxm", "position_x_m", "posxm", "pos_x_m"
    };

    /// <summary>
    /// The bare x, posx and offsetx forms are here, so a flat x=30 is 30 mm. The same set is used
    /// inside object entries of a position list.
    /// </summary>
    private static readonly HashSet<string> PositionXMillimetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "positionxmm", "position_x_mm", "posxmm", "pos_x_mm", "xmm", "x_mm", "positionx", "position_x", "posx", "pos_x", "x", "offsetx", "offset_x"
    };

    private static readonly HashSet<string> PositionYMetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "positionymeters", "position_y_meters", "positionym", "position_y_m", "posym", "pos_y_m"
    };

    /// <summary>
    /// Mirrors the X millimetre set for the y axis, including the bare "y".
    /// </summary>
    private static readonly HashSet<string> PositionYMillimetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "positionymm", "position_y_mm", "posymm", "pos_y_mm", "ymm", "y_mm", "positiony", "position_y", "posy", "pos_y", "y", "offsety", "offset_y"
    };

    // Inline multi-position list: a JSON array of {x,y} objects (or [x,y]
    // pairs). The "positions" keys are millimetres; the "positionsM" keys
    // are the metre form.
    private static readonly HashSet<string> PositionsMillimetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "positions", "positionsmm", "positions_mm", "placementpoints", "placement_points",
        "points", "holepositions", "hole_positions"
    };

    /// <summary>
    /// Only these keys choose metres for the list. Both list sets share one slot, so whichever list
    /// key comes first in the input is used.
    /// </summary>
    private static readonly HashSet<string> PositionsMetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "positionsm", "positions_m", "positionsmeters", "positions_meters"
    };
}
