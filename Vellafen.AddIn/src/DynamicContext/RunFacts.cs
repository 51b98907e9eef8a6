using System;
using System.Linq;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The repair runway, read fresh each round because the runway is earned by
/// mutations.
/// </summary>
public sealed record RecoveryFacts(
    bool LastMutationFailed,
    System.Collections.Generic.IReadOnlyDictionary<string, int> ExhaustedTools)
{
    /// <summary>
    /// The exhausted failure count recorded for <paramref name="toolName"/>,
    /// or zero when it has none.
    /// </summary>
    public int DistinctFailuresOf(string toolName)
        => ExhaustedTools.TryGetValue(toolName, out var n) ? n : 0;

    /// <summary>
    /// Failures recorded against the goal signature of the target that
    /// <paramref name="input"/> names for <paramref name="toolName"/>.
    /// </summary>
    public int DistinctFailuresOf(
        string toolName,
        System.Collections.Generic.IReadOnlyDictionary<string, object?>? input)
    {
        // The lookup key is rebuilt the same way the guard builds it. If TargetOf or
        // BuildGoalSignature change, this key stops matching the entries DeriveExhaustedTools
        // stored, and every target reads as zero failures.
        var target = RepeatedFailureGuard.TargetOf(toolName, input);
        var signature = RepeatedFailureGuard.BuildGoalSignature(toolName, target);
        return ExhaustedTools.TryGetValue(signature, out var n) ? n : 0;
    }
}

/// <summary>
/// What the tree's NEWEST feature is, independent of the mutation ledger, and
/// what else is true of it, so the run derives it once.
/// </summary>
public sealed record NewestFeatureFacts(
    string Name,
    string ToolName,
    bool IsUnconsumedSketchCreatedThisRun,
    bool LedgerTailMayNotBeTreeTail);

