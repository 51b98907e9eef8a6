/*
 * Edits an existing Hole Wizard hole in a SolidWorks part or assembly component: its size callout,
 * depth, end condition and bore diameter. After the edit it measures the rebuilt hole to judge
 * whether the change really happened. A feature that is not of type HoleWzd is handed to the
 * set_hole_diameter tool instead. For a Hole Wizard hole, ExecuteCore takes a snapshot first and
 * registers a restore point from the staged prior values before any write. Size, depth and end
 * condition go in one definition commit. Each diameter member then gets its own commit, followed
 * by a bore measurement. After leaving the mutation scope, a second snapshot is compared with the
 * first to choose success, silent failure or an indeterminate result.
 */
using System.Globalization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.HoleDiamSet;
using Vellafen.FeatureEngine.Operations.HoleWizard;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.HoleWizardEdit;

/// <summary>
/// The restore-point hooks it calls (RegisterRestorePoint, DiscardRestorePoints, NoteResolution)
/// come from FeatureOperatorBase, so undo state is shared with the base operator.
/// </summary>
public sealed class HoleWizardEditExecutor : FeatureOperatorBase<HoleWizardEditSpec>
{
    /// <summary>
    /// An in-place edit: the result reports FeatureCountDelta 0, yet the operation still declares
    /// that it alters geometry.
    /// </summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesGeometry;

    /// <summary>
    /// 1e-6 m is 0.001 mm. It applies to values read back from the definition (depths, diameter
    /// members). Measured face diameters use MeasuredToleranceM instead.
    /// </summary>
    private const double ReadBackToleranceM = 1e-6;

    /// <summary>
    /// The tolerance the hole's measured bore is compared at once a diameter has been written and
    /// the part rebuilt.
    /// </summary>
    private const double MeasuredToleranceM = HoleEditAcceptance.MeasuredToleranceMeters;

    /// <summary>
    /// SolidWorks' hole depth is the distance to the deepest point of the conical/cylindrical tip,
    /// so the tap-drill depth always needs at least the tip's own height (~half a diameter) more
    /// than the threaded depth. Keep generous headroom for typical 5-14 mm holes.
    /// </summary>
    private const double TapDrillTipAllowanceM = 0.0025;

    /// <summary>
    /// The model's measured bore, callout, end condition, depths and diameter members at one
    /// moment, so 'nothing moved' becomes a comparison rather than a claim.
    /// <para>
    /// <see cref="Diameters"/> holds only the members the model's family declares and that carried
    /// a value.
    /// </para>
    /// </summary>
    internal sealed record HoleSnapshot(
        double? BoreMeters,
        string Callout,
        int? EndCondition,
        double? HoleDepth,
        double? ThreadDepth,
        IReadOnlyDictionary<HoleDiameterMember, double> Diameters)
    {
        /// <summary>
        /// The starting value for the before snapshot, so error paths never see null. Capture also
        /// builds on it, with only BoreMeters set, when no definition could be read after the edit.
        /// </summary>
        public static readonly HoleSnapshot Empty = new(
            null, "", null, null, null,
            new Dictionary<HoleDiameterMember, double>());
    }

    /// <summary>
    /// The outcome of writing one diameter member and retrying on the next.
    /// '<see cref="MemberThatLanded"/>' is the member whose write brought the measured bore to
    /// the requested diameter.
    /// </summary>
    private readonly record struct DiameterAttempt(
        HoleDiameterMember? MemberThatLanded,
        IReadOnlyList<DiameterWrite> Writes)
    {
        /// <summary>The members a write was attempted on, in order.</summary>
        public IReadOnlyList<HoleDiameterMember> MembersTried => Writes.Select(w => w.Member).ToList();

        /// <summary>The writes SolidWorks committed. Empty when every write was refused.</summary>
        public IReadOnlyList<DiameterWrite> Committed => Writes.Where(w => w.Committed).ToList();
    }

    /// <summary>
    /// What one diameter-member write did, kept so a stall can say what SolidWorks reported rather
    /// than just naming the member.
    /// </summary>
    private readonly record struct DiameterWrite(
        HoleDiameterMember Member,
        bool Committed,
        string Observation)
    {
        /// <summary>
        /// Used when a refused-write error joins attempt.Writes, so each member appears with
        /// SolidWorks' own observation.
        /// </summary>
        public override string ToString() => $"{Member} ({Observation})";
    }

    /// <summary>
    /// The recess that travels with a bore resize, and whether it landed where the bore's own
    /// movement says it must. Scaling the recess by the ratio the bore moved keeps the
    /// fastener it was cut for.
    /// </summary>
    internal readonly record struct CompanionOutcome(
        HoleDiameterMember Member,
        double Before,
        double Expected,
        double? After)
    {
        /// <summary>
        /// False when the member could not be read after the edit (After is null), so a vanished
        /// recess counts as not scaled rather than being skipped.
        /// </summary>
        public bool Scaled
        {
            get
            {
                return After is double a && Math.Abs(a - Expected) <= MeasuredToleranceM;
            }
        }

        /// <summary>
        /// Becomes one entry of the success message's applied list when the companion did scale.
        /// </summary>
        public override string ToString() => $"{Member} {HoleEditAcceptance.FormatMm(Before)} → {HoleEditAcceptance.FormatMm(After)}";

        /// <summary>
        /// A fragment joined into the silent-failure message when a companion missed its expected
        /// size.
        /// </summary>
        public string Stall => $"{this}, not the {HoleEditAcceptance.FormatMm(Expected)} that scaling with the bore gives";
    }

