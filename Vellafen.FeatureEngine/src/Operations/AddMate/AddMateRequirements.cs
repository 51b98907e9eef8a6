using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Internal;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>
/// The checks add_mate must pass (or refuse with a precondition) before a
/// SolidWorks mate is asked for.
/// </summary>
public static class AddMateRequirements
{
    /// <summary>The whole of a percent-along-the-tab / percent-along-the-slot constraint.</summary>
    public const double FullPercent = 100.0;

    /// <summary>A 1:1 gear ratio, and the denominator of a linear coupler.</summary>
    public const double DefaultRatio = 1.0;

    /// <summary>The width constraint applied when none is named: sit the tab midway.</summary>
    public static swMateWidthOptions_e DefaultWidthConstraint => swMateWidthOptions_e.swMateWidth_Centered;

    /// <summary>The slot constraint applied when none is named: let the pin travel the whole slot.</summary>
    public static swSlotMateConstraintOptions_e DefaultSlotConstraint => swSlotMateConstraintOptions_e.swSlotMateConstraintOption_Free;

    /// <Summary>
    /// Check the spec against everything we can know before SolidWorks is called:
    /// finite numbers, distance requirement, angle bounds, face roles, entity
    /// arity, and typed parameters.
    /// </Summary>
    public static OperationResult? Check(AddMateSpec spec, MateTypeDefinition definition) =>
        CheckNumbersAreFinite(spec)
        ?? CheckDistance(spec)
        ?? CheckAngle(spec, definition)
        ?? CheckFaceRoles(spec) ?? CheckEntitySupply(spec, definition)
        ?? CheckTypedParameters(spec, definition);

    /// <summary>
    /// A NaN or Infinity that crossed the wire agrees with every range check in
    /// this file, because every comparison against NaN fails. Refuse it at the
    /// door, the way every other number here is refused.
    /// </summary>
    private static OperationResult? CheckNumbersAreFinite(AddMateSpec spec)
    {
        // Absent optional values become 0 so they pass the finiteness test. Whether they were
        // given at all is judged later from the nullable fields, not from this array.
        var numbers = new double[]
        {
            spec.DistanceMm, spec.AngleDeg,
            spec.MinDistanceMm ?? 0, spec.MaxDistanceMm ?? 0,
            spec.MinAngleDeg ?? 0,   spec.MaxAngleDeg ?? 0,
            spec.Percent ?? 0,
            spec.RatioNumerator ?? 0,        spec.RatioDenominator ?? 0,
            spec.PinionPitchDiameterMm ?? 0, spec.RackTravelPerRevolutionMm ?? 0,
            spec.RevolutionsPerMm ?? 0,      spec.DistancePerRevolutionMm ?? 0,
        };
        // This must run first in Check: NaN fails every < and > comparison, so without it a NaN
        // distance or angle would pass each range check below unrefused.
        if (numbers.All(double.IsFinite))
            return null;

        // This is ValidationFailed rather than PreconditionFailed, unlike every later check, so
        // callers can tell a malformed number from a rule the mate imposes.
        return OperationResult.ValidationFailed(
            "add_mate received a non-finite number (NaN or Infinity). Provide finite millimetre, degree, " +
            "percent or ratio values.");
    }

