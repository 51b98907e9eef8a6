using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One committed feature in the authoritative run ledger.
///
/// A feature is COMMITTED when its native SolidWorks mutation returned success — not when the
/// model intends it, not when a tool was attempted. The ledger records what actually ran so
/// the post-loop reconciliation can compare it against the structured plan instead of trusting
/// the model's recollection of what it built.
/// </summary>
/// <param name="Name">SolidWorks feature name as reported by the tool, or a descriptive label
/// for bodies the create tools can't name directly.</param>
/// <param name="ToolName">The tool that created it. Carried beside the name because the two
/// can differ.</param>
/// <param name="HoleCredits">
/// Hole-Tool holes this feature represents.
/// </param>
public sealed record CommittedFeature(
    string Name,
    string ToolName,
    int    HoleCredits,
    string? MutationId            = null,
    string? DocumentKey           = null);

/// <summary>
/// Shared execution context threaded through all agentic loops. One context per user request.
/// Creates all pending state once, so no loop depends on construction order.
///
/// SessionMode ("build" or "plan"): in planning mode the model must not attempt feature-tree
/// mutations.
/// </summary>
public sealed class LoopExecutionContext : IMacroEmitPort, IPlanRevisionPort, IConceptProposalPort
{
    // ── Inherent Vellafen behaviors ────────────────────────────────────────────
    // These are *our* standards today and could become user-configurable later.
    // Not loop-mechanical state.

    /// <summary>
    /// When <c>true</c>, the loop suppresses the concept-proposal step and lets the model plan
    /// directly.
    /// </summary>
    public bool SuppressConceptProposal { get; set; }

    /// <summary>
    /// True when the concept-proposal tool is routed to the model this turn; only that decides
    /// whether the message may point at it.
    /// </summary>
    public bool ConceptProposalOffered => RoutedToolNames.Contains("propose_design_concepts");

    /// <summary>
    /// When not <see cref="CapabilityBoundaries.UnbuildableForm.None"/>, the user asked for a
    /// form the gateway has declared it cannot produce.
    /// </summary>
    public CapabilityBoundaries.UnbuildableForm DeclinedCapability { get; set; }

    // ── Agent-decomposed state ───────────────────────────────────────────────

    /// <summary>
    /// Current phase of the agent lifecycle.
    /// </summary>
    public AgentPhase Phase { get; set; }

    /// <summary>
    /// The structured plan state for commitment checks.
    /// </summary>
    public ActivePlanState? StructuredPlan { get; set; }

    /// <summary>
    /// Session mode for this request. "build" = normal execution; "plan" = planning mode
    /// (no feature-tree mutations).
    /// </summary>
    public string? SessionMode { get; set; }

    /// <summary>
    /// Document type: "Part", "Assembly", or null (unknown). Tracked for per-type system
    /// prompts.
    /// </summary>
    public string? DocType { get; set; }

    // ── Execution tracking ───────────────────────────────────────────────────

    /// <summary>
    /// True when structured plan revision mutated decomposition plan state.
    /// </summary>
    public bool StructuredPlanRevisedThisRun { get; set; }

    /// <summary>
    /// Groups tool calls emitted in the same model response for barrier decisions.
    /// </summary>
    public long ToolDispatchBatchId { get; set; }

    /// <summary>True only for the current model-response batch, not all loop history.</summary>
    public int MutatingCallsInLastToolBatch { get; set; }

    /// <summary>
    /// Why the last captured macro was discarded. Null means no macro has been discarded since
    /// the last capture.
    /// </summary>
    public MacroDiscardReason? LastMacroDiscardReason { get; private set; }

    /// <summary>
    /// Macro retained for programmer history only, never for SolidWorks execution or UI success.
    /// </summary>
    public string? RetainedMacroVba { get; set; }

    // ── Computed properties derived from tracking ─────────────────────────

    public bool HasMultiStepPlan => PlanSteps.Count > 1;

    /// <summary>
    /// Clears the probe flags and model-derived measurements, so acceptance must be re-earned from
    /// fresh probes after whatever made the old evidence stale.
    /// </summary>
    public void InvalidateAcceptanceEvidence()
    {
        Gate.PostMutationSawHierarchyProbe = false;
        Gate.PostMutationSawStructuralOrVisualProbe = false;
        Gate.FinalAcceptanceProbeAutoRun = false;
        Gate.AutoVerifyExhaustedForReceipt = null;
        Measurements.ForgetModelDerivedMeasurements();
    }

