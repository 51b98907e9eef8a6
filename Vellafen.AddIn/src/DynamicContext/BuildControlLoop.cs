using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.Shared;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Native build execution control shared by CLI and sidebar runners.
/// Keeps per-run success accounting, failure gating, and verification gates
/// centralized so every surface uses the same thresholds and error codes.
/// </summary>
public static class BuildControlLoop
{
    /// <summary>The turn scopes the acceptance checks tell apart: a repair is a single-action turn.</summary>
    public static class TaskScope
    {
        public const AgentTurnScope Repair = AgentTurnScope.Action;
    }

    /// <summary>
    /// A repeated call whose tool name and input match an earlier one gets this many tries before
    /// it counts as stuck.
    /// </summary>
    public const int MaxIdenticalCallAttempts = 2;
    /// <summary>
    /// Retries of the same blocked call before it stops counting as a fresh attempt.
    /// </summary>
    public const int MaxSameRunnerBlockRetries = 3;
    /// <summary>
    /// Runner blocks allowed in a row with no progress before the run should hard-stop, so the loop
    /// cannot spin on refusals.
    /// </summary>
    public const int MaxRunnerBlocksWithoutProgress = 6;
    /// <summary>
    /// Block reasons start with this code, possibly followed by detail, which is why
    /// IsPostMutationVerifyBlock compares by prefix rather than equality.
    /// </summary>
    public const string PostMutationVerifyRequiredCode = "POST_MUTATION_VERIFY_REQUIRED";
    public const string RunnerBlockedErrorType = "RUNNER_BLOCKED";

    /// <summary>The canonical verification-gate block reason, matched by prefix everywhere it is compared.</summary>
    public static bool IsPostMutationVerifyBlock(string? blockReason)
        => blockReason is not null && blockReason.StartsWith(PostMutationVerifyRequiredCode, StringComparison.Ordinal);
    /// <summary>
    /// The wording lives in BlockMessageFormatter so CLI and sidebar report a block identically.
    /// </summary>
    public static string FormatRunnerBlockedMessage(string toolName, string blockReason)
        => BlockMessageFormatter.RunnerBlocked(toolName, blockReason);

    /// <summary>
    /// Appends the single-sentence imperative to a successful mutation result when a posted
    /// receipt is waiting for the tree.
    /// </summary>
    public static string AttachArmedVerificationNotice(LoopExecutionContext ctx, string toolName, string resultJson)
        => MutationReceiptLedger.AttachArmedVerificationNotice(ctx, toolName, resultJson);

    /// <summary>
    /// When the host settled the change itself (a post-rebuild error count and the dirty state
    /// the mutation left), the sentence that says so rides the same result the receipt abstains
    /// from.
    /// </summary>
    public static string AttachHostVerifiedNotice(LoopExecutionContext ctx, string toolName, string resultJson)
        => MutationReceiptLedger.AttachHostVerifiedNotice(ctx, toolName, resultJson);

    /// <summary>
    /// The set is case-insensitive, so "List_Features" counts as a probe; blank names never do.
    /// </summary>
    public static bool IsVerificationProbe(string toolName) =>
        !string.IsNullOrWhiteSpace(toolName) && VerificationProbes.Contains(toolName);