/// <summary>
/// The record-derived facts for this round: the build's own account of itself,
/// separate from the tool outputs it can be fooled into acting on.
/// </summary>
public sealed record RunFacts(
    RunPlanFacts Plan,
    BuildEvidenceFacts Evidence,
    VerificationFacts Verification,
    RecoveryFacts Recovery,
    NewestFeatureFacts NewestFeature,
    ConceptAcceptanceReport ConceptAcceptance = null!,
    AgentTurnScope Scope = AgentTurnScope.Build,
    string DocType = null!,
    AssemblyFacts Assembly = null!)
{
    public static RunFacts Derive(LoopExecutionContext ctx)
    {
        // A plan counts as structured only when it was authored that way. Any other StructuredPlan
        // is treated as null here but still marks the plan as a flat list in DerivePlanFacts.
        var structuredPlan = ctx.StructuredPlan is { StructuredAuthoring: true } authored ? authored : null;
        var structuredSteps = structuredPlan?.Steps;

        var plan = DerivePlanFacts(ctx, structuredPlan, structuredSteps);
        var evidence = DeriveEvidenceFacts(ctx, structuredSteps);
        var verification = new VerificationFacts(
            ctx.Gate.PostMutationVerificationRequired,
            ctx.Gate.PostMutationVerificationSatisfied,
            ctx.Gate.PostMutationSawHierarchyProbe,
            PostMutationGate.StructuralLegAnswered(ctx),
            BuildControlLoop.CurrentVerificationReceipt(ctx).State,
            BuildControlLoop.AnyRunMutationFailed(ctx),
            BuildControlLoop.FailedRunMutations(ctx),
            BuildControlLoop.AnyRunRollbackFailed(ctx),
            PostMutationGate.TreeLegCanSpeak(ctx.Gate.CurrentMutationReceipt),
            ctx.Gate.CurrentMutationReceipt?.Intent ?? default,
            PostMutationGate.StructuralLegCanSpeak(ctx.Gate.CurrentMutationReceipt));
        var recovery = new RecoveryFacts(
            LastMutationFailed: ctx.Gate.LastNativeMutationFailed,
            ExhaustedTools: DeriveExhaustedTools(ctx));

        return new RunFacts(plan, evidence, verification, recovery,
                            DeriveNewestFeature(ctx),
                            DeriveConceptAcceptance(ctx), ctx.Scope, ctx.DocType, DeriveAssemblyFacts(ctx));
    }

    /// <summary>Native mate successes and the measured interference count of
    /// this run.</summary>
    private static AssemblyFacts DeriveAssemblyFacts(LoopExecutionContext ctx)
    {
        var nativeMates = 0;
        // Successes of add_mate and edit_mate are added together, so editing a mate raises the
        // count just as adding one does.
        foreach (var tool in MateTools) nativeMates += SuccessCount(ctx, tool);
        return new AssemblyFacts(nativeMates, ctx.Measurements.MeasuredInterferenceCount);
    }

    /// <summary>How much of the declared concept criteria is met — null when
    /// none are declared. Reads the criteria the run declared and the
    /// measurements the tools already recorded; nothing is recomputed.</summary>
    private static Vellafen.AddIn.Core.Concepts.ConceptAcceptanceReport? DeriveConceptAcceptance(
        LoopExecutionContext ctx)
    {
        // When no criteria are declared, the report is null even though the record's type is
        // non-nullable. Callers must check for null.
        if (ctx.ConceptCriteria.Count == 0) return null;
        var measurements = new Vellafen.AddIn.Core.Concepts.ConceptBuildMeasurements(
            MassKg: ctx.Measurements.MeasuredMassKg,
            MaterialName: ctx.Measurements.MeasuredMaterialName,
            ToolSuccessCounts: new System.Collections.Generic.Dictionary<string, int>(
                ctx.Ledger.NativeToolSuccessCounts, System.StringComparer.OrdinalIgnoreCase),
            BoltCircles: ctx.Measurements.MeasuredBoltCircles.Count > 0
                ? ctx.Measurements.MeasuredBoltCircles.ToList() : null,
            BoundingBoxMm: ctx.Measurements.MeasuredBoundingBoxMm,
            SolidBodyCount: ctx.Measurements.MeasuredSolidBodyCount,
            BodyIslandCount: ctx.Measurements.MeasuredBodyIslandCount,
            LoneBodyNames: ctx.Measurements.MeasuredLoneBodyNames,
            DensityKgPerM3: ctx.Measurements.MeasuredDensityKgPerM3,
            ComponentCount: ctx.Measurements.MeasuredComponentCount,
            Grounding: ctx.Measurements.MeasuredAssemblyGrounding,
            Bodies: ctx.Measurements.MeasuredBodies,
            Shape: ctx.Measurements.MeasuredShape,
            EquationReadings: ctx.Measurements.EquationReadings.Values.ToList(),
            SavedDocuments: ctx.Ledger.SavedFilesThisRun.ToList());
        return Vellafen.AddIn.Core.Concepts.ConceptAcceptanceEvaluator.Evaluate(
            ctx.ConceptCriteria, measurements);
    }

    private static RunPlanFacts DerivePlanFacts(
        LoopExecutionContext ctx,
        ActivePlanState? structured,
        System.Collections.Generic.IReadOnlyList<PlanStep>? structuredSteps)
    {
        // A non-null StructuredPlan that is not authored produces FlatList even when PlanSteps is
        // empty.
        var kind = structured != null ? RunPlanKind.Structured
                 : ctx.PlanSteps.Count > 0 || ctx.StructuredPlan != null ? RunPlanKind.FlatList
                 : RunPlanKind.None;
        var completion = PlanStepCompletionEvaluator.Evaluate(ctx);
        return new RunPlanFacts(
            Kind: kind,
            StepCount: structuredSteps?.Count ?? ctx.PlanSteps.Count,
            IsComplete: completion.IsComplete,
            IncompleteSteps: completion.IncompleteSteps,
            PrimaryBlocker: completion.PrimaryBlocker,
            HasBlockedStep: structured?.HasBlockedStep ?? false,
            AllStepsResolved: structured?.EveryStepIsDone(ctx.Ledger.CommittedFeaturesThisRun) ?? true,
            ResolvedStepCount: structuredSteps?.Count(s => s.Status is PlanStepStatus.Completed
                                                            or PlanStepStatus.Skipped)
                              ?? completion.CompletedStepCount,
            WorkingStep: structured != null ? PlanStepCompletionEvaluator.WorkingStepOf(structured) : null,
            StepsAreTracked: completion.StepsAreTracked);
    }

    private static BuildEvidenceFacts DeriveEvidenceFacts(
        LoopExecutionContext ctx,
        System.Collections.Generic.IReadOnlyList<PlanStep>? structuredSteps)
    {
        // Mutation labels native tools actually completed with — not plan
        // checkboxes, not script methods.
        var nativeModifications = 0;
        foreach (var (modTool, modCount) in ctx.Ledger.NativeToolSuccessCounts)
        {
            // Sketch creation, revert and delete are left out, so undoing or deleting does not
            // count as modelling progress. For example, two extrudes and one delete_feature give
            // two modifications.
            if (modCount > 0
                && AgentToolRegistry.IsModelMutating(modTool)
                && !string.Equals(modTool, "create_sketch", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(modTool, "revert_last_step", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(modTool, "delete_feature", StringComparison.OrdinalIgnoreCase))
            {
                nativeModifications += modCount;
            }
        }

        return new BuildEvidenceFacts(
            AnyNativeToolInvoked: ctx.Ledger.NativeFeatureEngineInvokedThisLoop,
            MacroMutatedThisRun: ctx.Step.CapturedMacroEmit != null,
            ModelChanged: ctx.Ledger.ModelChanges.Any,
            SolidifyingSuccessCount: SuccessCount(ctx, "create_boss_extrude")
                         + SuccessCount(ctx, "create_cut_extrude")
                         + SuccessCount(ctx, "create_revolve_boss"),
            HoleCredits: PlanStepCompletionEvaluator.HoleCredits(ctx),
            HasCommittedBuildMutation:
                SuccessCount(ctx, "create_boss_extrude") > 0
                || SuccessCount(ctx, "create_cut_extrude") > 0
                || SuccessCount(ctx, "create_revolve_boss") > 0
                || SuccessCount(ctx, "create_hole_wizard") > 0
                || SuccessCount(ctx, "create_bolt_circle") > 0
                || SuccessCount(ctx, "set_material") > 0,
            nativeModifications > 0,
            structuredSteps != null && structuredSteps.Any(s => s.Status == PlanStepStatus.Completed),
            ExistingSolidBodyObserved: ctx.Ledger.ObservedExistingSolidBody,
            EmptyDocumentObserved: ctx.Ledger.ObservedEmptyDocument,
            VerifiableMutationSuccessCount: nativeModifications,
            DroppedPastTheRoundCap: ctx.Ledger.DroppedPastTheRoundCap.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// The newest feature that is STILL TRUE of the SOLIDWORKS tree — i.e. it
    /// was built this run AND has not been removed (deep undo can delete a
    /// newly-built one; this returns null when that happened).
    /// </summary>
    private static NewestFeatureFacts? DeriveNewestFeature(LoopExecutionContext ctx)
    {
        // The search runs from the end and skips features that were deleted or built in another
        // document. Undoing the newest feature therefore falls back to the one before it, and the
        // result is null only when no committed feature remains.
        var index = ctx.Ledger.CommittedFeaturesThisRun.FindLastIndex(f =>
            !ctx.Ledger.FeaturesRemovedThisRun.Contains(f.Name)
            && WasBuiltIn(ctx.Ledger.WorkingDocument, f));
        if (index < 0) return null;
        var newest = ctx.Ledger.CommittedFeaturesThisRun[index];
        return new NewestFeatureFacts(
            newest.Name,
            newest.ToolName,
            string.Equals(newest.ToolName, "create_sketch", StringComparison.OrdinalIgnoreCase)
                || string.Equals(newest.ToolName, "create_3d_sketch", StringComparison.OrdinalIgnoreCase),
            LedgerIsBehindTheTree(ctx));
    }

    /// <summary>Whether a ledger feature belongs to the document being built.
    /// A feature with no provenance, or a run with no working document, is
    /// accepted.</summary>
    private static bool WasBuiltIn(BuildDocument workingDocument, CommittedFeature feature)
        => workingDocument == null
           || string.IsNullOrWhiteSpace(feature.DocumentKey)
           || BuildDocument.Named(feature.DocumentKey).NamesTheSameDocumentAs(workingDocument);

    /// <summary>Whether a pending create mutation expects a feature that the
    /// ledger does not yet name as its last row.</summary>
    private static bool LedgerIsBehindTheTree(LoopExecutionContext ctx)
    {
        var tool = ctx.Gate.PendingMutationToolName;
        if (string.IsNullOrWhiteSpace(tool)
            || Vellafen.FeatureEngine.Contracts.MutationIntentPolicy.Infer(tool)
                != Vellafen.FeatureEngine.Contracts.MutationIntent.Create)
        {
            return false;
        }

        var expectedFeatureName = ctx.Gate.CurrentMutationReceipt?.ExpectedFeatureName;
        if (string.IsNullOrWhiteSpace(expectedFeatureName))
        {
            // A create mutation with no expected name cannot be matched against the ledger tail,
            // so the ledger is assumed to be behind.
            return true;
        }

        // An empty ledger can never hold the feature a pending create expects, so it counts as
        // behind.
        return ctx.Ledger.CommittedFeaturesThisRun.Count == 0
            || !FeatureNameNormalizer.SameFeature(
                ctx.Ledger.CommittedFeaturesThisRun[^1].Name,
                expectedFeatureName);
    }

    private static readonly string[] MateTools = { "add_mate", "edit_mate" };

    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, int>
        EmptyToolCounts = new System.Collections.Generic.Dictionary<string, int>(
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The goal signatures that failed at least six times, keyed both by the
    /// bare tool name and by the full signature.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyDictionary<string, int> DeriveExhaustedTools(
        LoopExecutionContext ctx)
    {
        if (ctx.Gate.RepeatedNativeFailureCounts.Count == 0)
        {
            // The shared empty map is returned instead of a new one, so a round with no failures
            // allocates nothing. It is exposed only as read-only, so callers cannot change it.
            return EmptyToolCounts;
        }

        // With the guard disabled, stale goal signatures in the ledger stay inert.
        if (!RepeatedFailureGuard.IsEnabled())
        {
            return EmptyToolCounts;
        }

        System.Collections.Generic.Dictionary<string, int>? governed = null;
        foreach (var (signature, count) in ctx.Gate.RepeatedNativeFailureCounts)
        {
            // Six is the exhaustion threshold. A signature at five failures is left out entirely,
            // so DistinctFailuresOf reports zero for it, not five.
            if (count < 6)
            {
                continue;
            }

            if (!RepeatedFailureGuard.IsGoalSignature(signature))
            {
                continue;
            }

            // A goal signature is split at its first '|'. A pipe at index zero would give an empty
            // tool name, and no pipe gives no prefix, so both are skipped rather than keyed.
            var pipe = signature.IndexOf('|');
            if (pipe <= 0)
            {
                continue;
            }

            // Dual-key the verdict: the bare-tool key serves the
            // DistinctFailuresOf(tool) lookup, while the full signature
            // tells which target actually crossed.
            governed ??= new System.Collections.Generic.Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);
            // Several signatures can share one tool prefix, and each overwrites this bare-tool
            // key, so the bare key ends up holding whichever signature's count the enumeration
            // reaches last, not the largest one. Example: "tool|a" at 7, then "tool|b" at 6,
            // leaves "tool" at 6.
            governed[signature.Substring(0, pipe)] = count;
            governed[signature] = count;
        }

        // governed is created only once some signature passes every filter, so a round with
        // failures but none of them exhausted still returns the shared empty map.
        return governed ?? EmptyToolCounts;
    }

    private static int SuccessCount(LoopExecutionContext ctx, string toolName)
        => PlanStepCompletionEvaluator.SuccessCount(ctx, toolName);
}