    internal void NoteTheDocumentWorkedIn(string navigationTool, string resultJson)
    {
        // A configuration switch stays within the same document, so it does not replace the
        // working document.
        if (string.Equals(navigationTool, "switch_configuration", StringComparison.OrdinalIgnoreCase))
            return;
        // Only a document that actually resolved counts.
        if (!ToolResultJson.TryReadSuccess(resultJson, out var ok, out _) || !ok) return;
        // The working document is overwritten only after the result reports success; an unreadable
        // or failed result leaves the previous one in place.
        Ledger.WorkingDocument = BuildDocuments.DocumentWorkedIn(navigationTool, resultJson);
    }

    /// <summary>
    /// Clears the observations that were scoped to the previous document, together with the
    /// acceptance evidence gathered for it.
    /// </summary>
    public void ResetDocumentScopedObservations()
    {
        // Order matters here: document-scoped ledger observations and the self-verified receipt
        // flag are reset first, then the shared acceptance evidence goes too, so nothing from the
        // old document vouches for the new one.
        Ledger.ObservedExistingSolidBody = false;
        Ledger.ObservedEmptyDocument = false;
        Gate.PostMutationReceiptSelfVerified = false;
        InvalidateAcceptanceEvidence();
    }

    /// <summary>
    /// Captures one generated macro into this context and clears any earlier discard reason.
    /// </summary>
    public void CaptureMacroEmit(MacroEmitCapture capture)
    {
        // Capturing replaces any earlier capture without counting it as discarded, and clears the
        // last discard reason so a new capture does not inherit an old failure.
        ArgumentNullException.ThrowIfNull(capture);
        Step.CapturedMacroEmit = capture;
        LastMacroDiscardReason = null;
        Ledger.NoteMacroCaptured();
    }

    /// <summary>
    /// Discards one captured macro and retains the same failure reason for progress and final
    /// user copy. Returns false when no live generated macro was present.
    /// </summary>
    public bool DiscardCapturedMacro(MacroDiscardReason reason)
    {
        // With nothing captured there is nothing to discard. The reason is then left unchanged and
        // the ledger is not told, so a discard is counted at most once per capture.
        if (Step.CapturedMacroEmit is null) return false;
        Step.CapturedMacroEmit = null;
        LastMacroDiscardReason = reason;
        Ledger.NoteMacroDiscarded();
        return true;
    }

    bool IMacroEmitPort.PlanningBlockedOnUserPrecondition =>
        Gate.PlanningBlockedOnUserPrecondition;

    string? IMacroEmitPort.RedirectMacroToNative(string vba)
    {
        // Guidance is returned only the first time that exact text is produced. Add on the set
        // returns false for a repeat, so the same redirect is never issued twice in a request.
        var guidance = VbaNativeRoutingGuard.BuildRejectionMessage(vba, RoutedToolNames);
        return guidance is not null && Gate.MacrosRedirectedToNative.Add(guidance) ? guidance : null;
    }

    bool IPlanRevisionPort.ToolExecutedThisRun => Ledger.ToolExecutedThisRun;

    IReadOnlyList<CommittedFeature> IPlanRevisionPort.CommittedFeatures
        => Ledger.CommittedFeaturesThisRun;

    void IPlanRevisionPort.AdoptStructuredPlan(ActivePlanState plan)
    {
        // Adopting a plan replaces PlanSteps wholesale rather than appending, so reconciliation
        // compares against the revised steps only. It also marks the run as revised.
        StructuredPlan = plan;
        StructuredPlanRevisedThisRun = true;
        PlanSteps.Clear();
        PlanSteps.AddRange(plan.StepTexts);
    }

    bool IConceptProposalPort.NativeFeatureEngineInvokedThisLoop
        => Ledger.NativeFeatureEngineInvokedThisLoop;

    /// <summary>
    /// A later capture overwrites an earlier one within the step.
    /// </summary>
    void IConceptProposalPort.CaptureConceptProposal(ConceptProposalCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        Step.CapturedConceptProposal = capture;
    }

    /// <summary>
    /// True once ANY native SolidWorks feature-engine mutation has been invoked this loop —
    /// successful or not. Once the model has begun driving the live tree, a concept proposal
    /// can no longer be cleanly confirmed.
    /// </summary>
    internal bool NativeFeatureEngineInvokedThisLoop
    {
        get => Ledger.NativeFeatureEngineInvokedThisLoop;
        set => Ledger.NativeFeatureEngineInvokedThisLoop = value;
    }

    internal bool NativeFeatureEngineSucceededThisLoop
    {
        get => Ledger.NativeFeatureEngineSucceededThisLoop;
        set => Ledger.NativeFeatureEngineSucceededThisLoop = value;
    }

