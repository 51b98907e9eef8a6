using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>
/// Adds a mate between two component entities of the active assembly.
///
/// <para>
/// The mate type picks one of two application paths: pair mates go through
/// <see cref="AssemblyMateApplier"/>, typed feature mates through
/// <see cref="AdvancedMateApplier"/>.
/// </para>
///
/// <para>
/// Pair-mate entities come, in priority order, from explicit PIDs, from two component
/// descriptors whose mating faces are resolved from geometry
/// (<see cref="AssemblyMateFaceWalker"/>), or from the current selection. Autonomously
/// resolved faces are applied only when the resolver is confident enough; otherwise the
/// call refuses and names the best pair and its alternatives.
/// </para>
///
/// <para>
/// Success is never reported on faith: the MateGroup is compared by name before and after,
/// the new mate's health and over-definition are checked, and a mate that must not stay is
/// taken back out.
/// </para>
/// </summary>
public sealed class AddMateExecutor : FeatureOperatorBase<AddMateSpec>
{
    /// <summary>
    /// Opening of the refusals issued when no entities and no components were supplied.
    /// </summary>
    private const string SelectionIsTheOnlyEntitySource =
        "add_mate was given no entityPids and no component1 + component2, so it can " +
        "only mate what is already selected, and ";

    /// <summary>
    /// Resolution attached to every refusal caused by a missing or short selection.
    /// </summary>
    private const string SupplyTheEntities =
        "Selecting them takes one set_selection call per entity and every call after the " +
        "first MUST pass append=true — set_selection replaces the selection by default. " +
        "OR provide entityPids (or entity1Pid + entity2Pid) from get_selection, OR provide " +
        "component1 + component2 (with optional faceRole1/faceRole2) for autonomous " +
        "resolution.";

    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, AddMateSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail(
                "No SolidWorks document is currently open.",
                FeatureEngineErrors.OpenAnAssembly);
        if (!DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresAssembly("add_mate") +
                " The active document is not an assembly.",
                "Open or activate an Assembly file (.sldasm), then retry.");

        // Explicit pids or component descriptors make the current selection irrelevant.
        if (AddMateRequirements.SuppliedPids(spec).Count > 0 ||
            AddMateRequirements.HasComponentDescriptors(spec))
            return PreconditionResult.Ok();

        // An unknown mateType falls back to two entities here. ValidateSpec reports the unknown
        // type itself, so this check only has to avoid refusing for the wrong reason.
        int required = MateTypeVocabulary.TryResolve(spec.MateType, out var definition)
            ? definition.EntityCountWhen(AddMateRequirements.IsLimited(spec))
            : 2;

        int selectedCount;
        try
        {
            if (doc.SelectionManager is not ISelectionMgr selection)
                return PreconditionResult.Fail(
                    "add_mate was given no entityPids and no component1 + component2, so it " +
                    "can only mate what is already selected, and this assembly exposes no " +
                    "selection manager to read it from.",
                    SupplyTheEntities);
            // Mark -1 counts every selected object whatever its mark, so entities selected with
            // any mark all count towards the requirement.
            selectedCount = selection.GetSelectedObjectCount2(-1);
        }
        catch (COMException ex)
        {
            return PreconditionResult.Fail(
                "add_mate was given no entityPids and no component1 + component2, so it " +
                "can only mate what is already selected, and this assembly would not say " +
                "what is selected: " + ex.Message,
                SupplyTheEntities);
        }