    /// <summary>
    /// Tree probes of any document mode count here, not only those the current mutation would be
    /// asked for.
    /// </summary>
    internal static bool IsHierarchyVerificationProbe(string toolName)
        => PostMutationVerificationContract.HierarchyProbes.Contains(toolName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only the mass, topology and rebuild probes; screenshots and face lookups are verification
    /// probes but never satisfy the structural leg.
    /// </summary>
    internal static bool IsStructuralVerificationProbe(string toolName)
        => PostMutationVerificationContract.StructuralProbes.Contains(toolName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Post-mutation verification only makes sense when the task is multi-step (mutation, then
    /// verification). A plain read task has no follow-up step to take.
    /// </summary>
    public static bool IsVerificationGateActive(LoopExecutionContext ctx, bool readOnlyMode)
        => !readOnlyMode && AgentRunOrchestrator.RequiresMultiStepExecution(ctx);

    /// <summary>
    /// Null means the call may run; any text is the reason it is blocked and goes to
    /// FormatRunnerBlockedMessage.
    /// </summary>
    public static string? TryGetToolBlockReason(
        LoopExecutionContext ctx,
        string toolName,
        IReadOnlyDictionary<string, object> input,
        bool readOnlyMode)
        => ToolBlockPolicy.Evaluate(ctx, toolName, input, readOnlyMode);

    /// <summary>
    /// Records claimed host outcomes from native tool results so per-run success counts,
    /// true feature counts, and verification acknowledgement stay accurate across surfaces.
    /// </summary>
    public static void RecordNativeToolOutcome(
        LoopExecutionContext ctx,
        string toolName,
        string resultJson,
        IReadOnlyDictionary<string, object> input)
        => MutationReceiptLedger.RecordNativeToolOutcome(ctx, toolName, resultJson, input);

    /// <summary>
    /// Pure satisfaction rule for the post-mutation gate over explicit flags.
    /// </summary>
    internal static bool IsPostMutationGateSatisfied(
        bool sawHierarchyProbe,
        bool sawStructuralOrVisualProbe,
        VerificationState state,
        bool rollbackFailed,
        bool receiptSelfVerified = false,
        bool treeLegCanSpeak = true,
        bool everyStatedExpectationWasMet = true)
        => MutationReceiptLedger.IsPostMutationGateSatisfied(
            sawHierarchyProbe,
            sawStructuralOrVisualProbe,
            state,
            rollbackFailed,
            receiptSelfVerified,
            treeLegCanSpeak,
            everyStatedExpectationWasMet);

    /// <summary>
    /// Parses a verification-probe result and, on a successful call, folds its evidence into the
    /// posted receipt (or records a free-standing acknowledgement when no receipt is open).
    /// </summary>
    public static void RecordProbeOutcome(LoopExecutionContext ctx, string toolName, string resultJson)
        => MutationReceiptLedger.RecordProbeOutcome(ctx, toolName, resultJson);

    /// <summary>
    /// When the run may not stop, these are the probes the posted receipt has not yet seen.
    /// </summary>
    internal static IReadOnlyCollection<string> ProbesTheOpenGateIsWaitingOn(LoopExecutionContext ctx)
        => MutationReceiptLedger.ProbesTheOpenGateIsWaitingOn(ctx);

    /// <summary>
    /// Null when the run has no receipt yet.
    /// </summary>
    public static VerificationReceipt? CurrentVerificationReceipt(LoopExecutionContext ctx)
        => MutationReceiptLedger.CurrentVerificationReceipt(ctx);

    /// <summary>Whether the run's latest receipt is a verified receipt.</summary>
    public static bool HasVerifiedReceipt(LoopExecutionContext ctx)
        => MutationReceiptLedger.HasVerifiedReceipt(ctx);

    /// <summary>
    /// Like AllMutationsHostVerified, but limited to mutations that change geometry.
    /// </summary>
    public static bool AllGeometryMutationsHostVerified(LoopExecutionContext ctx)
        => MutationReceiptLedger.AllGeometryMutationsHostVerified(ctx);

    public static bool AllMutationsHostVerified(LoopExecutionContext ctx)
        => MutationReceiptLedger.AllMutationsHostVerified(ctx);

    /// <summary>
    /// Whether this run recorded a failed mutation.
    /// </summary>
    public static bool AnyRunMutationFailed(LoopExecutionContext ctx)
        => MutationReceiptLedger.AnyRunMutationFailed(ctx);

    /// <summary>
    /// The tools whose calls this run recorded as failed mutations.
    /// </summary>
    public static IReadOnlyList<string> FailedRunMutations(LoopExecutionContext ctx)
        => MutationReceiptLedger.FailedRunMutations(ctx);

    /// <summary>
    /// Findings the host reported beyond the intended change that are still unresolved.
    /// </summary>
    internal static IReadOnlyList<HostFinding> OutstandingCollateral(LoopExecutionContext ctx)
        => MutationReceiptLedger.OutstandingCollateral(ctx);

    /// <summary>
    /// Changes the host reported as only partly applied.
    /// </summary>
    internal static IReadOnlyList<HostFinding> PartlyLandedChanges(LoopExecutionContext ctx)
        => MutationReceiptLedger.PartlyLandedChanges(ctx);

    /// <summary>Every task-listed thing this run substituted for another.</summary>
    public static IReadOnlyList<string> Substitutions(LoopExecutionContext ctx)
        => MutationReceiptLedger.Substitutions(ctx);

    /// <summary>
    /// The fail-closed signal: whether this run recorded a rollback-failed outcome.
    /// </summary>
    public static bool AnyRunRollbackFailed(LoopExecutionContext ctx)
        => MutationReceiptLedger.AnyRunRollbackFailed(ctx);

    /// <summary>
    /// Total host-confirmed native successes across ALL of this run's tools (repeated calls
    /// of the same tool each count).
    /// </summary>
    public static int TotalNativeSuccessCount(LoopExecutionContext ctx)
        => NativeSuccessAccounting.TotalSuccessCount(ctx);

    /// <summary>
    /// Counts for one tool name only; TotalNativeSuccessCount sums across all tools.
    /// </summary>
    public static int GetSuccessCount(LoopExecutionContext ctx, string toolName)
        => NativeSuccessAccounting.SuccessCount(ctx, toolName);

    /// <summary>
    /// Feeds the counters that ShouldHardStopRunnerBlocks compares with the limits above.
    /// </summary>
    public static void RecordRunnerBlockedTool(LoopExecutionContext ctx, string toolName, string reason)
        => RunnerBlockAccounting.RecordBlockedTool(ctx, toolName, reason);

    /// <summary>
    /// Reads only the gate state, so it can be checked without recording anything new.
    /// </summary>
    public static bool ShouldHardStopRunnerBlocks(LoopExecutionContext ctx)
        => RunnerBlockAccounting.ShouldHardStop(ctx.Gate);

    /// <summary>
    /// The text shown when the run exits because of runner blocks.
    /// </summary>
    public static string BuildRunnerBlockExitSummary(LoopExecutionContext ctx)
        => RunnerBlockAccounting.BuildExitSummary(ctx);

    // The tree can only confirm the tree. Area, perimeter, centroid and bounding box are
    // answered by the kernel off the bodies themselves, and a screenshot is the one channel
    // that says whether what the tree built is what the drawing shows.
    private static readonly IReadOnlyList<string> CorroboratingProbes = new[]
    {
        "capture_model_screenshot",
        "locate_face",
        "get_feature_details",
        "get_feature_dimensions"
    };

    /// <summary>
    /// Built once from the three lists; a name in more than one list appears once, and lookups
    /// ignore case.
    /// </summary>
    private static readonly HashSet<string> VerificationProbes = new(
        PostMutationVerificationContract.HierarchyProbes
            .Concat(PostMutationVerificationContract.StructuralProbes)
            .Concat(CorroboratingProbes),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The probe pair every mutating run is graded on, as data.
    /// </summary>
    public static class PostMutationVerificationContract
    {
        /// <summary>
        /// Sent to the model as-is; it relies on tools running in emitted order, so probes placed
        /// before the mutations clear the gate for all of them.
        /// </summary>
        public const string ProbesFirstClearsTheWholeBatch =
            "Tools run in the order you emit them, so the two probes clear this gate for "
            + "every mutation behind them — one verification covers the whole batch and no "
            + "round is spent waiting.";

        /// <summary>Tree-capable probe names for a document mode.</summary>
        public static IReadOnlyList<string> HierarchyProbesFor(string docType) =>
            VellafenDocTypes.Is(docType, "Assembly")
                ? AssemblyHierarchyProbes
                : PartHierarchyProbes;

        /// <summary>
        /// Names the probe that proves the tree this specific mutation changed. Document mode
        /// decides only for ownerless calls.
        /// </summary>
        public static IReadOnlyList<string> HierarchyProbesFor(MutationReceipt? mutation, string? docType)
        {
            // With no receipt, only the document mode decides: assembly gets component and mate
            // listings, anything else gets the part listings.
            if (mutation is null) return HierarchyProbesFor(docType);
            // Mates change constraints, not material, so only the mate listing shows them.
            if (AgentToolRegistry.ConstrainsWithoutMovingMaterial(mutation.ToolName))
                return MateHierarchyProbes;
            // Adding, removing or moving an instance changes the component list, not any feature
            // tree.
            if (ComponentInstanceMutations.Contains(mutation.ToolName))
                return ComponentInstanceHierarchyProbes;
            // A component path means the feature went into that component's own tree; without one
            // it counts as a part feature.
            return !string.IsNullOrWhiteSpace(mutation.ComponentPath)
                ? ComponentFeatureHierarchyProbes
                : PartHierarchyProbes;
        }

        /// <summary>
        /// Checks a probe against the list for this particular mutation, so for a mate only
        /// list_mates counts, even inside an assembly.
        /// </summary>
        public static bool HierarchyProbeCorroborates(
            string probeToolName,
            MutationReceipt? mutation,
            string? docType) =>
            HierarchyProbesFor(mutation, docType).Contains(probeToolName, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every list above is non-empty, so index 0 always exists.
        /// </summary>
        public static string HierarchyProbeFor(MutationReceipt? mutation, string? docType) =>
            HierarchyProbesFor(mutation, docType)[0];

        /// <summary>
        /// Drops any name not in ProbeToolCatalog so the model is never told to call a tool it
        /// cannot call.
        /// </summary>
        public static IReadOnlyList<string> AdvertisedHierarchyProbesFor(MutationReceipt? mutation, string? docType) =>
            Advertised(HierarchyProbesFor(mutation, docType));

        // Opening-derived mode is an ownerless caller's answer; a targeted caller passes
        // its receipt so an assembly-feature mutation still learns the part probe.
        public static IReadOnlyList<string> AdvertisedHierarchyProbesFor(string? docType) =>
            Advertised(HierarchyProbesFor(docType));

        /// <summary>
        /// The whole gate as one requirement sentence.
        /// </summary>
        public static string RequirementSentenceFor(string? docType) =>
            RequirementSentenceFor(null, docType);

        /// <summary>
        /// Sample: a part mutation gives "(list_features or list_features_ui_order) AND
        /// (get_mass_properties or get_body_topology or rebuild_and_collect_diagnostics)" if all
        /// are registered.
        /// </summary>
        public static string RequirementSentenceFor(MutationReceipt? mutation, string? docType)
        {
            // If filtering leaves no probes, Either yields "()" because it only special-cases a
            // count of one.
            var tree = Either(AdvertisedHierarchyProbesFor(mutation, docType));
            var shape = Either(AdvertisedStructuralProbes);
            return $"{tree} AND {shape}";
        }

        /// <summary>
        /// Both gate requirements as one imperative: the primer's instruction to emit them
        /// together before a mutation, plus why one batch is enough.
        /// </summary>
        public static string BatchHintFor(string? docType) =>
            BatchHintFor(null, docType);

        /// <summary>
        /// Indexes [0] of the filtered lists, so it throws if none of the tree or structural probes
        /// is registered.
        /// </summary>
        public static string BatchHintFor(MutationReceipt? mutation, string? docType) =>
            $"Do it in ONE step: emit {AdvertisedHierarchyProbesFor(mutation, docType)[0]}, {AdvertisedStructuralProbes[0]}, and every mutating call you are "
            + $"ready to make together in the SAME batch, probes first. {ProbesFirstClearsTheWholeBatch}";

        /// <summary>
        /// Uses the document-mode form only; no receipt is passed in here.
        /// </summary>
        public static string VerifyInOneBatchFor(string? docType) =>
            $"Call {RequirementSentenceFor(docType)} in ONE batch.";

        /// <summary>Singular counterpart of <see cref="VerifyInOneBatchFor(string?)"/>.</summary>
        public static string VerifyBeforeNextMutationFor(string? docType) =>
            VerifyBeforeNextMutationFor(null, docType);

        /// <summary>
        /// The requirement sentence first, then the one-batch instruction, which repeats the first
        /// probe of each leg.
        /// </summary>
        public static string VerifyBeforeNextMutationFor(MutationReceipt? mutation, string? docType) =>
            $"{RequirementSentenceFor(mutation, docType)}. {BatchHintFor(mutation, docType)}";

        /// <summary>
        /// The single-sentence imperative attached to a mutation's result at commit time: the
        /// moment the next call is being decided.
        /// </summary>
        public static string ArmedNoticeFor(string? docType) =>
            ArmedNoticeFor(null, docType);

        /// <summary>
        /// Fixed prefix so a model reading the result sees at once that the change is not verified
        /// yet.
        /// </summary>
        public static string ArmedNoticeFor(MutationReceipt? mutation, string? docType) =>
            $"VERIFY BEFORE YOUR NEXT MUTATION — this change is not verified yet: {VerifyBeforeNextMutationFor(mutation, docType)}";

        /// <summary>
        /// One name stands alone; more are joined with "or" inside parentheses.
        /// </summary>
        private static string Either(IReadOnlyList<string> probes)
        {
            return probes.Count == 1
                ? probes[0]
                : $"({string.Join(" or ", probes)})";
        }

        /// <summary>
        /// Rebuilds the registered-name set on each call, so tools added to the catalog later are
        /// seen; order follows the input list.
        /// </summary>
        private static IReadOnlyList<string> Advertised(IReadOnlyList<string> probes)
        {
            var registered = new HashSet<string>(
                ProbeToolCatalog.Probes.Select(spec => spec.Name),
                StringComparer.OrdinalIgnoreCase);
            return probes.Where(registered.Contains).ToList();
        }

        /// <summary>
        /// Tree probes per document mode.
        /// </summary>
        public static readonly IReadOnlyList<string> PartHierarchyProbes = new[] { "list_features", "list_features_ui_order" };
        /// <summary>
        /// Assembly mode with no receipt: either the component list or the mate list shows the
        /// tree.
        /// </summary>
        public static readonly IReadOnlyList<string> AssemblyHierarchyProbes = new[] { "list_components", "list_mates" };
        /// <summary>A feature inside an assembly component lives in that component's own tree.</summary>
        public static readonly IReadOnlyList<string> ComponentFeatureHierarchyProbes = new[] { "list_component_features" };

        /// <summary>
        /// Private: reached only through a receipt's tool name, never through document mode.
        /// </summary>
        private static readonly IReadOnlyList<string> MateHierarchyProbes = new[] { "list_mates" };
        private static readonly IReadOnlyList<string> ComponentInstanceHierarchyProbes = new[] { "list_components" };

        /// <summary>
        /// The union across every mode; IsHierarchyVerificationProbe uses it whatever the mutation.
        /// </summary>
        public static readonly IReadOnlyList<string> HierarchyProbes =
            PartHierarchyProbes.Concat(AssemblyHierarchyProbes).Concat(ComponentFeatureHierarchyProbes).ToList();

        /// <summary>
        /// Answered from the bodies or a rebuild rather than the tree, so they confirm what the
        /// tree claims.
        /// </summary>
        public static readonly IReadOnlyList<string> StructuralProbes = new[] { "get_mass_properties", "get_body_topology", "rebuild_and_collect_diagnostics" };

        /// <summary>Mutations that leave a component hierarchy change rather than an assembly-feature one.</summary>
        private static readonly HashSet<string> ComponentInstanceMutations = new(StringComparer.OrdinalIgnoreCase)
        {
            "insert_component",
            "insert_fastener",
            "replace_component",
            "delete_component",
            "mirror_component",
            "create_component_pattern",
            "suppress_component",
            "unsuppress_component",
            "fix_component",
            "float_component",
            "move_component"
        };

        /// <summary>Probes that confirm what the entity actually is, rather than what the tree says.</summary>
        public static readonly IReadOnlyList<string> AdvertisedStructuralProbes = Advertised(StructuralProbes);
    }
}