    internal bool NativeFeatureEngineFailedThisLoop
    {
        get => Ledger.NativeFeatureEngineFailedThisLoop;
        set => Ledger.NativeFeatureEngineFailedThisLoop = value;
    }

    internal string LastNativeFeatureEngineResultJson
    {
        get => Ledger.LastNativeFeatureEngineResultJson;
        set => Ledger.LastNativeFeatureEngineResultJson = value;
    }

    internal string LastNativeFeatureEngineToolName
    {
        get => Ledger.LastNativeFeatureEngineToolName;
        set => Ledger.LastNativeFeatureEngineToolName = value;
    }

    internal bool ToolExecutedThisRun
    {
        get => Ledger.ToolExecutedThisRun;
        set => Ledger.ToolExecutedThisRun = value;
    }

    internal int RevertOrDeleteCountThisLoop
    {
        get => Ledger.RevertOrDeleteCountThisLoop;
        set => Ledger.RevertOrDeleteCountThisLoop = value;
    }

    internal HashSet<string> SucceededNativeToolsThisLoop => Ledger.SucceededNativeToolsThisLoop;

    internal List<CommittedFeature> CommittedFeaturesThisRun => Ledger.CommittedFeaturesThisRun;

    /// <summary>
    /// Feature names deleted this run, so reconciliation does not count a removed feature as
    /// still committed.
    /// </summary>
    internal HashSet<string> FeaturesRemovedThisRun => Ledger.FeaturesRemovedThisRun;

    // ── Post-mutation self-verification latch ────────────────────────────────
    internal bool PostMutationVerificationRequired
    {
        get => Gate.PostMutationVerificationRequired;
        set => Gate.PostMutationVerificationRequired = value;
    }

    internal bool LastNativeMutationFailed
    {
        get => Gate.LastNativeMutationFailed;
        set => Gate.LastNativeMutationFailed = value;
    }

    // ── Runner-process block hard stop ───────────────────────────────────────
    internal string? RunnerBlockHardStopSummary
    {
        get => Gate.RunnerBlockHardStopSummary;
        set => Gate.RunnerBlockHardStopSummary = value;
    }

    internal MutationReceipt? CurrentMutationReceipt
    {
        get => Gate.CurrentMutationReceipt;
        set => Gate.CurrentMutationReceipt = value;
    }

    internal List<VerificationEvidence> CurrentVerificationEvidence => Gate.CurrentVerificationEvidence;

    internal IReadOnlyDictionary<string, MutationReceipt> RunMutationReceipts => Gate.RunMutationReceipts;

    internal ConceptProposalCapture? CapturedConceptProposal
    {
        get => Step.CapturedConceptProposal;
        set => Step.CapturedConceptProposal = value;
    }

    /// <summary>
    /// These state holders are created once with the context and never reassigned, so every loop
    /// that shares this context sees the same instances, whatever order the loops start in.
    /// </summary>
    public RunLedgerState Ledger { get; } = new();
    public GateState Gate { get; } = new();
    public StepScratchState Step { get; } = new();
    public MeasurementState Measurements { get; } = new();
    public RunPace Pace { get; } = new();

    /// <summary>
    /// The execution policy for this turn. Least privilege unless set otherwise by the chat
    /// service before the loop runs.
    /// </summary>
    public TurnExecutionPolicy TurnPolicy { get; set; } = TurnExecutionPolicy.LeastPrivilege;

    /// <summary>
    /// The adapter's unsaved-body observation taken BEFORE the model ran, carried here rather than
    /// re-read when a tool result needs it.
    /// </summary>
    public UnsavedWhenTheTurnBegan UnsavedWhenTheTurnBegan { get; init; } =
        Vellafen.AddIn.Core.DynamicContext.UnsavedWhenTheTurnBegan.Unread;

    /// <summary>
    /// Defaults to empty rather than null, so readers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<Vellafen.AddIn.Core.Concepts.ConceptCriterion> ConceptCriteria { get; set; } =
        Array.Empty<Vellafen.AddIn.Core.Concepts.ConceptCriterion>();

    /// <summary>
    /// The scope the router resolved for this turn, stamped in by the chat service.
    /// </summary>
    public AgentTurnScope Scope { get; set; } = AgentTurnScope.Build;

    /// <summary>
    /// Names of the tools routed to the model this turn, compared case-insensitively.
    /// </summary>
    public HashSet<string> RoutedToolNames { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ordered list of plan step descriptions. Used by the post-loop verification pass to
    /// compare the structured plan against what was actually executed.
    /// </summary>
    public List<string> PlanSteps { get; } = new();
}