        // The refusal states both numbers. For example, a limited mate that needs 2 entities with
        // only 1 selected reports "requires 2 … Currently 1".
        if (selectedCount < required)
            return PreconditionResult.Fail(
                "add_mate" + $" requires {required} selected entities, entityPids, " +
                    $"or component1 + component2 descriptors. Currently {selectedCount} entity/entities selected.",
                SupplyTheEntities);
        return PreconditionResult.Ok();
    }

    protected override IOperationResult ValidateSpec(AddMateSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.MateType))
            return OperationResult.ValidationFailed(
                FeatureEngineErrors.MustBeNonEmpty("mateType"));
        if (!MateTypeVocabulary.TryResolve(spec.MateType, out var definition))
            return OperationResult.ValidationFailed(
                $"Unknown mateType '{spec.MateType}'. Supported: " +
                $"{MateTypeVocabulary.SupportedList}.");
        return AddMateRequirements.Check(spec, definition);
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, AddMateSpec spec)
    {
        // The type is resolved again because ExecuteCore receives only the spec, not the
        // definition ValidateSpec found.
        if (!MateTypeVocabulary.TryResolve(spec.MateType, out var definition))
            return OperationResult.ValidationFailed(
                $"Unknown mateType '{spec.MateType}'. Supported: " +
                $"{MateTypeVocabulary.SupportedList}.");

        // Baseline BEFORE the apply, and name-based rather than count-based.
        var matesBefore = new HashSet<string>(
            MateTreeWalker.AllMateNames(doc), StringComparer.OrdinalIgnoreCase);

        // Component placements before the apply, to report what the solver moved.
        var placementsBefore = AssemblyPlacementSnapshot.Capture(doc);

        // Mate error codes before the apply, so a mate this call newly broke can be told
        // from one that was already broken.
        var errorCodesBefore = MateOverDefinition.MateErrorCodes(doc);

        // Per-component freedom before the apply, compared against the mated components after it.
        var freedomBefore = ComponentFreedomReader.ReadAll(doc);

        // TypedData definitions go through the advanced applier. Every other definition is a pair
        // mate.
        var attempt = definition.Application == MateApplication.TypedData
            ? ApplyTypedMate(doc, spec, definition)
            : ApplyPairMate(doc, spec, definition);
        // A refusal happens before any SolidWorks mate call, so there is nothing to take back.
        if (attempt.Failure is not null) return attempt.Failure;

        // When Failure is null, MateAttempt guarantees Outcome is set.
        var outcome = attempt.Outcome!;
        if (!outcome.Success)
            // A reported failure may still leave a mate behind; take back whatever landed.
            return RefuseAndTakeBackWhateverLanded(doc, definition, outcome, matesBefore);

        return ReportAppliedMate(doc, spec, definition, outcome, matesBefore,
            placementsBefore, errorCodesBefore, freedomBefore, attempt.Note);
    }

    /// <summary>
    /// Pair mates. Entity sources, in priority order: explicit pids, component descriptors
    /// (a whole-component Lock, or autonomously resolved faces), the current selection.
    /// </summary>
    private static MateAttempt ApplyPairMate(
        IModelDoc2 doc, AddMateSpec spec, MateTypeDefinition definition)
    {
        var request = BuildPairRequest(spec, definition);

        var pids = AddMateRequirements.SuppliedPids(spec);
        // The first two supplied pids are mated. Pids win over descriptors and over the selection.
        if (pids.Count > 0)
            return MateAttempt.Applied(
                AssemblyMateApplier.ApplyByPids(doc, pids[0], pids[1], request));

        if (AddMateRequirements.HasComponentDescriptors(spec))
        {
            // Lock binds whole components, so it needs no face resolution. Every other kind needs
            // two resolved faces.
            return definition.Kind != MateKind.Lock
                ? ApplyToResolvedFaces(doc, spec, definition, request)
                : ApplyLockToComponents(doc, spec, request);
        }

        return ApplyToSelection(doc, definition, request);
    }

    /// <summary>
    /// Lock applied to two whole components: both are selected and the mate is applied to
    /// that selection — no pids, no face data.
    /// </summary>
    private static MateAttempt ApplyLockToComponents(
        IModelDoc2 doc, AddMateSpec spec, in PairMateRequest request)
    {
        // The refusal carries the first component that could not be resolved.
        var first = AssemblyComponentResolver.Resolve(doc, spec.Component1);
        // The first component is checked before the second, so the refusal names the first one
        // that fails.
        if (first.Error is not null) return MateAttempt.Refused(first.Error);
        var second = AssemblyComponentResolver.Resolve(doc, spec.Component2);
        if (second.Error is not null) return MateAttempt.Refused(second.Error);

        bool firstSelected = false, secondSelected = false;
        try
        {
            // Clearing first and then selecting with append=false followed by append=true leaves
            // exactly these two components selected. A leftover selection would otherwise join the
            // mate.
            doc.ClearSelection2(true);
            firstSelected = first.Component!.Select2(false, 0);
            secondSelected = second.Component!.Select2(true, 0);
        }
        catch
        {
            // Dispatch raised before it could tell us — convert it on the
            // not-selected arm below rather than letting it escape un-shaped.
        }

        // A throw leaves the flags false, so a COM failure also ends up here and is reported as a
        // refusal rather than an exception.
        if (!firstSelected || !secondSelected)
        {
            // A half-made selection is cleared so that it cannot leak into a later call. A failure
            // to clear is ignored, because only the selection is affected.
            try { doc.ClearSelection2(true); } catch { /* selection only */ }
            // The first component that failed to select is the one named.
            string which = !firstSelected ? spec.Component1! : spec.Component2!;
            return MateAttempt.Refused(OperationResult.Error(
                $"{"add_mate"} (lock): could not select component '{which}'."));
        }

        return MateAttempt.Applied(AssemblyMateApplier.ApplyToCurrentSelection(doc, request));
    }

    /// <summary>
    /// Components named explicitly but no entity supplied: resolve the mating faces from
    /// each component's geometry and apply only when
    /// <see cref="MateEntityResolver.CanAutoApply"/> accepts the resolver's confidence.
    /// Otherwise the refusal carries the best pair (as pids) and the alternatives, so the
    /// caller can re-issue with exactly those pids.
    /// </summary>
    private static MateAttempt ApplyToResolvedFaces(
        IModelDoc2 doc, AddMateSpec spec, MateTypeDefinition definition,
        in PairMateRequest request)
    {
        var walk = AssemblyMateFaceWalker.ResolvePair(
            doc, definition.Kind,
            spec.Component1, spec.FaceRole1, spec.Component2, spec.FaceRole2);

        // Both pids must be present. A resolved walk with an empty pid cannot be applied by pid.
        if (!walk.Resolved || string.IsNullOrEmpty(walk.Pid1) || string.IsNullOrEmpty(walk.Pid2))
        {
            return MateAttempt.Refused(OperationResult.PreconditionFailed(
                $"{"add_mate"} could not autonomously resolve the mating faces for a " +
                $"{definition.WireName} mate between '{spec.Component1}' and " +
                $"'{spec.Component2}': {walk.Reason}",
                "Refine faceRole1/faceRole2 (e.g. 'cylindrical', 'top face'), or provide " +
                "entity1Pid + entity2Pid from get_selection / get_body_topology."));
        }

        // Low confidence or an ambiguous best pair refuses without touching the model. The refusal
        // hands back the best pair so that the caller can re-issue with explicit pids.
        if (!MateEntityResolver.CanAutoApply(walk.Confidence, walk.Ambiguous))
        {
            return MateAttempt.Refused(OperationResult.PreconditionFailed(
                $"{"add_mate"} will not guess the mating faces for a {definition.WireName} mate between " +
                $"'{spec.Component1}' and '{spec.Component2}': the autonomous resolver's best pair only reaches " +
                $"confidence {walk.Confidence:P0}" +
                (walk.Ambiguous ? " and a comparably-good alternative exists" : "") +
                $". {walk.Reason} No mate was applied. " +
                $"Its best pair, as entity1Pid + entity2Pid: " +
                $"{MateEntityResolver.DescribePair(walk.Pid1, walk.Pid2)}." +
                MateEntityResolver.DescribeAlternatives(walk.Alternatives),
                "Pass entity1Pid + entity2Pid to name the exact two faces — the pids above, " +
                "or ones from get_selection / get_body_topology / find_holes. A faceRole only " +
                "narrows further if it adds something measurable — a DIRECTION ('top face', " +
                "'underside', 'front face') filters by which way the face points; another word " +
                "for 'planar' does not, so re-sending a non-directional role will return this " +
                "same refusal."));
        }

        string resolution =
            $"Autonomously resolved faces (confidence {walk.Confidence:P0}). {walk.Reason}";
        // An ambiguous pair can still pass the confidence gate. When it does, the note says which
        // candidate was mated and how to undo it.
        if (walk.Ambiguous)
        {
            // Say which interchangeable pair was picked and what the alternatives were.
            resolution += " The closest of these interchangeable pairs was mated." +
                MateEntityResolver.DescribeAlternatives(walk.Alternatives) +
                " If this mated the wrong instance, delete_mate and retry with " +
                "entity1Pid + entity2Pid.";
        }

        // The resolution note travels with the outcome and is attached to the result only on
        // success.
        return MateAttempt.Applied(
            AssemblyMateApplier.ApplyByPids(doc, walk.Pid1, walk.Pid2, request), resolution);
    }

    /// <summary>
    /// Trust-current-selection: the caller selected the exact entities and only wants them
    /// mated, so nothing is reselected or cleared. A selection with fewer entities than the
    /// mate type needs is refused up front.
    /// </summary>
    private static MateAttempt ApplyToSelection(
        IModelDoc2 doc, MateTypeDefinition definition, in PairMateRequest request)
    {
        try
        {
            // The count is checked only when a selection manager exists. Without one, the apply
            // goes ahead and the solver decides.
            if (doc.SelectionManager is ISelectionMgr sel &&
                sel.GetSelectedObjectCount2(-1) < definition.EntityCount)
            {
                // Nothing is cleared or reselected on this refusal, so the caller's selection
                // survives for a retry.
                return MateAttempt.Refused(OperationResult.PreconditionFailed(
                    $"{"add_mate"} (current-selection mode): fewer than " +
                    $"{definition.EntityCount} entities are selected.",
                    "Select the entities first — one set_selection call each, every " +
                    "call after the first with append=true so it adds instead of " +
                    "replacing — then retry add_mate."));
            }
        }
        catch
        {
            // Throwing accessor — fall through to the solver's own answer rather than
            // refusing on a read failure.
        }

        return MateAttempt.Applied(AssemblyMateApplier.ApplyToCurrentSelection(doc, request));
    }

    /// <summary>
    /// Typed feature mates: the entities come from <see cref="MateEntitySupply"/>, the
    /// options from the spec, and <see cref="AdvancedMateApplier"/> creates the mate.
    /// </summary>
    private static MateAttempt ApplyTypedMate(
        IModelDoc2 doc, AddMateSpec spec, MateTypeDefinition definition)
    {
        MateEntitySupplyResult supplied = MateEntitySupply.Resolve(doc, spec, definition);
        // A supply error refuses before the advanced applier is called.
        if (supplied.Error is not null) return MateAttempt.Refused(supplied.Error);

        return MateAttempt.Applied(AdvancedMateApplier.Apply(
            doc, definition.Kind, supplied.Entities!, BuildAdvancedOptions(spec)));
    }

    /// <summary>
    /// Lengths go from mm to metres and angles from degrees to radians. For example, 25 mm becomes
    /// 0.025 and 90° becomes about 1.5708. Unset limits become 0.
    /// </summary>
    private static PairMateRequest BuildPairRequest(
        AddMateSpec spec, MateTypeDefinition definition)
        => new(
            MateType: definition.SwType,
            Alignment: (swMateAlign_e)AlignFrom(spec.Alignment),
            DistanceM: UnitConvert.MmToMeters(spec.DistanceMm),
            DistanceUpperM: UnitConvert.MmToMeters(spec.MaxDistanceMm ?? 0),
            DistanceLowerM: UnitConvert.MmToMeters(spec.MinDistanceMm ?? 0),
            AngleRad: UnitConvert.DegreesToRadians(spec.AngleDeg),
            AngleUpperRad: UnitConvert.DegreesToRadians(spec.MaxAngleDeg ?? 0),
            AngleLowerRad: UnitConvert.DegreesToRadians(spec.MinAngleDeg ?? 0),
            spec.ForPositioningOnly,
            spec.LockRotation,
            1.0,
            1.0);

    /// <summary>
    /// One options record for all typed feature mates; each mate reads only the options
    /// it uses.
    /// </summary>
    private static AdvancedMateOptions BuildAdvancedOptions(AddMateSpec spec)
    {
        // The pattern "is > 0" is false both for null and for zero or negative values. A pitch
        // diameter therefore takes over only when it is positive; otherwise rack travel per
        // revolution is used.
        bool pitchSet    = spec.PinionPitchDiameterMm is > 0;
        // The same rule applies here. Only a positive revolutions-per-mm value selects the
        // revolutions-per-length option.
        bool revolutions = spec.RevolutionsPerMm is > 0;
        int align       = AlignFrom(spec.Alignment);
        bool flip       = spec.FlipDimension;
        bool lock_      = spec.LockRotation;
        bool reverse    = spec.Reverse;

        double distance = UnitConvert.MmToMeters(spec.DistanceMm);
        double percent  = spec.Percent ?? 0;

        double angle    = UnitConvert.DegreesToRadians(spec.AngleDeg);
        double maxAngle = UnitConvert.DegreesToRadians(spec.MaxAngleDeg ?? 0);
        double minAngle = UnitConvert.DegreesToRadians(spec.MinAngleDeg ?? 0);
        // Only the presence of a maximum angle marks the mate as angle-limited. A minimum angle
        // alone does not.
        bool limited    = spec.MaxAngleDeg.HasValue;

        var width = spec.WidthConstraint
                    ?? AddMateRequirements.DefaultWidthConstraint;
        var slot = spec.SlotConstraint
                   ?? AddMateRequirements.DefaultSlotConstraint;

        // An unset ratio defaults to 1:1.
        double numerator   = spec.RatioNumerator       ?? 1.0;
        double denominator = spec.RatioDenominator     ?? 1.0;

        var rackDistance = pitchSet
            ? swRackPinionMateDistanceOptions_e.swRackPinionMateDistanceOptions_PinionPitchDiameter
            : swRackPinionMateDistanceOptions_e.swRackPinionMateDistanceOptions_RackTravelPerRevolution;
        // The travel value follows whichever option was chosen above. For example, a pitch
        // diameter of 50 mm gives 0.05, and an unset rack travel gives 0.
        double travel = UnitConvert.MmToMeters(
            pitchSet ? spec.PinionPitchDiameterMm!.Value : spec.RackTravelPerRevolutionMm ?? 0);

        var screwDistance = revolutions
            ? swScrewMateDistanceOptions_e.swScrewMateDistanceOptions_RevolutionsPerLength
            : swScrewMateDistanceOptions_e.swScrewMateDistanceOptions_DistancePerRevolution;
        // A per-length rate scales the other way from a length. For example, 0.5 revolutions per
        // mm becomes 500 per metre, while 2 mm per revolution becomes 0.002.
        double perRevolution = revolutions
            ? UnitConvert.PerMmToPerMeter(spec.RevolutionsPerMm!.Value)
            : UnitConvert.MmToMeters(spec.DistancePerRevolutionMm ?? 0);

        return new AdvancedMateOptions(
            Alignment: (swMateAlign_e)align,
            FlipDimension: flip,
            LockRotation: lock_,
            Reverse: reverse,
            DistanceM: distance,
            Percent: percent,
            AngleRad: angle,
            AngleUpperRad: maxAngle,
            AngleLowerRad: minAngle,
            AngleIsLimited: limited,
            WidthConstraint: (swMateWidthOptions_e)width,
            SlotConstraint: (swSlotMateConstraintOptions_e)slot,
            RatioNumerator: numerator,
            RatioDenominator: denominator,
            RackPinionDistanceType: rackDistance,
            RackPinionDistanceM: travel,
            ScrewDistanceType: screwDistance,
            ScrewDistanceValue: perRevolution);
    }

    /// <summary>
    /// Success is quantified, never assumed: the new mate is identified by name, its health
    /// and over-definition are checked, and the applied settings are read back from the mate.
    /// </summary>
    private IOperationResult ReportAppliedMate(
        IModelDoc2 doc,
        AddMateSpec spec,
        MateTypeDefinition definition,
        MateApplyOutcome outcome,
        HashSet<string> matesBefore,
        IReadOnlyDictionary<string, double[]> placementsBefore,
        IReadOnlyDictionary<string, int> errorCodesBefore,
        IReadOnlyDictionary<string, ComponentFreedom> freedomBefore,
        string? resolutionNote)
    {
        // The mates that were not there before are the ones this call added.
        var addedInOrder = new List<string>();
        // New mates keep the walk's order, and the order appears in the ambiguity message.
        foreach (string name in MateTreeWalker.AllMateNames(doc))
        {
            if (!matesBefore.Contains(name))
                addedInOrder.Add(name);
        }

        // A positioning-only flow adds no mate, so it is judged by movement alone.
        if (spec.ForPositioningOnly)
            return PositioningOnlyResult(doc, definition, placementsBefore);

        // A reported success that added nothing is treated as a failure.
        if (addedInOrder.Count == 0)
        {
            // Success with nothing created is a silent failure, not a success.
            return OperationResult.SilentFailure(
                $"SolidWorks reported success for the {definition.WireName} mate but no new mate appeared in the " +
                "MateGroup. Common causes: the solver rejected the mate after creation, or an identical mate " +
                "already exists. Run validate_mates to inspect the mate list, then retry with " +
                "explicit entity PIDs.");
        }

        // Without a name for the added mate this call cannot be reported.
        string? mateName = AddedMateName(doc, addedInOrder);
        // With several new mates and no match to the last added feature, the call refuses instead
        // of picking one.
        if (mateName is null)
        {
            return OperationResult.SilentFailure(
                $"The {definition.WireName} mate call left {addedInOrder.Count} new mates in the " +
                $"MateGroup ({string.Join(", ", addedInOrder)}) and SolidWorks names none of them as the feature it " +
                "added last, so which one this call made is unknown. Run validate_mates and delete " +
                "the ones you did not intend.");
        }
        // The name came from the same walk that FindMate searches, so the feature is expected to
        // be found.
        var mateFeature = MateTreeWalker.FindMate(doc, mateName).Feature!;

        // A mate flagged with a blocking error exists in the tree but is not holding the assembly.
        MateHealthReading? health = MateHealth.Read(mateFeature);
        // A blocking error means the mate is reported and left in place rather than treated as
        // holding the assembly.
        if (health is { IsBlocking: true } blocking)
        {
            return OperationResult.SilentFailure(
                $"{"add_mate"} created mate '{mateName}', but SolidWorks immediately " +
                $"flagged it as {blocking.Name} (error code {blocking.Code}). The " +
                "mate EXISTS in the MateGroup and is NOT holding the assembly — delete it with " +
                "delete_mate, or fix the conflicting constraint, before treating this position as " +
                "mated. Call validate_mates to see which other mates conflict.");
        }

        // Freedom after the apply is read only for the components this mate joins. The comparison
        // against freedomBefore covers just those.
        var matedComponents = MateOverDefinition.MatedComponents(mateFeature);
        var freedomAfter = matedComponents.Select(ComponentFreedomReader.Read).ToList();

        // An over-defining mate is refused and taken back out.
        var verdict = MateOverDefinition.Compare(
            doc, mateName, errorCodesBefore, freedomBefore, freedomAfter);
        // An over-defining mate is taken back out through a restore point, and the call is
        // refused.
        if (verdict.Detected)
        {
            return RefuseAndUndo(doc, definition, mateFeature, mateName, matesBefore, verdict);
        }

        // The same movement thresholds are used as in the positioning-only check.
        var components = AssemblyPlacementSnapshot.Compare(
            placementsBefore, AssemblyPlacementSnapshot.Capture(doc), AssemblyPlacementSnapshot.MovementToleranceMm, AssemblyPlacementSnapshot.RotationToleranceDeg);

        string movementNote = $" Solver moved: " +
            $"{AssemblyPlacementSnapshot.Describe(components)}.";

        // Readings with an empty component name are dropped inside DescribeFreedom.
        string freedomNote = DescribeFreedom(freedomAfter);
        var result = new OperationResult
        {
            Success           = true,
            FeatureName       = mateName,
            FeatureCountDelta = 1,
            Warnings          = HealthWarnings(mateName, health),
            UserFacingMessage = CapitaliseMateType(definition.WireName) +
                $" mate **{mateName}** added" +
                AppliedMateSettings.Describe(mateFeature, spec) +
                movementNote + freedomNote,
        };
        // The autoResolvedFaces detail appears only when faces were resolved autonomously.
        return resolutionNote is null
            ? result
            : result.WithDetail("autoResolvedFaces", true, resolutionNote);
    }

    /// <summary>
    /// The name of the mate this call made: the new mate whose raw name matches the
    /// document's last added feature, or the only new mate when there is exactly one.
    /// Null otherwise, so the caller refuses rather than guessing.
    /// </summary>
    private static string? AddedMateName(IModelDoc2 doc, IReadOnlyList<string> newMates)
    {
        string? lastFeatureName = null;
        try
        {
            // A failed or null read leaves lastFeatureName null, and the name is then decided by
            // count alone.
            lastFeatureName =
                ((IFeature?)((IModelDocExtension)doc.Extension).GetLastFeatureAdded())?.Name;
        }
        catch
        {
            // Unreadable — fall through to the count check.
        }

        if (lastFeatureName is not null)
        {
            foreach (string name in newMates)
            {
                // The walk's name is reduced to its raw form before comparing, so that it can
                // match the feature name.
                if (string.Equals(MateTreeWalker.RawMateName(name), lastFeatureName, StringComparison.OrdinalIgnoreCase))
                    return name;
            }
        }

        // Unambiguous only when exactly one new mate came up.
        return newMates.Count == 1 ? newMates[0] : null;
    }

    /// <summary>
    /// Result of a <c>forPositioningOnly</c> flow, which leaves no mate in the
    /// <c>MateGroup</c>: movement is the only evidence, so no movement is reported as
    /// indeterminate rather than as success.
    /// </summary>
    private static IOperationResult PositioningOnlyResult(
        IModelDoc2 doc, MateTypeDefinition definition,
        IReadOnlyDictionary<string, double[]> placementsBefore)
    {
        var components = AssemblyPlacementSnapshot.Compare(
            placementsBefore, AssemblyPlacementSnapshot.Capture(doc), AssemblyPlacementSnapshot.MovementToleranceMm, AssemblyPlacementSnapshot.RotationToleranceDeg);

        // No movement cannot separate "already aligned" from "nothing free to move", so the
        // outcome is reported as indeterminate rather than as success or failure.
        if (components.Count == 0)
        {
            return Indeterminate(
                $"add_mate ran the {definition.WireName} alignment with forPositioningOnly=true and no component " +
                "moved. A positioning-only mate leaves no entry in the MateGroup, so movement is the only evidence " +
                "there is — and no movement means either the components already satisfied the alignment (in which " +
                "case this worked) or nothing was free to move (in which case it did not). This tool cannot tell " +
                "those apart.",
                "Read the pair with get_component_details: if they are already aligned, carry on; if one is " +
                "fixed, float it. Either way, only a real mate holds a position — re-issue without " +
                "forPositioningOnly.");
        }

        return new OperationResult
        {
            Success           = true,
            FeatureName       = "",
            FeatureCountDelta = 0,
            UserFacingMessage = $"Aligned {definition.WireName} for positioning only — no mate was added, so nothing " +
                $"holds this position. Moved: " +
                $"{AssemblyPlacementSnapshot.Describe(components)}. " +
                "Add a real mate before relying on it; the next solve or drag can undo this.",
        };
    }

    /// <summary>A result whose outcome could not be verified either way.</summary>
    private static OperationResult Indeterminate(string message, string resolution) => new()
    {
        Success          = false,
        ErrorType        = "VERIFICATION_INDETERMINATE",
        UserFacingMessage = message,
        Resolution       = resolution,
        Errors           = new[] { message },
    };

    /// <summary>
    /// Warnings for the created mate: a solver warning when one was read, a notice when the
    /// health could not be read at all, nothing for a clean mate.
    /// </summary>
    private static IReadOnlyList<string> HealthWarnings(
        string mateName, MateHealthReading? health)
    {
        // A null reading means the health could not be read. That produces a notice, not silence.
        if (health is { } reading)
        {
            return reading.IsWarning
                ? new[] {
                    $"Mate '{mateName}' was created with a solver warning ({reading.Name}). " +
                    "Call validate_mates before adding anything else to this pair." }
                : Array.Empty<string>();
        }

        return new[] { MateHealth.UnreadWarning(mateName) };
    }

    private IOperationResult RefuseAndTakeBackWhateverLanded(
        IModelDoc2 doc, MateTypeDefinition definition,
        MateApplyOutcome outcome, HashSet<string> matesBefore)
    {
        // Mates that appeared despite the failure are the ones to remove.
        var landed = MateTreeWalker.AllMateNames(doc)
            .Where(name => !matesBefore.Contains(name))
            .ToList();

        string message = $"{"add_mate"} ({definition.WireName}) failed. {outcome.Message} " +
            AddMateRecovery.For(outcome.ErrorStatus, definition, outcome.Diagnosis);
        // When nothing landed, the failure is reported without any restore point.
        if (landed.Count == 0)
            return OperationResult.Error(message);

        // Read before the removal, while the landed mate still connects its components.
        var holders = MateOverDefinition.MatesHolding(
            doc, MateTreeWalker.FindMate(doc, landed[0]).Feature!);

        // Deleted by name, and the restore only counts when the MateGroup is back to its baseline.
        RegisterRestorePoint(
            $"deleted the {definition.WireName} mate(s) SolidWorks kept despite refusing the call " +
                $"({string.Join(", ", landed)})",
            () => landed.All(name =>
                MateTreeWalker.FindMate(doc, name).Feature is { } mate &&
                MateRemoval.Remove(doc, mate, name) == MateRemovalOutcome.Removed) &&
                MateGroupIsBackTo(doc, matesBefore));

        string taken = holders.Count == 0
            ? ""
            : $" {string.Join(", ", holders)} already holds those components.";

        return OperationResult.Error(
            message + taken +
            $" SolidWorks kept {landed.Count} mate(s) despite reporting the failure, so they were DELETED " +
            "again — the MateGroup holds exactly the mates it held before this call.");
    }

    /// <summary>Refuse and take the new mate back out.</summary>
    private IOperationResult RefuseAndUndo(
        IModelDoc2 doc, MateTypeDefinition definition, IFeature? mateFeature,
        string mateName, HashSet<string> matesBefore, OverDefinitionVerdict verdict)
    {
        // Without a feature there is nothing to remove, and the refusal is still returned.
        if (mateFeature is not null)
        {
            RegisterRestorePoint(
                $"deleted the {definition.WireName} mate it had just added",
                () => MateRemoval.Remove(doc, mateFeature, mateName) == MateRemovalOutcome.Removed &&
                    MateGroupIsBackTo(doc, matesBefore));
        }

        return OperationResult.PreconditionFailed(
            MateOverDefinition.Describe(verdict, definition.WireName),
            MateOverDefinition.Resolution(verdict));
    }

    /// <summary>True when a complete walk finds exactly the mates that existed before the call.</summary>
    private static bool MateGroupIsBackTo(IModelDoc2 doc, HashSet<string> matesBefore)
    {
        MateWalk walk = MateTreeWalker.AllMatesWithReach(doc);
        // An incomplete walk cannot prove the MateGroup is back to its baseline, so it counts as
        // not restored.
        if (!walk.Complete) return false;

        var now = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var feature in walk.Mates)
        {
            try
            {
                if (feature.Name is { Length: > 0 } name) now.Add(name);
            }
            catch (Exception)
            {
                // A mate whose name cannot be read means the restore cannot be proven.
                return false;
            }
        }

        // SetEquals uses the baseline's case-insensitive comparer, and extra or missing mates both
        // fail.
        return matesBefore.SetEquals(now);
    }

    private static string DescribeFreedom(IReadOnlyList<ComponentFreedom> readings)
    {
        var floating = readings.Where(reading => reading.Component.Length > 0)
            .Select(reading => reading.Describe()).ToList();
        return floating.Count == 0 ? "" : " " + string.Join("; ", floating) + ".";
    }

    /// <summary>Maps the spec's alignment to the swMateAlign_e value.</summary>
    internal static int AlignFrom(MateAlignment alignment) => alignment switch
    {
        MateAlignment.Aligned     => (int)swMateAlign_e.swMateAlignALIGNED,
        MateAlignment.AntiAligned => (int)swMateAlign_e.swMateAlignANTI_ALIGNED,
        _                         => (int)swMateAlign_e.swMateAlignCLOSEST,
    };

    /// <summary>
    /// An empty name is returned unchanged, so indexing never runs on it.
    /// </summary>
    private static string CapitaliseMateType(string mateType)
        => mateType.Length == 0 ? mateType : char.ToUpperInvariant(mateType[0]) + mateType[1..];

    /// <summary>
    /// One attempted application of a mate definition. Exactly one of
    /// <see cref="Outcome"/> and <see cref="Failure"/> is set: a path either applied (and
    /// that application may still have failed on its own terms — that is what
    /// <see cref="MateApplyOutcome.Success"/> answers for) or was refused before any
    /// SolidWorks call made sense.
    /// </summary>
    private sealed record MateAttempt(
        MateApplyOutcome? Outcome, IOperationResult? Failure, string? Note)
    {
        /// <summary>
        /// On an applied attempt Failure stays null, even if the outcome itself reports a failure.
        /// </summary>
        public static MateAttempt Applied(MateApplyOutcome outcome, string? note = null)
            => new(outcome, null, note);

        /// <summary>
        /// A refused attempt carries no outcome and no note.
        /// </summary>
        public static MateAttempt Refused(IOperationResult failure) => new(null, failure, null);
    }
}
