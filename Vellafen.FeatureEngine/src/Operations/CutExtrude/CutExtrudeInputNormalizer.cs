/*
 * Turns the raw JSON argument of the cut-extrude tool into a CutExtrudeSpec, or into a failed
 * OperationResult that says what to change. Parse scans every top-level property once and matches
 * each key against alias sets to fill local slots. It then resolves units, picks the end condition
 * and runs range checks in a fixed order, returning on the first failure. ParseEndCondition and
 * ParseDraftInward each read a single JSON value for Parse. The alias tables are static and
 * read-only, and the sets built here compare keys ignoring case, so calls share no mutable state.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.CutExtrude;

/// <summary>
/// Input normalizer for the <c>create_cut_extrude</c> native feature tool.
///
/// Validates and coerces the raw JSON input into a typed
/// <see cref="CutExtrudeSpec"/> or returns a <see cref="IOperationResult"/>
/// describing what is wrong and how to fix it.
/// </summary>
public static class CutExtrudeInputNormalizer
{
    // -----------------------------------------------------------------------
    // Field aliases
    //
    // Depth keys come in three kinds: keys that name millimetres, neutral
    // keys (depth, value, d1), and keys that name metres explicitly. All
    // three are resolved together through NamedMagnitude.
    //
    // An end condition that is given under a canonical key but cannot be
    // parsed is refused instead of silently falling back to through-all.
    // -----------------------------------------------------------------------

    private static readonly IReadOnlySet<string> DepthMmKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "depthMm", "depth_mm", "depthmm",
            "cutDepthMm", "cut_depth_mm", "cutdepthmm",
            "pocketDepthMm", "pocket_depth_mm"
        }.ToReadOnlySet();

    /// <summary>
    /// These keys carry no unit in their name, so their number is read in the unit hint's unit.
    /// Because "value" and "d1" are listed here, a generic value key is always taken as a cut
    /// depth.
    /// </summary>
    private static readonly IReadOnlySet<string> DepthNeutralKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "depth", "cutDepth", "cut_depth", "pocketDepth", "pocket_depth",
            "value", "d1"
        }.ToReadOnlySet();

    /// <summary>
    /// Values under these keys are kept exactly as given, in metres, and passed to NamedMagnitude
    /// as the third depth source.
    /// </summary>
    private static readonly IReadOnlySet<string> DepthMetersExplicitKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "depthMeters", "depth_meters", "depthmeters",
            "cutDepthMeters", "cut_depth_meters", "depthM", "d1m"
        }.ToReadOnlySet();

    // Every spelling of the end condition: the canonical keys plus the
    // loosely said ones.
    private static readonly IReadOnlySet<string> EndConditionKeys =
        InputAliases.Union(InputAliases.EndCondition, InputAliases.EndConditionSaidLoosely);

    /// <summary>
    /// A key in this set whose value names no known end condition is not noted for refusal, so a
    /// loose word used for something else is ignored rather than rejected.
    /// </summary>
    private static readonly IReadOnlySet<string> EndConditionKeysThatMayMeanSomethingElse =
        InputAliases.EndConditionSaidLoosely;

    /// <summary>
    /// Flip direction also answers to the bare direction aliases. Its branch has no null guard, so
    /// a later key in the object overrides an earlier one.
    /// </summary>
    private static readonly IReadOnlySet<string> FlipDirectionKeys =
        InputAliases.Union(InputAliases.FlipDirection, InputAliases.BareDirection);

    // The cut's other reverse word: which side of the profile is removed.
    private static readonly IReadOnlySet<string> FlipSideToCutKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "flipSideToCut",
            "flip_side_to_cut",
            "flipsidetocut",
            "cutOutside",
            "cut_outside",
            "removeOutside",
            "remove_outside"
        }.ToReadOnlySet();

    /// <summary>
    /// The angle is read in degrees; its range is checked only after the scan.
    /// </summary>
    private static readonly IReadOnlySet<string> DraftAngleKeys =
        InputAliases.DraftAngleDeg;

    private static readonly IReadOnlySet<string> DraftInwardKeys =
        InputAliases.DraftInward;

    /// <summary>
    /// The face PID set adds a bare "pid". Its branch is tested before the target-face branch, so a
    /// key found in both sets fills the face PID while that slot is empty.
    /// </summary>
    private static readonly IReadOnlySet<string> FacePidKeys =
        InputAliases.Plus(InputAliases.FacePid, "pid");

    private static readonly IReadOnlySet<string> TargetFacePidKeys =
        InputAliases.TargetFacePid;

    private static readonly IReadOnlySet<string> FaceSelectorKeys =
        InputAliases.FaceSelector;

    /// <summary>
    /// A target selector names a face by position, such as back or top. It matters only for the
    /// up-to-surface end condition, which needs either this or a target PID.
    /// </summary>
    private static readonly IReadOnlySet<string> TargetFaceSelectorKeys =
        InputAliases.TargetFaceSelector;

    /// <summary>
    /// Square-size keys count as a width; a missing height is filled from the width after the scan.
    /// </summary>
    private static readonly IReadOnlySet<string> RectWidthMmKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "rectWidthMm", "rect_width_mm", "widthMm", "width_mm",
            "squareSizeMm", "square_size_mm", "sizeMm", "size_mm"
        }.ToReadOnlySet();

    /// <summary>
    /// These values are converted with the unit hint after the scan, and only when no millimetre
    /// width was read.
    /// </summary>
    private static readonly IReadOnlySet<string> RectWidthNeutralKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "rectWidth", "rect_width", "width", "squareSize", "square_size"
        }.ToReadOnlySet();

    private static readonly IReadOnlySet<string> RectHeightMmKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "rectHeightMm", "rect_height_mm", "heightMm", "height_mm"
        }.ToReadOnlySet();

    /// <summary>
    /// Height has no square aliases, so a square needs only a width key.
    /// </summary>
    private static readonly IReadOnlySet<string> RectHeightNeutralKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "rectHeight", "rect_height", "height"
        }.ToReadOnlySet();

    // -----------------------------------------------------------------------
    // End-condition names
    //
    //   throughNext / up_to_next   -- ThroughNext.
    //   toSurface / toFace / upToFace / up_to_face -- UpToSurface.
    //   symmetric / symmetrical    -- MidPlane.
    // The enum numbers written as strings are accepted as well.
    // -----------------------------------------------------------------------
    private static readonly IReadOnlyDictionary<string, CutExtrudeEndCondition> EndConditionNames =
        new Dictionary<string, CutExtrudeEndCondition>(StringComparer.OrdinalIgnoreCase)
        {
            ["blind"]         = CutExtrudeEndCondition.Blind,
            ["fixedDepth"]    = CutExtrudeEndCondition.Blind,
            ["fixed"]         = CutExtrudeEndCondition.Blind,
            ["0"]             = CutExtrudeEndCondition.Blind,

            ["throughall"]    = CutExtrudeEndCondition.ThroughAll,
            ["through_all"]   = CutExtrudeEndCondition.ThroughAll,
            ["through all"]   = CutExtrudeEndCondition.ThroughAll,
            ["throughAll"]    = CutExtrudeEndCondition.ThroughAll,
            ["thruall"]       = CutExtrudeEndCondition.ThroughAll,
            ["thru_all"]      = CutExtrudeEndCondition.ThroughAll,
            ["through"]       = CutExtrudeEndCondition.ThroughAll,
            ["thru"]          = CutExtrudeEndCondition.ThroughAll,
            ["1"]             = CutExtrudeEndCondition.ThroughAll,

            ["throughnext"]   = CutExtrudeEndCondition.ThroughNext,
            ["through_next"]  = CutExtrudeEndCondition.ThroughNext,
            ["through next"]  = CutExtrudeEndCondition.ThroughNext,
            ["throughNext"]   = CutExtrudeEndCondition.ThroughNext,
            ["uptonext"]      = CutExtrudeEndCondition.ThroughNext,
            ["up_to_next"]    = CutExtrudeEndCondition.ThroughNext,
            ["up to next"]    = CutExtrudeEndCondition.ThroughNext,
            ["upToNext"]      = CutExtrudeEndCondition.ThroughNext,
            ["2"]             = CutExtrudeEndCondition.ThroughNext,

            ["uptosurface"]   = CutExtrudeEndCondition.UpToSurface,
            ["up_to_surface"] = CutExtrudeEndCondition.UpToSurface,
            ["up to surface"] = CutExtrudeEndCondition.UpToSurface,
            ["upToSurface"]   = CutExtrudeEndCondition.UpToSurface,
            ["uptoselection"] = CutExtrudeEndCondition.UpToSurface,
            ["up_to_selection"]  = CutExtrudeEndCondition.UpToSurface,
            ["up to selection"]  = CutExtrudeEndCondition.UpToSurface,
            ["toSurface"]        = CutExtrudeEndCondition.UpToSurface,
            ["to_surface"]       = CutExtrudeEndCondition.UpToSurface,
            ["toFace"]           = CutExtrudeEndCondition.UpToSurface,
            ["to_face"]          = CutExtrudeEndCondition.UpToSurface,
            ["upToFace"]         = CutExtrudeEndCondition.UpToSurface,
            ["up_to_face"]       = CutExtrudeEndCondition.UpToSurface,
            ["up to face"]       = CutExtrudeEndCondition.UpToSurface,
            ["surface"]          = CutExtrudeEndCondition.UpToSurface,
            ["4"]                = CutExtrudeEndCondition.UpToSurface,

            ["midplane"]      = CutExtrudeEndCondition.MidPlane,
            ["mid_plane"]     = CutExtrudeEndCondition.MidPlane,
            ["mid plane"]     = CutExtrudeEndCondition.MidPlane,
            ["midPlane"]      = CutExtrudeEndCondition.MidPlane,
            ["symmetric"]         = CutExtrudeEndCondition.MidPlane,
            ["symmetrical"]       = CutExtrudeEndCondition.MidPlane,
            ["symmetrically"]     = CutExtrudeEndCondition.MidPlane,
            ["6"]             = CutExtrudeEndCondition.MidPlane
        };

    /// <summary>
    /// Returns exactly one non-null item: a spec on success, or a failure result. After the scan
    /// the checks run in this order: unit hint, unmapped end condition, up-to-surface target,
    /// missing depth, non-positive depth, too-large depth, too-small depth, draft range. The first
    /// failing check decides the result.
    /// </summary>
    public static (CutExtrudeSpec? Spec, OperationResult? EarlyReturn) Parse(string inputJson)
    {
        // Whitespace-only text is refused before any JSON parsing, and the message lists typical
        // parameters.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (
                null,
                OperationResult.ValidationFailed(
                    $"{CutExtrudeContracts.Name} received empty input. Provide at least one parameter (e.g. depthMm for blind cut, or endCondition=throughAll for a through-all cut). Optional: sketchName, flipDirection, draftAngleDeg."
                )
            );
        }

        // Malformed JSON returns the failure built by ToolInputDocument unchanged.
        if (!ToolInputDocument.TryParse(inputJson, CutExtrudeContracts.Name, out var doc, out var failure))
            return (null, failure);

        // Every return inside this block, early or final, disposes the parsed document.
        using (doc)
        {
            var root = doc.RootElement;

            // A null slot means "not yet seen". The scan fills only empty slots, so the first
            // readable alias wins and later aliases for the same slot are skipped.
            string? sketchName             = null;
            // Despite its name, this slot holds a millimetre key's value already converted to
            // metres.
            double? depthFromMeters        = null;
            double? depthFromNeutral       = null;
            double? depthFromMetersExplicit = null;
            CutExtrudeEndCondition? endCondition = null;
            // Records a canonical end-condition key whose value could not be mapped, so that key
            // can be refused after the scan.
            UnmappedChoice unmappedChoice  = default;
            bool   flipDirection           = false;
            bool   flipSideToCut           = false;
            // Zero means no draft, which is also what an unreadable angle resets to.
            double draftAngleDeg           = 0.0;
            // Inward is the draft side whenever no readable side is given.
            bool   draftInward             = true;

            // Grounding field — which sub-component to cut into.
            string? componentPath = null;

            // Face body-PID — cut extrude on a planar body-face.
            string? facePid = null;

            // Target face for the upToSurface end condition.
            //
            // targetFacePid      — explicit PID of the target planar body face;
            //                      the model obtains this from get_selection()
            //                      after the user selects the termination face.
            // targetFaceSelector — string alternative: "back", "top", etc.
            string? targetFacePid    = null;
            string? faceSelector     = null;
            string? targetFaceSelector = null;

            // Zero marks an unset millimetre size; only positive values are ever stored here.
            double rectWidthMm  = 0.0;
            double rectHeightMm = 0.0;
            // Neutral sizes stay raw until the unit hint is known.
            double? rectWidthNeutral = null;
            double? rectHeightNeutral = null;

            // Linear unit hint for the neutral keys. Without it bare values
            // are millimetres.
            string? sketchUnitHint = null;

            // Branch order decides which slot a key fills when several sets contain it. Each
            // matched branch ends with continue. A key that matches no set reaches the unit-hint
            // test at the bottom, or is ignored.
            foreach (var prop in root.EnumerateObject())
            {
                var key = prop.Name;

                // Only the first sketch reference is used.
                if (sketchName == null &&
                    SketchProfileReference.IsKey(key))
                {
                    sketchName = DependentReference.Read(prop.Value);
                    continue;
                }

                // An unreadable value leaves the slot null, so a later millimetre alias can still
                // fill it.
                if (depthFromMeters == null && DepthMmKeys.Contains(key))
                {
                    var rawMm = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    // Example: depthMm=15 stores 0.015 here.
                    if (rawMm.HasValue) depthFromMeters = UnitConvert.MmToMeters(rawMm.Value);
                    continue;
                }
                if (depthFromNeutral == null && DepthNeutralKeys.Contains(key))
                {
                    // Stored raw, because the unit hint may come later in the object; the unit is
                    // applied only after the scan.
                    depthFromNeutral = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    continue;
                }
                if (depthFromMetersExplicit == null && DepthMetersExplicitKeys.Contains(key))
                {
                    // Kept unconverted; these keys already name metres.
                    depthFromMetersExplicit = JsonScalarReader.TryReadSuppliedMagnitude(prop.Value);
                    continue;
                }

                // Because of the null guard, a value that cannot be mapped under one key lets a
                // later end-condition key try again.
                if (endCondition == null && EndConditionKeys.Contains(key))
                {
                    endCondition = ParseEndCondition(prop.Value);
                    // Loosely said words are only an end condition when they
                    // name one. An unmapped canonical key is noted so it can be
                    // refused rather than defaulted to through-all.
                    if (endCondition == null && !EndConditionKeysThatMayMeanSomethingElse.Contains(key))
                        unmappedChoice.Note(key, prop.Value);
                    continue;
                }

                if (FlipDirectionKeys.Contains(key))
                {
                    // A flag that cannot be read as a boolean becomes false, not the earlier
                    // value.
                    flipDirection = JsonScalarReader.TryReadBool(prop.Value) ?? false;
                    continue;
                }
                if (FlipSideToCutKeys.Contains(key))
                {
                    flipSideToCut = JsonScalarReader.TryReadBool(prop.Value) ?? false;
                    continue;
                }

                if (DraftAngleKeys.Contains(key))
                {
                    // A negative angle is kept here and refused after the scan.
                    draftAngleDeg = JsonScalarReader.TryReadDouble(prop.Value) ?? 0.0;
                    continue;
                }

                if (DraftInwardKeys.Contains(key))
                {
                    // Accepts a boolean or an "inward"/"outward" string; a
                    // value that says neither leaves the inward default.
                    draftInward = ParseDraftInward(prop.Value) ?? true;
                    continue;
                }

                if (componentPath == null &&
                    ComponentPathReader.IsKey(key))
                {
                    // Only the first component path is used.
                    componentPath = ComponentPathReader.Read(prop.Value);
                    continue;
                }

                // A blank string leaves the slot empty so another alias may fill it; other values
                // are stored trimmed.
                if (facePid == null && FacePidKeys.Contains(key))
                {
                    var raw = JsonScalarReader.ReadString(prop.Value);
                    if (!string.IsNullOrWhiteSpace(raw))
                        facePid = raw.Trim();
                    continue;
                }

                if (targetFacePid == null && TargetFacePidKeys.Contains(key))
                {
                    var raw = JsonScalarReader.ReadString(prop.Value);
                    if (!string.IsNullOrWhiteSpace(raw))
                        targetFacePid = raw.Trim();
                    continue;
                }

                if (faceSelector == null && FaceSelectorKeys.Contains(key))
                {
                    var raw = JsonScalarReader.ReadString(prop.Value);
                    if (!string.IsNullOrWhiteSpace(raw))
                        faceSelector = raw.Trim();
                    continue;
                }

                if (targetFaceSelector == null && TargetFaceSelectorKeys.Contains(key))
                {
                    var raw = JsonScalarReader.ReadString(prop.Value);
                    if (!string.IsNullOrWhiteSpace(raw))
                        targetFaceSelector = raw.Trim();
                    continue;
                }

                // Non-positive or unreadable widths are dropped, which keeps the zero sentinel and
                // lets a later alias supply a width.
                if (rectWidthMm == 0.0 && RectWidthMmKeys.Contains(key))
                {
                    var raw = JsonScalarReader.TryReadDouble(prop.Value);
                    if (raw.HasValue && raw.Value > 0.0) rectWidthMm = raw.Value;
                    continue;
                }
                // Same positive-only rule for the neutral width; null stays the unset marker.
                if (rectWidthNeutral == null && RectWidthNeutralKeys.Contains(key))
                {
                    var raw = JsonScalarReader.TryReadDouble(prop.Value);
                    if (raw.HasValue && raw.Value > 0.0) rectWidthNeutral = raw.Value;
                    continue;
                }
                if (rectHeightMm == 0.0 && RectHeightMmKeys.Contains(key))
                {
                    var raw = JsonScalarReader.TryReadDouble(prop.Value);
                    if (raw.HasValue && raw.Value > 0.0) rectHeightMm = raw.Value;
                    continue;
                }
                if (rectHeightNeutral == null && RectHeightNeutralKeys.Contains(key))
                {
                    var raw = JsonScalarReader.TryReadDouble(prop.Value);
                    if (raw.HasValue && raw.Value > 0.0) rectHeightNeutral = raw.Value;
                    continue;
                }

                // Linear unit hint.
                if (LinearUnits.IsHintKey(key))
                    sketchUnitHint = JsonScalarReader.ReadString(prop.Value)?.ToLowerInvariant();
            }

            // Runs after the scan so the hint applies wherever it appeared. An unknown hint fails
            // the whole call even when no neutral value would use it.
            if (!LinearUnits.TryParse(sketchUnitHint, out var horizUnit))
            {
                return (
                    null,
                    OperationResult.ValidationFailed(
                        $"{CutExtrudeContracts.Name} received an unrecognized unit '{sketchUnitHint}'. Supported linear " +
                        $"units: {LinearUnits.SupportedHints}. Bare values with no unit are millimetres."
                    )
                );
            }

            // Single resolution of the mm, neutral and explicit-metre depth keys.
            double? depthValue = null;
            // Called only when at least one depth source was read; how the three are weighed is
            // NamedMagnitude's rule. Example: depth=15 with no hint is a neutral 15, read as
            // millimetres and so 0.015 m.
            if (depthFromMeters.HasValue || depthFromNeutral.HasValue || depthFromMetersExplicit.HasValue)
                depthValue = NamedMagnitude.ResolveMeters(
                    depthFromMeters, depthFromNeutral, depthFromMetersExplicit, horizUnit);

            // An end condition given under a canonical key that the tool does
            // not recognise is refused.
            if (endCondition == null && unmappedChoice.WasSent)
                return (null, unmappedChoice.Refusal<CutExtrudeEndCondition>(
                    $"{CutExtrudeContracts.Name}", "aliases: through_all, up_to_next, up_to_surface, upToFace, toFace, mid_plane, symmetric"));

            // With no end condition, a depth means blind; no depth means through-all.
            var endConditionValue = endCondition ?? (depthValue.HasValue ? CutExtrudeEndCondition.Blind : CutExtrudeEndCondition.ThroughAll);

            // ThroughAll, ThroughNext and UpToSurface need no depth. A depth given with them still
            // reaches the size checks below and the spec.
            bool requiresDepth =
                endConditionValue == CutExtrudeEndCondition.Blind ||
                endConditionValue == CutExtrudeEndCondition.MidPlane;

            // This runs before the depth rules, so an up-to-surface request with no target reports
            // the missing target first.
            if (endConditionValue == CutExtrudeEndCondition.UpToSurface &&
                string.IsNullOrWhiteSpace(targetFacePid) &&
                string.IsNullOrWhiteSpace(targetFaceSelector))
            {
                return (
                    null,
                    OperationResult.PreconditionFailed(
                        "endCondition='upToSurface' requires 'targetFacePid' or 'targetFaceSelector'. " +
                        "Select the termination face in SolidWorks, call get_selection(), and pass " +
                        "items[0].pid as targetFacePid — OR pass targetFaceSelector='back' (or " +
                        "top/bottom/etc.) to resolve it autonomously (Part docs only; in an assembly " +
                        "pass targetFacePid).",
                        "Example: create_cut_extrude(endCondition='upToSurface', targetFacePid='<pid from get_selection>', sketchName='Sketch2')")
                    );
            }

            // Example: endCondition=midPlane with no depth key fails here, as does
            // endCondition=blind. If both the end condition and the depth are left out, the cut is
            // through-all and this check does not fire.
            if (requiresDepth && depthValue == null)
            {
                return (
                    null,
                    OperationResult.PreconditionFailed(
                        $"{CutExtrudeContracts.Name} with endCondition='{endConditionValue}' requires a cut depth. " +
                        "Provide 'depthMm' in millimetres (e.g. depthMm=15 for a 15 mm pocket).",
                        "Example: create_cut_extrude(depthMm=15) for a 15 mm blind cut."
                    )
                );
            }

            // The message converts back to millimetres: depthMm=-5 becomes -0.005 m and is shown
            // as -5.0000 mm.
            if (requiresDepth && depthValue != null && depthValue.Value <= 0.0)
            {
                return (
                    null,
                    OperationResult.PreconditionFailed(
                        $"{CutExtrudeContracts.Name} 'depthMm' must be positive. Received: {UnitConvert.MetersToMm(depthValue.Value):F4} mm.",
                        "Provide a positive depth value, e.g. depthMm=15."
                    )
                );
            }

            // Unit-sanity guard: a depth above 10 m points at mm-vs-m confusion.
            if (depthValue.HasValue && depthValue.Value > 10.0)
            {
                // This guard applies to every end condition, not only those that need a depth.
                // Example: depth=15000 read as millimetres gives 15 m, which is refused, and the
                // message shows 15000 mm.
                return (
                    null,
                    OperationResult.PreconditionFailed(
                        $"Computed depth {depthValue.Value:F3} m ({UnitConvert.MetersToMm(depthValue.Value):F0} mm) is implausibly large. " +
                        "Did you mean millimetres? Use 'depthMm' (e.g. depthMm=15) to be explicit.",
                        "Pass mm values as 'depthMm' instead of 'depth' or 'value'."
                    )
                );
            }

            // A depth too small to build is refused as well.
            if (FeatureSizeLimits.IsUnbuildablySmall(depthValue))
            {
                // The nullable depth is passed as is, so this test is called even when no depth
                // was given; the threshold is set by FeatureSizeLimits.
                return (
                    null,
                    OperationResult.PreconditionFailed(
                        $"Computed depth {depthValue} m is implausibly small.",
                        "A bare 'depth' is MILLIMETRES, so depth=0.015 is a fifteen micron cut, not 15 mm. Use depthMm=15, or depthMeters=0.015 if you really meant metres."
                    )
                );
            }

            // Zero is allowed and means no draft; the upper bound comes from PlausibleInputLimits.
            if (draftAngleDeg < 0.0 || draftAngleDeg > PlausibleInputLimits.MaxDraftAngleDegrees)
            {
                return (
                    null,
                    OperationResult.PreconditionFailed(
                        $"draftAngleDeg {draftAngleDeg:F1}° is outside the valid range [0, {PlausibleInputLimits.MaxDraftAngleDegrees:0}]. " +
                        "Use 0 for no draft.",
                        "Example: draftAngleDeg=5 for a 5° draft."
                    )
                );
            }

            // A neutral rectangle magnitude is converted with the unit hint
            // when no mm value was given.
            if (rectWidthMm == 0.0 && rectWidthNeutral.HasValue)
                rectWidthMm = NamedMagnitude.NeutralToMm(rectWidthNeutral.Value, horizUnit);

            // Rectangle sizes are converted only here, after the depth and draft checks, because
            // those checks do not involve them.
            if (rectHeightMm == 0.0 && rectHeightNeutral.HasValue)
                rectHeightMm = NamedMagnitude.NeutralToMm(rectHeightNeutral.Value, horizUnit);

            // Only the width fills the height. A height given without a width stays as it is, and
            // the width remains 0. Example: widthMm=20 alone gives a 20 by 20 mm rectangle.
            if (rectWidthMm > 0.0 && rectHeightMm == 0.0)
                rectHeightMm = rectWidthMm; // default height == width (square cut)

            // A missing depth is stored as 0 metres, which the checks above allow only for end
            // conditions that need no depth. Blank strings, such as a blank component path, become
            // null, so the spec has a single empty state.
            return (
                new CutExtrudeSpec
                {
                    SketchName           = sketchName,
                    DepthMeters          = depthValue ?? 0.0,
                    EndCondition         = endConditionValue,
                    FlipDirection        = flipDirection,
                    FlipSideToCut        = flipSideToCut,
                    DraftAngleDeg        = draftAngleDeg,
                    DraftInward          = draftInward,
                    ComponentPath        = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                    FacePid              = string.IsNullOrWhiteSpace(facePid)       ? null : facePid,
                    TargetFacePid        = string.IsNullOrWhiteSpace(targetFacePid) ? null : targetFacePid,
                    FaceSelector         = string.IsNullOrWhiteSpace(faceSelector)  ? null : faceSelector,
                    TargetFaceSelector   = string.IsNullOrWhiteSpace(targetFaceSelector) ? null : targetFaceSelector,
                    RectWidthMm          = rectWidthMm,
                    RectHeightMm         = rectHeightMm
                },
                null
            );
        }
    }

    /// <summary>
    /// Reads the draft side from a string starting with "out" or "in", or
    /// otherwise as a boolean. Null when the value says neither, so the
    /// caller applies its default.
    /// </summary>
    private static bool? ParseDraftInward(JsonElement el)
    {
        // Strings first, so "outward" is never read as the inward default.
        if (el.ValueKind == JsonValueKind.String)
        {
            // Null or blank strings fall through to the boolean reader.
            var raw = el.GetString()?.Trim();
            if (!string.IsNullOrEmpty(raw))
            {
                // Prefix match: "outward" or "outside" gives false, and "inward", "inside" or "in"
                // gives true.
                if (raw.StartsWith("out", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (raw.StartsWith("in", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        // Non-string values, and strings with neither prefix, go to the shared boolean reader; if
        // it returns null, the caller keeps the inward default.
        return JsonScalarReader.TryReadBool(el);
    }

    /// <summary>
    /// Returns null for anything it cannot map and leaves Parse to choose between refusal and the
    /// default. Only numbers and strings are tried; booleans, objects and other kinds give null.
    /// </summary>
    private static CutExtrudeEndCondition? ParseEndCondition(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number)
        {
            // Only integral values that are defined members pass; a fractional value such as 1.5
            // fails the Int32 read and yields null.
            if (el.TryGetInt32(out var n) &&
                Enum.IsDefined(typeof(CutExtrudeEndCondition), n))
            {
                return (CutExtrudeEndCondition)n;
            }
            return null;
        }

        if (el.ValueKind == JsonValueKind.String)
        {
            var raw = el.GetString();
            if (string.IsNullOrWhiteSpace(raw)) return null;

            // The lookup uses the trimmed text and ignores case, so " Through_All " maps to
            // ThroughAll.
            if (EndConditionNames.TryGetValue(raw.Trim(), out var named))
                return named;

            // Also accept integer strings: "0", "1", "2", "4", "6".
            if (int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var numInt) &&
                Enum.IsDefined(typeof(CutExtrudeEndCondition), numInt))
            {
                // A numeric string missing from the table still maps when the enum defines that
                // number; NumberStyles.Integer allows surrounding whitespace.
                return (CutExtrudeEndCondition)numInt;
            }

            // Last attempt: enum member names in any case that the table does not list.
            if (Enum.TryParse<CutExtrudeEndCondition>(raw.Trim(), ignoreCase: true, out var viaEnum))
                return viaEnum;
        }

        // Reached by strings that match none of the three readers.
        return null;
    }
}