    /// <summary>
    /// The checks run in order and the first failure is returned: no document, then a document that
    /// is neither part nor assembly, then the component-path guard.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, HoleWizardEditSpec spec)
    {
        if (doc is null)
        {
            return PreconditionResult.Fail(
                "No SolidWorks document is currently open.",
                "Call create_empty_sketch and add geometry before resolving a target.");
        }

        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly("edit_hole_wizard"),
                "Open a Part (.sldprt) or Assembly (.sldasm) and retry.");
        }

        // The guard's own PreconditionResult is returned as-is when unmet, so its message and hint
        // reach the caller unchanged.
        var assemblyIdentityGuard =
            DocumentContext.RequireComponentPathInAssembly(
                doc,
                "edit_hole_wizard",
                spec.ComponentPath,
                "the hole edit");
        if (!assemblyIdentityGuard.IsMet)
        {
            return assemblyIdentityGuard;
        }

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Only the feature name is checked here. Diameter plausibility is checked in
    /// ResolveDiameterTarget once the bore can be measured, because a relative request needs it.
    /// Null means the spec passed.
    /// </summary>
    protected override IOperationResult? ValidateSpec(HoleWizardEditSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.FeatureName))
        {
            return OperationResult.ValidationFailed(FeatureEngineErrors.MustBeNonEmpty("featureName"));
        }

        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, HoleWizardEditSpec spec)
    {
        // Held by using for the whole method, so it is disposed on every return path, early
        // failures included. Bore read-backs call RebuildDeferral.RebuildForReadBack explicitly.
        using var rebuildDeferral = RebuildDeferral.Begin();
        // The target may be given by TargetRef, name, component path or persistent id. On failure,
        // the resolver's own result is returned untouched.
        var resolved = CadTargetResolver.TryResolveFeature(
            doc,
            spec.TargetRef,
            spec.FeatureName,
            spec.ComponentPath,
            spec.FeaturePid,
            out var hit,
            out var failure);
        if (!resolved)
        {
            return failure!;
        }
        NoteResolution(hit!.NameCorrectionWarning);

        // The feature type is compared case-insensitively, and only HoleWzd features continue past
        // this point.
        if (!string.Equals(hit!.Reference.ExpectedFeatureType, "HoleWzd", StringComparison.OrdinalIgnoreCase))
        {
            // Not a Hole Wizard feature: the resize is handed to set_hole_diameter.
            var delegateNormalized = HoleResizeDelegation.BuildResizeJson(
                spec.FeatureName ?? "",
                spec.ComponentPath,
                spec.DiameterMeters,
                spec.Size,
                spec.Relative);
            // Note labels the delegated result with both tool names, so the caller can see
            // set_hole_diameter did the work.
            return HoleResizeDelegation.Note(
                HoleDiamSetFeatureTool.Instance.NormalizeAndExecute(doc, delegateNormalized),
                "set_hole_diameter",
                "edit_hole_wizard");
        }

        // Entered only for Hole Wizard holes. The using below disposes it on every early return.
        // The normal path leaves it through TryExitAndVerify.
        if (!AssemblyMutationContext.TryEnter(hit, out var mutation, out var entryFailure))
        {
            return entryFailure!;
        }
        using var mutationScope = mutation;

        var targetDoc = mutation.TopDocument;
        var component = mutation.Component;
        var executionFeature = mutation.ExecutionFeature;
        var definition = executionFeature.GetDefinition();
        // The cast returns null instead of throwing, so a non-wizard definition becomes a readable
        // error.
        var data = definition as IWizardHoleFeatureData2;
        if (data is null)
        {
            return OperationResult.Error(
                $"Feature '{spec.FeatureName}' did not expose a Hole Wizard definition (IWizardHoleFeatureData2). " +
                $"It may be a plain cut, not a Hole Wizard hole — use edit_extrude or set_dimension for those.");
        }

        // These values live outside the try because the judgement after the try reads them. Each
        // one has a harmless default in case an early step throws.
        var family = HoleFamily.Legacy;
        var before = HoleSnapshot.Empty;
        double? targetMeters = null;
        double? ratio = null;
        IReadOnlyList<HoleDiameterMember> tried = Array.Empty<HoleDiameterMember>();
        IReadOnlyList<HoleDiameterMember> companionsTried = Array.Empty<HoleDiameterMember>();
        HoleDiameterMember? landed = null;
        var opened = false;
        // step is updated before each SolidWorks call, so the catch can report which step threw.
        var step = "measure bore before edit";
        try
        {
            // The bore first, measured before anything is opened for editing.
            var measuredBoreBefore = FeatureCylindricalFaces.SmallestDiameterMeters(executionFeature);
            step = "AccessSelections";
            // opened records whether selection access is still held. Every path that commits or
            // releases sets it false, so the finally releases the access only once.
            opened = data.AccessSelections(targetDoc, component);
            if (!opened)
            {
                return OperationResult.Error(
                    $"Could not open '{spec.FeatureName}' for editing (AccessSelections returned false). " +
                    $"Close any open PropertyManager/sketch and retry.");
            }

            step = "read hole family";
            // The family decides which diameter members exist, and it is reused for the after
            // snapshot so both snapshots read the same member set.
            family = ReadHoleFamily(data);

            // Read while access is open, so the callout, depths and diameter members come from the
            // definition being edited.
            before = Capture(measuredBoreBefore, data, family);

            // A relative request resolves against the bore measured above. If the bore is
            // unmeasured, the failure comes back here before any write.
            var (targetMetersResolved, resolutionFailure) = ResolveDiameterTarget(spec, before.BoreMeters);
            if (resolutionFailure is not null)
            {
                // Access is released by hand and opened cleared, so the finally does not release
                // it a second time.
                try { data.ReleaseSelectionAccess(); } catch { }
                opened = false;
                return resolutionFailure;
            }

            targetMeters = targetMetersResolved;

            // The priors are staged and the restore point registered BEFORE the first
            // committing write.
            step = "read prior values (restore point)";
            // Registering the restore point before the first commit means any write that commits
            // afterward, even one followed by a throw, already has a reverse registered.
            var priors = StagePriorValues(data, spec, family, targetMeters is not null);
            RegisterWizardHoleRestore(executionFeature, targetDoc, component, hit.Reference, priors);

            // All three share the one definition already open, so they commit together in a single
            // ModifyDefinition.
            if (spec.Size is not null
                || spec.DepthMeters is not null
                || spec.EndCondition is not null)
            {
                if (spec.Size is not null)
                {
                    step = "ChangeStandard(size)";
                    var standard = data.Standard2;
                    var fastenerType = data.FastenerType2;
                    // Standard and fastener type stay as the hole has them, so only the callout
                    // row changes. Any stops at the first callout that ChangeStandard accepts, and
                    // later candidates are never tried.
                    var candidates = TripletResolver.ExistingFeatureSizeCandidates(
                        family, standard, fastenerType, spec.Size);
                    var changed = candidates.Any(callout => data.ChangeStandard(standard, fastenerType, callout));
                    if (!changed)
                    {
                        try { data.ReleaseSelectionAccess(); } catch { }
                        opened = false;
                        return OperationResult.Error(
                            $"ChangeStandard(standard {standard}, type {fastenerType}) returned false for every " +
                            $"callout tried on '{spec.FeatureName}': {string.Join(", ", candidates)}. " +
                            $"None of them names a row in the standard/type this hole already uses.");
                    }
                }

                // Set before the depth block, so a spec giving both through_all and a depth keeps
                // through_all while the depth is still written.
                if (spec.EndCondition == "through_all")
                {
                    step = "set EndCondition(through_all)";
                    data.EndCondition = (int)swEndConditions_e.swEndCondThroughAll;
                }

                if (spec.DepthMeters is not null)
                {
                    // A depth with no end condition, or with blind, forces a blind end, because a
                    // depth means nothing under through_all.
                    if (spec.EndCondition != "through_all")
                    {
                        step = "set EndCondition(blind)";
                        data.EndCondition = (int)swEndConditions_e.swEndCondBlind;
                    }

                    step = "set depth";
                    // A threaded hole takes the depth as its thread depth; a plain hole as its hole depth.
                    if (SafeThreadDepth(data) > 0.0)
                    {
                        data.ThreadDepth = spec.DepthMeters.Value;
                        data.TapDrillDepth = spec.DepthMeters.Value + TapDrillTipAllowanceM;
                    }
                    else
                    {
                        data.HoleDepth = spec.DepthMeters.Value;
                    }
                }
                else if (spec.EndCondition == "blind")
                {
                    step = "set EndCondition(blind)";
                    data.EndCondition = (int)swEndConditions_e.swEndCondBlind;
                }

                step = "ModifyDefinition";
                // ModifyDefinition ends the selection access whether or not it commits, so opened
                // is cleared before the result is checked.
                var committed = executionFeature.ModifyDefinition(data, targetDoc, component);
                opened = false;
                if (!committed)
                {
                    return OperationResult.Error(
                        $"ModifyDefinition returned false for '{spec.FeatureName}', so none of the " +
                        $"requested size/depth/end-condition values were written. " +
                        $"A depth shorter than the hole's own counterbore or countersink is the usual cause.");
                }
            }
            else
            {
                // Nothing was staged on this definition. Access is released because each diameter
                // write opens its own fresh definition.
                try { data.ReleaseSelectionAccess(); } catch { }
                opened = false;
            }

            if (targetMeters is double meters)
            {
                step = "write diameter members";
                // Example: bore 8 mm, target 10 mm, ratio 1.25. An unmeasured or zero bore leaves
                // ratio null, and then companions are neither scaled nor checked.
                ratio = before.BoreMeters is double b && b > 0.0
                    ? meters / b
                    : null;
                // Companions are the recess members found in the before snapshot. CommitDiameter
                // scales them in the same commit as each bore write.
                companionsTried = HoleDiameterMembers.Companions(family, before.Diameters.Keys);

                var attempt = ApplyDiameterAttempts(
                    executionFeature, targetDoc, component, family, meters, before, companionsTried, ratio);
                tried = attempt.MembersTried;
                landed = attempt.MemberThatLanded;
                // Only a complete refusal stops here. Committed writes that missed the target fall
                // through to the measured judgement below.
                if (attempt.Committed.Count == 0)
                {
                    return OperationResult.Error(
                        $"Every diameter write on '{spec.FeatureName}' was refused: " +
                        $"{string.Join("; ", attempt.Writes)}. The hole is unchanged. " +
                        $"Read it with get_feature_details and edit the driving dimension instead.");
                }
            }
        }
        catch (Exception ex)
        {
            // Every exception lands here, not only COM ones. The restore point registered earlier
            // stays in place for writes that committed before the throw.
            return OperationResult.Error($"edit_hole_wizard threw a COM exception at step '{step}': {ex.Message}");
        }
        finally
        {
            if (opened)
            {
                try { data.ReleaseSelectionAccess(); } catch { }
            }
        }

        // The check runs on the definition read after leaving Edit Assembly, preferring the
        // assembly-level feature. If it fails, the depth or end condition did not persist, and
        // verificationFailure explains it.
        if (!mutation.TryExitAndVerify(
                fresh => DepthAndEndConditionPersisted(
                    (fresh.AssemblyFeature ?? fresh.Feature)?.GetDefinition() as IWizardHoleFeatureData2,
                    spec),
                out var postExitTarget,
                out var verificationFailure))
        {
            return verificationFailure!;
        }

        // The refreshed feature is the one measured. Without it nothing can be measured, so the
        // result is indeterminate rather than failed.
        var driftedFeature = mutation.Refreshed?.Feature;
        if (driftedFeature is null)
        {
            return VerificationIndeterminate(
                $"edit_hole_wizard committed its change to '{spec.FeatureName}' but SolidWorks handed back no feature after Edit Assembly, " +
                $"so the resulting hole could not be measured.");
        }

        executionFeature = driftedFeature;
        var definitionAfter = executionFeature.GetDefinition() as IWizardHoleFeatureData2;
        // The before family is reused so both snapshots read the same diameter members. A null
        // definition still keeps the measured bore.
        var after = Capture(FeatureCylindricalFaces.SmallestDiameterMeters(executionFeature), definitionAfter, family);
        // Computed once and passed to both NothingChanged branches, which decide whether the
        // restore point can be discarded.
        var nothingMoved = NothingMoved(before, after);

        var applied = new List<string>();
        if (spec.Size is not null)
        {
            // An implied diameter is looked up only when no explicit diameter was requested. With
            // both, the size judgement gets null, and the diameter judgement below checks the
            // bore.
            var impliedDiameterMeters = targetMeters is null ? HoleEditAcceptance.CalloutImpliedDiameterMeters(family, spec.Size) : null;
            var sizeMatches = HoleEditAcceptance.CalloutSatisfiesRequest(spec.Size, after.Callout);
            // Verdicts not listed here fall to default and are reported as applied.
            switch (HoleEditAcceptance.Judge(impliedDiameterMeters, before.BoreMeters, after.BoreMeters, sizeMatches, MeasuredToleranceM))
            {
                case HoleEditVerdict.NothingChanged:
                    return NothingChanged(
                        $"edit_hole_wizard asked for size '{spec.Size}' on '{executionFeature.Name ?? spec.FeatureName}'. " +
                        $"ChangeStandard accepted a callout, the feature now reads '{after.Callout}', and the bore " +
                        $"still measures {HoleEditAcceptance.FormatMm(after.BoreMeters)} — the same hole as before. " +
                        "Nothing changed.",
                        modelProvablyUnchanged: nothingMoved);

                case HoleEditVerdict.Drifted:
                    return OperationResult.SilentFailure(
                        $"edit_hole_wizard asked for size '{spec.Size}' but '{executionFeature.Name ?? spec.FeatureName}' " +
                        $"now measures {HoleEditAcceptance.FormatMm(after.BoreMeters)} under the callout " +
                        $"'{after.Callout}' — not the {HoleEditAcceptance.FormatMm(impliedDiameterMeters)} that size names. " +
                        "The committed row is a different hole from the one requested.");

                case HoleEditVerdict.Unmeasurable:
                    return VerificationIndeterminate(
                        $"edit_hole_wizard committed a size change on '{executionFeature.Name ?? spec.FeatureName}' " +
                        $"(callout now '{after.Callout}'), but no cylindrical face could be measured afterwards, " +
                        $"so the new diameter is unconfirmed.");

                // The hole already carried the requested size, so this is reported as applied
                // rather than as a refusal.
                case HoleEditVerdict.AlreadyCorrect:
                    applied.Add($"size already '{after.Callout}' at {HoleEditAcceptance.FormatMm(after.BoreMeters)}");
                    break;
                default:
                    applied.Add($"size → '{after.Callout}' ({HoleEditAcceptance.FormatMm(after.BoreMeters)})");
                    break;
            }
        }

        if (targetMeters is double requested)
        {
            // No callout match is passed (false), so this verdict rests only on the measured bore
            // against the requested diameter.
            switch (HoleEditAcceptance.Judge(requested, before.BoreMeters, after.BoreMeters, false,
                        MeasuredToleranceM))
            {
                case HoleEditVerdict.NothingChanged:
                    return NothingChanged(
                        $"edit_hole_wizard wrote {HoleEditAcceptance.FormatMm(requested)} to every diameter " +
                        $"member a {family} hole exposes ({string.Join(", ", tried)}) on " +
                        $"'{executionFeature.Name ?? spec.FeatureName}'. Each write committed and the " +
                        $"bore still measures {HoleEditAcceptance.FormatMm(after.BoreMeters)}. Nothing changed.",
                        modelProvablyUnchanged: nothingMoved);

                case HoleEditVerdict.Drifted:
                    return OperationResult.SilentFailure(
                        $"edit_hole_wizard asked for {HoleEditAcceptance.FormatMm(requested)} on " +
                        $"'{executionFeature.Name ?? spec.FeatureName}' and the bore moved to " +
                        $"{HoleEditAcceptance.FormatMm(after.BoreMeters)} instead (members written: {string.Join(", ", tried)}). " +
                        "The hole was resized to a value nobody asked for.");

                case HoleEditVerdict.Unmeasurable:
                    return VerificationIndeterminate(
                        $"edit_hole_wizard wrote {HoleEditAcceptance.FormatMm(requested)} to " +
                        $"'{executionFeature.Name ?? spec.FeatureName}' ({string.Join(", ", tried)}) but no cylindrical face could be " +
                        $"measured afterwards, so the new diameter is unconfirmed.");

                case HoleEditVerdict.AlreadyCorrect:
                    applied.Add($"diameter already {HoleEditAcceptance.FormatMm(after.BoreMeters)}");
                    break;
                default:
                    // The landed member is named only when a write brought the bore within
                    // tolerance of the target.
                    applied.Add($"diameter {HoleEditAcceptance.FormatMm(before.BoreMeters)} → {HoleEditAcceptance.FormatMm(after.BoreMeters)}" + (landed is { } m ? $" (via {m})" : ""));
                    break;
            }

            // Outcomes are empty when ratio is null, so an unmeasured starting bore skips the
            // recess check entirely.
            var outcomes = CompanionOutcomes(companionsTried, before, after, ratio);
            var nonScaling = outcomes.Where(c => !c.Scaled).ToList();
            // A bore that landed is still reported as a silent failure when any recess missed its
            // scaled size.
            if (nonScaling.Count > 0)
            {
                // The bore landed, but a recess that must follow it did not.
                return OperationResult.SilentFailure(
                    $"edit_hole_wizard moved the bore of '{executionFeature.Name ?? spec.FeatureName}' from " +
                    $"{HoleEditAcceptance.FormatMm(before.BoreMeters)} to {HoleEditAcceptance.FormatMm(after.BoreMeters)}, but " +
                    $"{string.Join("; ", nonScaling.Select(s => s.Stall))}. " +
                    $"The hole's recess no longer matches its bore, so the fastener it was cut for will not seat. " +
                    $"Members written: {string.Join(", ", tried)}. " +
                    (family is HoleFamily.Legacy or HoleFamily.Ansi
                        ? "Set 'size' to a standard row that carries the recess you want."
                        : "Edit the driving dimension of the recess directly."));
            }

            foreach (var o in outcomes)
            {
                applied.Add(o.ToString());
            }
        }

        // The depth is checked again on the refreshed definition. When that definition could not
        // be read, the check is skipped and the depth is still listed as applied.
        if (spec.DepthMeters is double d && definitionAfter is not null)
        {
            var thread = SafeThreadDepth(definitionAfter);
            // The same threaded-or-plain choice as the write: thread depth when one is present,
            // else hole depth.
            var landedDepth = thread > 0.0 ? definitionAfter.ThreadDepth : definitionAfter.HoleDepth;
            if (Math.Abs(landedDepth - d) > ReadBackToleranceM)
            {
                return OperationResult.SilentFailure(
                    $"edit_hole_wizard set depth {UnitConvert.MetersToMm(d):F1} mm but the feature reads back " +
                    $"{UnitConvert.MetersToMm(landedDepth):F1} mm.");
            }

            applied.Add($"depth → {UnitConvert.MetersToMm(d):F1} mm");
        }

        if (spec.EndCondition is not null)
        {
            applied.Add($"end condition → {spec.EndCondition}");
        }

        // A success result is reached only after every requested part passed its check.
        // postExitTarget is attached so later calls can address the same feature after Edit
        // Assembly.
        return new OperationResult
        {
            Success = true,
            FeatureName = executionFeature.Name ?? spec.FeatureName,
            FeatureCountDelta = 0,
            UserFacingMessage =
                $"Edited Hole Wizard feature **{executionFeature.Name ?? spec.FeatureName}**: " +
                $"{string.Join(", ", applied)}.",
        }.WithDetail("targetRef", postExitTarget);
    }

    /// <summary>
    /// What an edit that changed nothing returns.
    /// </summary>
    private IOperationResult NothingChanged(string message, bool modelProvablyUnchanged)
    {
        // The restore point is kept when anything moved, even though the edit is reported as a
        // failure, so the drift can still be reverted.
        if (modelProvablyUnchanged)
        {
            // The model is where it was; a restore point registered for this edit would only
            // revert something it did not do.
            DiscardRestorePoints();
        }

        return OperationResult.SilentFailure(message);
    }

    /// <summary>
    /// The shape an un-judgeable result is built in. Never <see cref="OperationResult.SilentFailure"/>:
    /// that would be a false rejection once a measurement comes back 'unknown'.
    /// </summary>
    private static OperationResult VerificationIndeterminate(string message) => new()
    {
        Success = false,
        ErrorType = "VERIFICATION_INDETERMINATE",
        UserFacingMessage = message,
        Errors = new[] { message },
    };

    /// <summary>
    /// Resolves the requested diameter against the measured bore and refuses implausible values.
    /// </summary>
    internal static (double? TargetMeters, IOperationResult? Failure) ResolveDiameterTarget(
        HoleWizardEditSpec spec, double? measuredBoreMeters)
    {
        // Resolves the absolute or relative diameter against the measured bore. An unresolvable
        // request returns its failure with a null target.
        var (target, failure) = new HoleSizeTarget(spec.DiameterMeters, spec.Relative).Resolve(
            measuredBoreMeters, "edit_hole_wizard", spec.FeatureName);

        // The plausibility check runs only on a resolved target, as a drilled hole. Its refusal
        // replaces the target with null.
        if (target is not null)
        {
            var common = HoleSizeTarget.RefuseImplausible(
                "edit_hole_wizard", spec.FeatureName, HoleSizeSeed.DrilledHole, target.Value, spec.DiameterKey);
            if (common is not null)
            {
                return (null, common);
            }
        }

        return (target, failure);
    }

    /// <summary>
    /// The per-companion detail of a move, or empty when there is no scale — there is then no
    /// proportion for a recess to keep.
    /// </summary>
    internal static IReadOnlyList<CompanionOutcome> CompanionOutcomes(
        IReadOnlyList<HoleDiameterMember> companions,
        HoleSnapshot before,
        HoleSnapshot after,
        double? scale)
    {
        // Without a ratio there is no proportion to keep, so the list is empty and no recess can
        // fail.
        if (scale is not double ratio)
        {
            return Array.Empty<CompanionOutcome>();
        }

        var outcomes = new List<CompanionOutcome>();
        foreach (var member in companions)
        {
            // A companion absent before the edit is skipped. One absent after the edit gets After
            // null and so counts as not scaled.
            if (!before.Diameters.TryGetValue(member, out var b))
            {
                continue;
            }

            // Example: counterbore 14 mm with ratio 1.25 gives Expected 17.5 mm.
            outcomes.Add(new CompanionOutcome(
                member,
                b,
                b * ratio,
                after.Diameters.TryGetValue(member, out var a) ? a : null));
        }

        return outcomes;
    }

    /// <summary>
    /// Tries each diameter member the family exposes until one commits and the rebuilt bore
    /// measures at the requested diameter (or there is nothing left to try).
    /// </summary>
    private static DiameterAttempt ApplyDiameterAttempts(
        IFeature feature,
        IModelDoc2 targetDoc,
        IComponent2? component,
        HoleFamily family,
        double targetMeters,
        HoleSnapshot before,
        IReadOnlyList<HoleDiameterMember> companions,
        double? ratio)
    {
        // Writes accumulate in order. A refused write moves on, and so does a committed write
        // whose bore missed, so a later member may be written on top of an earlier commit.
        var writes = new List<DiameterWrite>();
        // WriteSet works from the members found in the before snapshot, so a member the hole did
        // not carry is never written.
        foreach (var member in HoleDiameterMembers.WriteSet(family, before.Diameters.Keys))
        {
            var attempt = CommitDiameter(feature, targetDoc, component, member, targetMeters, companions, before.Diameters, ratio);
            writes.Add(attempt);
            if (!attempt.Committed)
            {
                continue;
            }

            // Rebuilds so the bore is measured on the new geometry rather than the pre-write
            // faces.
            RebuildDeferral.RebuildForReadBack(targetDoc);
            if (FeatureCylindricalFaces.SmallestDiameterMeters(feature) is double bore
                && Math.Abs(bore - targetMeters) <= MeasuredToleranceM)
            {
                // Returns as soon as one member lands, and members after it are never written.
                return new DiameterAttempt(member, writes);
            }
        }

        return new DiameterAttempt(null, writes);
    }

    /// <summary>
    /// Each attempt reads a fresh definition and opens its own access, because the previous
    /// attempt's ModifyDefinition ended the last one. Failures come back as an uncommitted
    /// DiameterWrite with an observation, not as an exception.
    /// </summary>
    private static DiameterWrite CommitDiameter(
        IFeature feature,
        IModelDoc2 targetDoc,
        IComponent2? component,
        HoleDiameterMember member,
        double targetMeters,
        IReadOnlyList<HoleDiameterMember> companions,
        IReadOnlyDictionary<HoleDiameterMember, double> priorValues,
        double? ratio)
    {
        IWizardHoleFeatureData2 attempt;
        try
        {
            if (feature.GetDefinition() is not IWizardHoleFeatureData2 fresh)
            {
                return new DiameterWrite(member, false, "GetDefinition returned no hole definition");
            }
            attempt = fresh;
            // Failures while opening return before the release logic below, since no access was
            // gained.
            if (!attempt.AccessSelections(targetDoc, component))
            {
                return new DiameterWrite(member, false, "AccessSelections returned false");
            }
        }
        catch (Exception ex)
        {
            return new DiameterWrite(member, false, $"opening the definition threw {ex.GetType().Name}");
        }

        var committed = false;
        try
        {
            // A rejected value returns uncommitted, and the finally releases the access.
            if (!HoleDiameterMembers.Write(attempt, member, targetMeters))
            {
                return new DiameterWrite(member, false, "the property setter rejected the value");
            }

            // The companions are scaled by the bore's ratio in the same definition write.
            if (ratio is double scale)
            {
                foreach (var companion in companions)
                {
                    // The written member is excluded so it is not overwritten. Companions with no
                    // prior value are skipped, and the result of each companion write is not
                    // checked.
                    if (companion != member && priorValues.TryGetValue(companion, out var prior))
                    {
                        HoleDiameterMembers.Write(attempt, companion, prior * scale);
                    }
                }
            }

            // Companion writes ride in this same commit, so the bore and its recess change
            // together or not at all.
            committed = feature.ModifyDefinition(attempt, targetDoc, component);
            return new DiameterWrite(member, committed,
                committed ? "ModifyDefinition committed" : "ModifyDefinition returned false");
        }
        catch (Exception ex)
        {
            return new DiameterWrite(member, false, $"the write threw {ex.GetType().Name}");
        }
        finally
        {
            // Access is released only when nothing committed, matching ExecuteCore, which treats a
            // ModifyDefinition call as ending the access.
            if (!committed)
            {
                try { attempt.ReleaseSelectionAccess(); } catch { }
            }
        }
    }

    /// <summary>
    /// The explicit depth/end-condition writes mean nothing unless the hole kept them, and a
    /// depth commit lands on either <c>HoleDepth</c> or <c>ThreadDepth</c> depending on whether the
    /// callout can thread.
    /// </summary>
    private static bool DepthAndEndConditionPersisted(IWizardHoleFeatureData2? data, HoleWizardEditSpec spec)
    {
        // An unreadable definition, or any throw while reading, counts as not persisted. An end
        // condition the spec did not ask for is not checked.
        if (data is null)
        {
            return false;
        }

        try
        {
            if (spec.DepthMeters is double depth)
            {
                var landed = SafeThreadDepth(data) > 0.0 ? data.ThreadDepth : data.HoleDepth;
                if (Math.Abs(landed - depth) > ReadBackToleranceM)
                {
                    return false;
                }
            }

            if (spec.EndCondition == "through_all"
                && data.EndCondition != (int)swEndConditions_e.swEndCondThroughAll)
            {
                return false;
            }

            if (spec.EndCondition == "blind"
                && data.EndCondition != (int)swEndConditions_e.swEndCondBlind)
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The hole's family, read off its wizard type; when that read throws, a threaded hole is
    /// taken as tapped and any other as drilled.
    /// </summary>
    private static HoleFamily ReadHoleFamily(IWizardHoleFeatureData2 data)
    {
        // If the wizard type cannot be read, a nonzero thread depth is the only evidence left, so
        // it picks tapped over drilled.
        try
        {
            return WizardHoleType.FamilyOf(data.Type);
        }
        catch
        {
            return SafeThreadDepth(data) > 0.0 ? HoleFamily.Tapped : HoleFamily.Drilled;
        }
    }

    /// <summary>
    /// Stages the reverse of every write this edit will commit, in write order.
    /// </summary>
    private static List<PriorValue> StagePriorValues(
        IWizardHoleFeatureData2 data,
        HoleWizardEditSpec spec,
        HoleFamily family,
        bool diameterRequested)
    {
        // Order is size, diameter members, end condition, depth. RestoreDefinition applies them in
        // this order on one definition.
        var priors = new List<PriorValue>();

        if (spec.Size is not null)
        {
            int? standard = null;
            int? type = null;
            string? priorSize = null;
            // Any failed read leaves a null, and then no size prior is staged. A size change made
            // without one cannot be undone.
            try
            {
                standard = data.Standard2;
                type = data.FastenerType2;
                priorSize = data.FastenerSize;
            }
            catch
            {
            }

            if (standard is int std && type is int fastenerType && !string.IsNullOrWhiteSpace(priorSize))
            {
                priors.Add(new PriorValue(
                    $"size back to '{priorSize}'",
                    d =>
                    {
                        // Throws instead of returning false, because Apply is an Action. The
                        // exception leaves RestoreDefinition with its access released.
                        if (!d.ChangeStandard(std, fastenerType, priorSize!))
                        {
                            throw new InvalidOperationException(
                                $"ChangeStandard returned false for the prior callout '{priorSize}'.");
                        }
                    },
                    d => string.Equals(d.FastenerSize ?? "", priorSize, StringComparison.OrdinalIgnoreCase)));
            }
        }

        if (diameterRequested)
        {
            // Every member the part actually carries and the family declares.
            foreach (var member in HoleDiameterMembers.WriteSet(family, HoleDiameterMembers.Present(data)))
            {
                if (HoleDiameterMembers.Read(data, member) is not double prior)
                {
                    continue;
                }

                // The foreach variables are fresh on each iteration, so every lambda restores its
                // own member and value.
                priors.Add(new PriorValue(
                    $"{member} back to {UnitConvert.MetersToMm(prior).ToString("0.###", CultureInfo.InvariantCulture)} mm",
                    d => HoleDiameterMembers.Write(d, member, prior),
                    d => HoleDiameterMembers.Read(d, member) is double now
                         && Math.Abs(now - prior) <= ReadBackToleranceM));
            }
        }

        // Also staged for a depth-only edit, because writing a depth can switch the end condition
        // to blind.
        if (spec.EndCondition is not null || spec.DepthMeters is not null)
        {
            int? priorEndCondition = null;
            try
            {
                priorEndCondition = data.EndCondition;
            }
            catch
            {
            }

            if (priorEndCondition is int pec)
            {
                priors.Add(new PriorValue(
                    $"end condition back to code {pec}",
                    d => d.EndCondition = pec,
                    d => d.EndCondition == pec));
            }
        }

        if (spec.DepthMeters is not null)
        {
            // A threaded hole restores thread depth and tap-drill depth together. The tap-drill
            // value is restored only if it could be read.
            var priorThreadDepth = SafeThreadDepth(data);
            if (priorThreadDepth > 0.0)
            {
                var tapDrill = SafeDouble(() => data.TapDrillDepth);
                priors.Add(new PriorValue(
                    $"thread depth back to {UnitConvert.MetersToMm(priorThreadDepth):F1} mm",
                    d =>
                    {
                        d.ThreadDepth = priorThreadDepth;
                        if (tapDrill is double td)
                        {
                            d.TapDrillDepth = td;
                        }
                    },
                    d => Math.Abs(SafeThreadDepth(d) - priorThreadDepth) <= ReadBackToleranceM));
            }
            else if (SafeDouble(() => data.HoleDepth) is double priorHoleDepth)
            {
                // Staged only when the hole depth read back as a finite value.
                priors.Add(new PriorValue(
                    $"depth back to {UnitConvert.MetersToMm(priorHoleDepth):F1} mm",
                    d => d.HoleDepth = priorHoleDepth,
                    d => Math.Abs(d.HoleDepth - priorHoleDepth) <= ReadBackToleranceM));
            }
        }

        return priors;
    }

    /// <summary>
    /// Description labels the restore point. Apply writes onto an open definition. Verify checks a
    /// definition read after the commit.
    /// </summary>
    private sealed record PriorValue(
        string Description,
        Action<IWizardHoleFeatureData2> Apply,
        Func<IWizardHoleFeatureData2, bool> Verify);

    /// <summary>
    /// Registers the reverse of this edit. Inside an assembly the feature is resolved afresh and
    /// restored inside Edit Assembly, then verified once it is left.
    /// </summary>
    private void RegisterWizardHoleRestore(
        IFeature feature,
        IModelDoc2 targetDoc,
        IComponent2? component,
        CadTargetRef targetRef,
        IReadOnlyList<PriorValue> priors)
    {
        // Nothing is registered when nothing was staged, for example a spec whose only field is
        // the feature name.
        if (priors.Count == 0)
        {
            return;
        }

        // The restore closure returns true only when every prior was applied, committed and read
        // back.
        RegisterRestorePoint(
            $"Hole Wizard '{feature.Name}': " + string.Join(", ", priors.Select(p => p.Description)),
            () =>
            {
                // Outside an assembly, the captured feature and document are used directly.
                if (component is null)
                {
                    return RestoreDefinition(feature, targetDoc, null, priors);
                }

                // The name is read at restore time, since the feature may have been renamed. If
                // reading the name throws, the target reference's owning feature is used.
                string restoreFeatureName;
                try
                {
                    restoreFeatureName = feature.Name ?? targetRef.OwningFeature ?? "";
                }
                catch
                {
                    restoreFeatureName = targetRef.OwningFeature ?? "";
                }

                // Resolved again by name and component path with no persistent id, and any
                // resolver failure simply makes the restore report false.
                if (!CadTargetResolver.TryResolveFeature(
                        targetDoc,
                        supplied: null,
                        featureName: restoreFeatureName,
                        componentPath: targetRef.ComponentPath,
                        featurePid: null,
                        out var restore,
                        out _)
                    || !AssemblyMutationContext.TryEnter(restore, out var mutation, out _))
                {
                    return false;
                }

                // Disposed on every return, including the early false ones.
                using (mutation)
                {
                    if (mutation.ExecutionFeature is not { } feature2)
                    {
                        return false;
                    }
                    if (!RestoreDefinition(feature2, mutation.TopDocument, mutation.Component, priors))
                    {
                        return false;
                    }

                    // The priors are checked again after leaving Edit Assembly, on the feature
                    // SolidWorks hands back.
                    return mutation.TryExitAndVerify(
                        post => (post.AssemblyFeature ?? post.Feature)?.GetDefinition() is IWizardHoleFeatureData2 checkData
                            && priors.All(p => p.Verify(checkData)),
                        out _,
                        out _);
                }
            });
    }

    /// <summary>
    /// Applies every prior to a fresh definition, commits it and checks each prior on a new read.
    /// </summary>
    private static bool RestoreDefinition(
        IFeature feature,
        IModelDoc2 document,
        IComponent2? component,
        IReadOnlyList<PriorValue> priors)
    {
        // Access is needed for every prior's write and is released below unless ModifyDefinition
        // consumed it.
        if (feature.GetDefinition() is not IWizardHoleFeatureData2 data)
        {
            return false;
        }

        if (!data.AccessSelections(document, component))
        {
            return false;
        }

        var committed = false;
        try
        {
            // Applied in staging order. A prior that throws stops the loop, and the finally still
            // releases the access.
            foreach (var prior in priors)
            {
                prior.Apply(data);
            }

            committed = feature.ModifyDefinition(data, document, component);
        }
        finally
        {
            if (!committed)
            {
                try { data.ReleaseSelectionAccess(); } catch { }
            }
        }

        if (!committed)
        {
            return false;
        }

        // The definition is read again so verification sees what the commit actually stored, not
        // the in-memory edits.
        return feature.GetDefinition() is IWizardHoleFeatureData2 checkData
               && priors.All(p => p.Verify(checkData));
    }

    /// <summary>
    /// Reads a hole value that some callouts lack, as <c>null</c> when the read throws or is not finite.
    /// </summary>
    private static double? SafeDouble(Func<double> read)
    {
        // NaN and infinity become null, the same as a throw, so callers only ever compare finite
        // values.
        try
        {
            var value = read();
            return double.IsFinite(value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The integer counterpart, used for the end condition in snapshots, where a throw becomes
    /// null.
    /// </summary>
    private static int? SafeInt(Func<int> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Absent <c>ThreadDepth</c> is the normal state of a plain hole, so it reads as zero and
    /// does not throw.
    /// </summary>
    private static double SafeThreadDepth(IWizardHoleFeatureData2 data)
    {
        // Returns zero both for an unthreaded hole and when the read throws. Callers treat only a
        // value above zero as threaded.
        try
        {
            return data.ThreadDepth;
        }
        catch
        {
            return 0.0;
        }
    }

    /// <summary>
    /// A standards callout can throw rather than return an empty string; both read as empty.
    /// </summary>
    private static string SafeCallout(IWizardHoleFeatureData2? data)
    {
        // Never returns null, so the ordinal callout comparison in NothingMoved needs no null
        // handling.
        if (data is null)
        {
            return "";
        }

        try
        {
            return data.FastenerSize ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// One reading of a hole's physical size, read through the guarded accessors so a failing
    /// read cannot throw out of the operation.
    /// </summary>
    private static HoleSnapshot Capture(double? boreMeters, IWizardHoleFeatureData2? data, HoleFamily family)
    {
        // With no definition, only the measured bore survives, and the empty diameter map makes
        // every companion read as missing.
        if (data is null)
        {
            return HoleSnapshot.Empty with { BoreMeters = boreMeters };
        }
        return new HoleSnapshot(
            boreMeters,
            SafeCallout(data),
            SafeInt(() => data.EndCondition),
            SafeDouble(() => data.HoleDepth),
            SafeDouble(() => data.ThreadDepth),
            HoleDiameterMembers.ReadAll(data, family));
    }

    /// <summary>
    /// <c>true</c> when nothing the tool was asked about has moved — the hole is provably where
    /// it was before the edit, and 'Nothing changed' is a measurement rather than a claim.
    /// </summary>
    internal static bool NothingMoved(HoleSnapshot before, HoleSnapshot after)
    {
        // Any single difference returns false. The callout is compared exactly, and two null end
        // conditions count as equal.
        if (!string.Equals(before.Callout, after.Callout, StringComparison.Ordinal))
        {
            return false;
        }

        if (before.EndCondition != after.EndCondition)
        {
            return false;
        }

        if (!SameOptional(before.HoleDepth, after.HoleDepth, ReadBackToleranceM))
        {
            return false;
        }

        if (!SameOptional(before.ThreadDepth, after.ThreadDepth, ReadBackToleranceM))
        {
            return false;
        }

        // The bore uses the measurement tolerance, while depths and members use the tighter
        // read-back tolerance.
        if (!SameOptional(before.BoreMeters, after.BoreMeters, MeasuredToleranceM))
        {
            return false;
        }

        return HoleDiameterMembers.SameValues(before.Diameters, after.Diameters, ReadBackToleranceM);
    }

    /// <summary>
    /// <c>true</c> when the two agree within <paramref name="tolerance"/>, and specifically:
    /// <b>both absent counts as the same</b>.
    /// </summary>
    private static bool SameOptional(double? a, double? b, double tolerance)
    {
        // Example: 5.0000 and 5.0000005 mm are the same within 1e-6 m, null and null are the same,
        // and null and 5 are different.
        return a.HasValue ? b.HasValue && Math.Abs(a.Value - b.Value) <= tolerance : !b.HasValue;
    }
}