    /// <summary>
    /// A distance mate requires distanceMm >= 0. Refuse a negative distance
    /// before SolidWorks sees it. In addition to limit mate bounds.
    /// </summary>
    private static OperationResult? CheckDistance(AddMateSpec spec)
    {
        // Ordinal comparison against the vocabulary's wire name, so "Distance" in another case is
        // not treated as a distance mate here.
        var isDistanceMate = string.Equals(spec.MateType, MateTypeVocabulary.For(MateKind.Distance).WireName,
                                           StringComparison.Ordinal);

        // Negative-distance gate must fire BEFORE the tuple check so
        // {mateType:"distance", distanceMm:-5} gets the negative-distance
        // message rather than the generic "needs both" message.
        if (isDistanceMate && spec.DistanceMm < 0)
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name} distance mate requires distanceMm >= 0 (got {spec.DistanceMm}).",
                "Provide a non-negative distanceMm. For a 5 mm gap, use distanceMm=5.");

        // A limit mate needs both bounds; one without the other is a mistake, not a
        // request for a one-sided limit.
        if (spec.MaxDistanceMm.HasValue != spec.MinDistanceMm.HasValue)
            return OperationResult.PreconditionFailed(
                "add_mate limit mate requires BOTH maxDistanceMm and minDistanceMm (the movable range).",
                "Example: add_mate(mateType='distance', distanceMm=10, minDistanceMm=5, maxDistanceMm=20).");

        // Both limit bounds are absent here, because the mismatch check above already returned
        // when only one was given. A plain distance mate stops at this point.
        if (!spec.MaxDistanceMm.HasValue)
            return null;

        // Limit bounds on any non-distance mate are refused rather than ignored.
        if (!isDistanceMate)
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name}: min/maxDistanceMm define a LIMIT DISTANCE mate and require " +
                $"mateType='distance' (got '{spec.MateType}').",
                "Use mateType='distance' with distanceMm (initial position) + minDistanceMm/maxDistanceMm (range).");

        // 0 is a legal lower bound: a distance mate already permits zero, so the
        // band may start at zero too. Only a NEGATIVE bound is malformed.
        if (spec.MinDistanceMm!.Value < 0 || spec.MaxDistanceMm.Value < spec.MinDistanceMm.Value)
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name} limit mate requires 0 <= minDistanceMm <= maxDistanceMm " +
                $"(got min={spec.MinDistanceMm}, max={spec.MaxDistanceMm}).",
                "Order the bounds, e.g. minDistanceMm=5, maxDistanceMm=20.");

        // The initial position must sit inside the band, ends included. Example: min=5, max=20
        // accepts distanceMm 5 through 20 and refuses 21.
        if (spec.DistanceMm < spec.MinDistanceMm.Value || spec.DistanceMm > spec.MaxDistanceMm.Value)
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name} limit mate: distanceMm (the initial position, {spec.DistanceMm}) must lie " +
                $"within [min, max] = [{spec.MinDistanceMm}, {spec.MaxDistanceMm}].",
                "Set distanceMm inside the limit range.");

        // Reached only by a limit mate whose bounds and initial position all check out.
        return null;
    }

    /// <summary>
    /// An angle mate requires angleDeg in [0, 360]. In addition to
    /// min/maxAngleDeg bounds.
    /// </summary>
    private static OperationResult? CheckAngle(AddMateSpec spec, MateTypeDefinition definition)
    {
        // Only the Angle kind bounds angleDeg to [0, 360], both ends included. Hinge takes its
        // range from the limits below instead.
        if (definition.Kind == MateKind.Angle &&
            (spec.AngleDeg < 0 || spec.AngleDeg > PlausibleInputLimits.FullRevolutionDegrees))
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name} angle mate requires angleDeg in [0, {PlausibleInputLimits.FullRevolutionDegrees}] (got {spec.AngleDeg}).",
                "Provide angleDeg between 0 and 360. For a 90° angle mate, use angleDeg=90.");

        // As with distance limits, a single angle bound is refused rather than read as a one-sided
        // limit.
        if (spec.MaxAngleDeg.HasValue != spec.MinAngleDeg.HasValue)
            return OperationResult.PreconditionFailed(
                "add_mate angle limits require BOTH minAngleDeg and maxAngleDeg (the swing range).",
                "Example: add_mate(mateType='hinge', minAngleDeg=0, maxAngleDeg=110, angleDeg=0).");

        // No angle limits were given, so nothing more applies. IsLimited reads this same
        // MaxAngleDeg field, so this check and the entity count agree on what "limited" means.
        if (!spec.MaxAngleDeg.HasValue)
            return null;

        // Limits on a kind outside AngleLimitedKinds are refused. The message builds its list of
        // allowed types from that array, so adding a kind there also updates the text.
        if (!AngleLimitedKinds.Contains(definition.Kind))
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name}: min/maxAngleDeg limit a swing and apply to {string.Join(" or ", AngleLimitedKinds.Select(k => MateTypeVocabulary.For(k).WireName))} " +
                $"mates only (got '{spec.MateType}').",
                "Drop the angle limits, or use mateType='hinge' for a limited pivot.");

        // Unlike distance limits, negative angle bounds are not refused; only the order of the two
        // bounds is checked.
        if (spec.MaxAngleDeg.Value < spec.MinAngleDeg!.Value)
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name} angle limits require minAngleDeg <= maxAngleDeg " +
                $"(got min={spec.MinAngleDeg}, max={spec.MaxAngleDeg}).",
                "Order the bounds, e.g. minAngleDeg=0, maxAngleDeg=110.");

        // Example: min=0, max=110 accepts angleDeg from 0 through 110, ends included.
        if (spec.AngleDeg < spec.MinAngleDeg.Value || spec.AngleDeg > spec.MaxAngleDeg.Value)
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name} angle limits: angleDeg (the initial position, {spec.AngleDeg}) must lie " +
                $"within [min, max] = [{spec.MinAngleDeg}, {spec.MaxAngleDeg}].",
                "Set angleDeg inside the limit range.");

        // Reached only when the limits apply to this kind, are ordered, and contain angleDeg.
        return null;
    }

    /// <summary>
    /// Catch an unparseable face role BEFORE the selection sweep, and name the
    /// argument and the value that is wrong.
    /// </summary>
    private static OperationResult? CheckFaceRoles(AddMateSpec spec)
    {
        // faceRole1 is checked before faceRole2, so when both are bad only the first is reported.
        foreach (var (argument, role) in new[]
            { ("faceRole1", spec.FaceRole1), ("faceRole2", spec.FaceRole2) })
        {
            // A null role is allowed and means no role was named. Only a role that parses to no
            // RequiredKind is refused.
            if (role is not null && MateFaceRole.Parse(role).RequiredKind is null)
                return OperationResult.PreconditionFailed(
                    $"{ToolVocabulary.AddMate.Name} received {argument}=\"{role}\", which names no kind of face. " +
                    "It says which KIND of face to look for, not which one or which way it points.",
                    $"Pass {argument} as one of {MateFaceRole.RoleList}: {MateFaceRole.Guidance}. " +
                    $"Or drop it and pass entity1Pid/entity2Pid from get_body_topology to name the exact faces.");
        }

        return null;
    }

    /// <summary>
    /// Every entity PID supplied, in the order supplied - the one shape a mate
    /// receives whether the caller named a list (entityPids) or one of each
    /// (entity1Pid/entity2Pid).
    /// </summary>
    public static IReadOnlyList<string> SuppliedPids(AddMateSpec spec) =>
        spec.EntityPids is { Count: > 0 } ? spec.EntityPids
        : string.IsNullOrWhiteSpace(spec.Entity1Pid) || string.IsNullOrWhiteSpace(spec.Entity2Pid) ? Array.Empty<string>()
        : [spec.Entity1Pid!, spec.Entity2Pid!];

    /// <summary>true when the caller named two components rather than two entities.</summary>
    public static bool HasComponentDescriptors(AddMateSpec spec) =>
        !string.IsNullOrWhiteSpace(spec.Component1) && !string.IsNullOrWhiteSpace(spec.Component2);

    /// <summary>
    /// true when the mate carries angle limits, which changes the entities it takes.
    /// </summary>
    public static bool IsLimited(AddMateSpec spec) => spec.MaxAngleDeg.HasValue;

    /// <summary>
    /// Refuse a call that cannot name the mate's entities, or names the wrong
    /// number of them - before the selection sweep and before SolidWorks.
    /// </summary>
    private static OperationResult? CheckEntitySupply(AddMateSpec spec, MateTypeDefinition definition)
    {
        // A non-empty entityPids list wins over entity1Pid/entity2Pid. A pair with either half
        // blank counts as no supply at all, so it gives a count of 0, not 1.
        var supplied = SuppliedPids(spec);
        var limited = IsLimited(spec);
        // The expected count and order depend on whether angle limits are present, so a limited
        // mate may need a different number of entities.
        var expected = definition.EntityCountWhen(limited);
        var order = definition.EntityOrderWhen(limited);

        // A count of 0 skips this check, so a call that supplies no entities is not refused here
        // and goes on to the component-name check below.
        if (supplied.Count > 0 && supplied.Count != expected)
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name} ({definition.WireName}) needs exactly {expected} entities " +
                $"and {supplied.Count} were supplied. In order: {order}.",
                expected == 2
                    ? "Pass entity1Pid + entity2Pid, or entityPids with exactly two PIDs."
                    : $"Pass entityPids as an array of {expected} PIDs in that order — " +
                      "get them from get_body_topology(componentName=…), get_selection or find_holes.");

        // Passes when the mate finds its own faces, when no component pair was named, or when
        // entities were supplied. Only component names with no entities, for a mate that cannot
        // resolve faces itself, fall through to the refusal.
        if (definition.ResolvesFacesAutonomously || !HasComponentDescriptors(spec) || supplied.Count > 0)
            return null;

        // component1/component2 produce a single face pair chosen by geometry, which cannot meet a
        // mate that needs entities in a fixed order.
        return OperationResult.PreconditionFailed(
            $"{ToolVocabulary.AddMate.Name} ({definition.WireName}) cannot resolve its entities from component names: " +
            "component1/component2 pick one face pair by geometry, and this mate needs named entities in a fixed order — " +
            $"{order}.",
            $"Pass entityPids with {expected} PIDs from get_body_topology(componentName=…) or get_selection.");
    }

    /// <summary>
    /// Width, slot, gear, rack-pinion and screw parameters — checked per mate
    /// type because each one takes a different subset (none, all, one-of-two…).
    /// </summary>
    private static OperationResult? CheckTypedParameters(AddMateSpec spec, MateTypeDefinition definition) =>
        definition.Kind switch
        {
            MateKind.Width =>
                CheckWidth(spec),
            MateKind.Slot =>
                CheckSlot(spec),
            MateKind.Gear or MateKind.LinearCoupler =>
                CheckRatio(spec, definition),
            MateKind.RackPinion =>
                CheckRackPinion(spec),
            MateKind.Screw =>
                CheckScrew(spec),
            _ => null,
        };

    /// <summary>
    /// A dimension constraint needs a positive distanceMm; a percentage
    /// constraint needs percent in [0, 100].
    /// </summary>
    private static OperationResult? CheckWidth(AddMateSpec spec)
    {
        // An omitted constraint means Centered, which needs no distance or percent, so an unset
        // width mate passes.
        var constraint = spec.WidthConstraint ?? DefaultWidthConstraint;
        // Zero is refused along with negative values: a dimension constraint needs a distanceMm
        // strictly above 0.
        if (constraint == swMateWidthOptions_e.swMateWidth_Dimension && spec.DistanceMm <= 0)
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name} width mate with widthConstraint='dimension' needs distanceMm — the offset from the reference end.",
                "Provide distanceMm, or use widthConstraint='centered' to hold the tab in the middle.");

        // Only the Percent constraint checks percent; any other constraint ignores a supplied
        // percent.
        return constraint == swMateWidthOptions_e.swMateWidth_Percent
            ? CheckPercent(spec, "width")
            : null;
    }

    /// <summary>
    /// Mirrors CheckWidth: an omitted constraint means Free, DistanceAlongSlot needs distanceMm
    /// &gt; 0, and PercentAlongSlot needs a percent.
    /// </summary>
    private static OperationResult? CheckSlot(AddMateSpec spec)
    {
        // Defaulting to Free means an unset slot mate passes with no distance or percent.
        var constraint = spec.SlotConstraint ?? DefaultSlotConstraint;
        if (constraint == swSlotMateConstraintOptions_e.swSlotMateConstraintOption_DistanceAlongSlot && spec.DistanceMm <= 0)
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name} slot mate with slotConstraint='distance' needs distanceMm — how far along the slot the pin sits.",
                "Provide distanceMm, or use slotConstraint='free' to let it travel the whole slot.");

        return constraint == swSlotMateConstraintOptions_e.swSlotMateConstraintOption_PercentAlongSlot
            ? CheckPercent(spec, "slot")
            : null;
    }

    /// <summary>
    /// A null percent fails the pattern, so a percent constraint with no percent is refused. The
    /// range 0 to 100 includes both ends.
    /// </summary>
    private static OperationResult? CheckPercent(AddMateSpec spec, string mateName) =>
        spec.Percent is >= 0 and <= FullPercent
            ? null
            : OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name} {mateName} mate with a percent constraint needs percent in [0, {FullPercent}] " +
                $"(got {(spec.Percent is null ? "nothing" : spec.Percent.Value.ToString())}).",
                "Provide percent, e.g. percent=50 for the middle.");

    /// <summary>
    /// Shared by Gear and LinearCoupler. An omitted numerator or denominator defaults to 1, so
    /// omitting both passes as 1:1.
    /// </summary>
    private static OperationResult? CheckRatio(AddMateSpec spec, MateTypeDefinition definition)
    {
        var numerator = spec.RatioNumerator ?? DefaultRatio;
        var denominator = spec.RatioDenominator ?? DefaultRatio;
        // Zero is refused along with negatives: a zero denominator cannot form a ratio, and a zero
        // numerator would couple nothing.
        if (numerator <= 0 || denominator <= 0)
            return OperationResult.PreconditionFailed(
                $"{ToolVocabulary.AddMate.Name} {definition.WireName} mate requires ratioNumerator and ratioDenominator " +
                $"to be greater than zero (got {numerator} / {denominator}).",
                "Use ratioNumerator=2, ratioDenominator=1 for a 2:1 coupling, or omit both for 1:1.");
        return null;
    }

    /// <summary>
    /// The two fields state the same ratio. Example: a 20 mm pitch diameter gives about 62.8 mm of
    /// travel per turn (π × 20).
    /// </summary>
    private static OperationResult? CheckRackPinion(AddMateSpec spec) =>
        ExactlyOnePositive(
            ("pinionPitchDiameterMm", spec.PinionPitchDiameterMm),
            ("rackTravelPerRevolutionMm", spec.RackTravelPerRevolutionMm),
            MateKind.RackPinion,
            "Give pinionPitchDiameterMm=20 for a 20 mm pitch-diameter pinion, or rackTravelPerRevolutionMm=62.8 for the travel one turn produces.");

    /// <summary>
    /// revolutionsPerMm and distancePerRevolutionMm are reciprocals. Example: 1.5 mm per revolution
    /// is about 0.667 revolutions per mm.
    /// </summary>
    private static OperationResult? CheckScrew(AddMateSpec spec) =>
        ExactlyOnePositive(
            ("revolutionsPerMm", spec.RevolutionsPerMm),
            ("distancePerRevolutionMm", spec.DistancePerRevolutionMm),
            MateKind.Screw,
            "Give distancePerRevolutionMm=1.5 for an M10×1.5 thread, or revolutionsPerMm for the inverse.");

    /// <summary>
    /// Passes only when exactly one of the two values is above zero. Zero, negative and null all
    /// count as not given.
    /// </summary>
    private static OperationResult? ExactlyOnePositive((string Name, double? Value) first,
                                                       (string Name, double? Value) second,
                                                       MateKind kind,
                                                       string howTo)
    {
        // XOR is true for exactly one set value. Both set and neither set fall through to the
        // refusal below.
        var set = first.Value is > 0; var other = second.Value is > 0;
        if (set ^ other)
            return null;

        // Both values set means both were given, so the message names the conflict. Otherwise
        // neither was given, and the message asks for one.
        var mate = MateTypeVocabulary.For(kind).WireName;
        return OperationResult.PreconditionFailed(set
            ? $"{ToolVocabulary.AddMate.Name} {mate} mate takes EITHER {first.Name} OR {second.Name}, not both — " +
              "they are two ways of stating the same ratio and SolidWorks keeps only one."
            : $"{ToolVocabulary.AddMate.Name} {mate} mate needs {first.Name} or {second.Name}; neither was given.",
            howTo);
    }

    /// <summary>
    /// add_mate mate types whose angle carries two ends. Other mate types reject
    /// the bounds with a clean precondition rather than silently ignoring them.
    /// </summary>
    private static readonly MateKind[] AngleLimitedKinds =
        [ MateKind.Angle, MateKind.Hinge ];
}
