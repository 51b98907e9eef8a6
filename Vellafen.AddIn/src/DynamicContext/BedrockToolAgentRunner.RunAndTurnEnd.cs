using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Agent orchestrator: drives the probe-THEN-ACT loop against the agent model and executes any
/// tool calls over a SolidWorks automation surface.
/// 
/// <para>Active orchestration flow (called from the agent switch executor):</para>
/// <list type="number">
///   <item>Model streams Anthropic SSE events.</item>
///   <item>Loop collects <c>tool_use</c> ids; assistant turn is echoed back to the model.</item>
///   <item>Each <c>tool_use</c> is dispatched to <see cref="AgentToolRegistry"/> for execution.</item>
///   <item>The loop continues until the model says <c>stop_reason=end_turn</c> with no further tool calls,
///         the wall-clock cap is exceeded, or a guardrail aborts.</item>
/// </list>
/// </summary>
public sealed partial class BedrockToolAgentRunner {
    internal TurnEconomy Economy { get; private set; } = new TurnEconomy();
    /// <summary>
    /// Tools the AGENT itself has brought into this turn's request via
    /// <c>request_more_tools</c>, as their human titles, in the order they were asked for.
    /// It exists so the turn can SAY what it did: the Reasoning box and the chat record already
    /// show the call and its result, but nothing reported that it had changed what the model
    /// could call next, so a run that did something a different tool could not do afterwards
    /// looked like the model had forgotten the tools it had just been given.
    /// </summary>
    internal readonly List<string> UnlockedToolsThisTurn = new();
    private static int ResolveMaxTokens() {
        // Outside dev mode this returns 0, which means no configured cap.
        if (!Shared.EnvFlags.IsTruthy(Utils.EnvLoader.GetEnv("VELLAFEN_DEV_MODE", ""))) {
            return 0;
        }
        return DevModeRoundOutputTokens;
    }

    private UnsavedWhenTheTurnBegan _unsavedWhenTheTurnBegan = UnsavedWhenTheTurnBegan.Unread;
    /// <summary>
    /// The ASKED-pack tools NOT advertised for this turn, keyed by bare name and valued by
    /// the model-facing title, empty on a narrow run. PROMPT TEXT TRANSPORT ONLY this
    /// turn or the next: <see cref="NudgeEvaluator"/> cites the tool the agent deferred as
    /// evidence when nagging, and <c>ToolSpecificationBuilder</c> is a read-only consumer so the
    /// bytes it ships do not move with this map.
    /// </summary>
    private IReadOnlyDictionary<string, string> _deferredToolsThisTurn =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    internal static bool AutoSatisfyVerificationEnabled() {
        var forced = AutoSatisfyOverrideForTests.Value;
        if (forced.HasValue) {
            return forced.Value;
        }
        // Auto-verification is on unless the variable is explicitly falsy; a missing variable
        // keeps it on.
        var envVal = System.Environment.GetEnvironmentVariable("VELLAFEN_AGENT_AUTOVERIFY")?.Trim();
        return !Shared.EnvFlags.IsFalsy(envVal);
    }

    public BedrockToolAgentRunner(
        Bedrock.IModelTurnClient bedrockClient,
        IAgentToolExecutor probeTools,
        ToolPackRouter router,
        string? modelId = null,
        int apiTargetYear = 2020,
        IToolRoundTransport? overrideTransport = null,
        string? companyRules = null,
        IAgentMacroExecutor? macroExecutor = null) {
        _macroExecutor = macroExecutor;
        _bedrockClient = bedrockClient ?? throw new ArgumentNullException(nameof(bedrockClient));
        _probeTools = probeTools ?? throw new ArgumentNullException(nameof(probeTools));
        _hostVerification = new HostVerificationProbePair(_probeTools);
        _completionAudit = new PlanCompletionAudit(_hostVerification);
        _visualCheckpoint = new VisualConformanceCheckpoint(_probeTools);
        _hostChecks = new HostVerificationPass(_hostVerification, _visualCheckpoint);
        _undoTargets = new UndoTargetDependencyRead(_hostVerification);
        _router = router ?? throw new ArgumentNullException(nameof(router));
        _companyRules = companyRules?.Trim() ?? string.Empty;
        // Only 2020 and 2025 are accepted; any other year quietly becomes 2020.
        _apiTargetYear = apiTargetYear is 2020 or 2025 ? apiTargetYear : 2020;
        _modelId = string.IsNullOrWhiteSpace(modelId)
            ? ModelCatalog.DefaultModelId
            : modelId;
        _roundTransport = overrideTransport ?? new BedrockToolRoundTransport();
        // Must run after _modelId is resolved, because Adopt reassigns _modelId and derives the
        // cache marks and compaction budgets from it.
        _compactor = Adopt(_modelId);
    }

    /// <summary>
    /// Adopts <paramref name="modelId"/> as the session model: the request cache marks AND the
    /// compaction budgets all derive from it.
    /// </summary>
    [MemberNotNull(nameof(_cachingStrategy))]
    private MessageCompactor Adopt(string modelId) {
        // The caching strategy and both budgets are reset together, so the compactor never runs
        // against one model's budgets with another model's cache marks.
        _modelId = modelId;
        _cachingStrategy = new PromptCachingStrategy(modelId);
        (_maxConversationTokensBudget, _maxHistoryTokensBudget) =
            ModelCatalog.GetCompactionBudgets(modelId);
        return new MessageCompactor(
            MaxConversationMessages,
            MessagesToKeepAfterCompaction,
            _maxConversationTokensBudget,
            MaxHistoryMessages,
            HistoryMessagesToKeepAfterCompaction,
            _maxHistoryTokensBudget,
            modelId);
    }

    /// <summary>
    /// Runs the planning-phase ReAct loop: stream tool calls against SolidWorks, execute the turn's
    /// active action family, and iterate until the model stops or the cap/abort fires.
    /// </summary>
    public async Task<AgentOutcome> RunAsync(
        TurnRequest request,
        AgentSession session,
        IAgentActivitySink? progress = null,
        string? docType = null,
        bool readOnlyMode = false,
        bool returnInvalidActionContract = false,
        CancellationToken cancellationToken = default,
        string? sessionMode = null,
        bool suppressConceptProposal = false,
        IReadOnlyList<Core.Concepts.ConceptCriterion>? conceptCriteria = null,
        TurnPurpose purpose = TurnPurpose.TheUsersRequest) {
        // One resolution governs both the user-message surface and the audit attribution.
        var turnPolicy = TurnExecutionPolicy.Resolve(sessionMode, readOnlyMode) with { Purpose = purpose };
        readOnlyMode = turnPolicy.IsEffectivelyReadOnly;
        sessionMode = turnPolicy.SelectedModeToken;
        using var _usageScope = Core.Usage.UsageRequestContext.Enter(
            turnPolicy.BilledModeToken,
            chatId: Core.Usage.UsageRequestContext.Current?.ChatId);
        using var _promptPinScope = RemotePromptCache.PinForRun();
        // Run-scoped: expires on return, cannot leak into another chat's turn.
        using var _stopScope = FeatureEngine.Base.RunCancellation.BeginRun(cancellationToken);
        // First thing, before the first model request and before this turn's commands are
        // started: whether an abandoned call means SolidWorks itself has stopped answering.
        if (!SolidWorksComHealth.ConfirmUsable(() => _probeTools.UiThreadResponds(SolidWorksComHealth.HostPingBudgetMs))) {
            Utils.Logger.Warn("[Agent] Turn blocked — SolidWorks COM marked suspect: " +
                              SolidWorksComHealth.SuspectReason);
            Telemetry.VellafenTelemetry.Emit("agent_guard", Telemetry.TelemetryLevel.Warn,
                "agent turn blocked — COM suspect after an abandoned hung call",
                ("com_suspect", SolidWorksComHealth.SuspectReason));
            return new FailureOutcome(SolidWorksComHealth.Advice);
        }

        // Must come before the tools are built and the loop starts, so the save-ownership read
        // reflects the document before this turn changed anything.
        _unsavedWhenTheTurnBegan = ReadWhatIsUnsaved(turnPolicy);
        session.LastSavedAttachments = null;
        ForgetReasoningAnotherModelSigned(session);
        session.EntityStore.RestoreIntoSession(session);
        // The prior assistant turn's observations must not be read as this turn's probe results.
        session.ToolObservations.Clear();
        var feed = new AgentActivityFeed(progress);
        // Compaction runs before StepCount is reset, so the emitted activity reports the step
        // count of the history that was compacted.
        if (_compactor.CompactConversationHistoryIfNeeded(session)) {
            feed.Emit(new ContextCompactedActivity(session.StepCount));
        }

        session.StepCount = 0;
        session.ObservationsSummary = session.Memory.LastTurnObservationsSummary;
        var supersededNotice = session.Memory.SupersededReadsNotice(
            session.DocHandleId, session.ChatEpoch, session.ProbeCache.DocRevision);
        if (session.Memory.HasHistory) {
            // The 28 limits how much of the feature tree is captured. A chat with no history gets
            // no head snapshot.
            session.LiveFeatureTreeHead = FeatureTreeSnapshot.Capture(_probeTools, 28, session.ProbeCache, session);
        } else {
            session.LiveFeatureTreeHead = null;
        }

        // The list is a copy of the history snapshot, so messages added during the turn do not go
        // into memory unless history is saved.
        var messages = new List<ModelMessage>(session.Memory.SnapshotHistory());
        var preserveBuildSequence = AgentRunOrchestrator.ProvidesMultiStepPlanningHints(turnPolicy);
        var scope = AgentTurnScopePolicy.Resolve(
            turnPolicy,
            session.Attachments.Count > 0,
            conceptCriteria is { Count: > 0 },
            session.GoverningPlanFor(request.UserText),
            session.TaskIntent);
        var userParts = BuildInitialUserContent(
            request.ModelText, session, turnPolicy, readOnlyMode, preserveBuildSequence, sessionMode,
            scope: scope);
        // Last, after the instructions: the instructions are the prompt CACHE's prefix, and anything
        // put in front of this message lands between that prefix and the next transcript.
        if (supersededNotice is not null) {
            userParts.Add(supersededNotice);
            Utils.Logger.Info("[Agent] reads earlier in this chat were taken before the model changed; " +
                              "the turn says so in its own message instead of rewriting results the wire already sent.");
        }
        messages.Add(new ModelMessage { Role = ModelRole.User, Parts = userParts });
        // A follow-up on a document the last turn's instructions understood EXTENDS that turn's
        // instructions and tools. A later turn whose fresh resolution ROUTES a tool the composed
        // prefix did not will NOT extend it.
        var prefixThisTurnExtends = PrefixThisTurnExtends(session, turnPolicy, docType);
        // When the prefix is reused, tools are routed for the document type it was composed for,
        // not the current one. That keeps the advertised tools byte-identical to the cached
        // prefix.
        var docTypeForThisTurn = prefixThisTurnExtends?.ComposedDocType ?? docType;
        // Routing is a function of (mode, document, intent): every resolution must produce the same
        // tools in the same order, or the prompt-cache prefix rewrites itself.
        var routedToolNames = ResolveRoutedToolNames(docTypeForThisTurn, turnPolicy);
        _planningAdvertisedToolNames = routedToolNames;
        _planningTurnPolicy = turnPolicy;
        _turnAcceptanceCriteria = conceptCriteria;
        // Model receives API tools, emit_solidworks_macro, and read-only probes.
        var toolSpecs = ToolSpecificationBuilder.Build(
            routedToolNames,
            turnPolicy,
            includeImplementationTools: !readOnlyMode,
            apiTargetYear: _apiTargetYear,
            modelId: _modelId,
            docType: docTypeForThisTurn);

        // Hit and miss counters are taken before the loop, so the finally block logs only this
        // run's cache delta, even when the loop throws.
        var hits0 = session.ProbeCache.Hits;
        var misses0 = session.ProbeCache.Misses;
        try {
            return await ExecuteLoopAsync(
                messages,
                toolSpecs,
            session,
            AgentPhase.Planning,
            MaxSteps,
            feed,
            readOnlyMode,
            returnInvalidActionContract,
            turnPolicy: turnPolicy,
            cancellationToken,
            persistHistory: true,
            preserveBuildSequence,
            sessionMode,
            userText: request.UserText,
            suppressBuildGuidance: PromptAssembly.SuppressesBuildGuidance(turnPolicy),
            seedMutationReceipt: null,
            suppressConceptProposal: suppressConceptProposal,
            conceptCriteria: conceptCriteria,
            turnScope: scope,
            docType: docType,
            carriedPrefix: prefixThisTurnExtends).ConfigureAwait(false);
        } finally {
            ProbeResultCache.LogRunDelta(session.ProbeCache, hits0, misses0, "planning");
        }
    }

    /// <summary>
    /// The chat's current prefix, when this turn on <paramref name="docType"/> may ride it as-is.
    /// It refuses a turn whose resolved tools the composed prefix never offered — extending there
    /// would ship a tool the instructions say nothing about.
    /// </summary>
    private ChatPrefix? PrefixThisTurnExtends(
        AgentSession session, TurnExecutionPolicy turnPolicy, string? docType) {
        var prefix = session.Memory.Prefix;
        if (prefix is null || !prefix.Serves(_modelId, turnPolicy)) {
            return null;
        }
        // The prefix can only be reused if every tool this turn routes is already in the composed
        // prefix's set. Extra tools in the prefix are allowed; missing ones force a fresh
        // composition.
        var toolsThisTurn = ResolveRoutedToolNames(docType, turnPolicy);
        var notRideable = toolsThisTurn
            .Except(ResolveRoutedToolNames(prefix.ComposedDocType, turnPolicy), StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (notRideable.Count > 0) {
            Utils.Logger.Info(
                $"[Agent] this turn starts on a {docType ?? "session with no document"}, which routes " +
                $"{string.Join(", ", notRideable)} that the chat's instructions for a " +
                $"{prefix.ComposedDocType ?? "session with no document"} do not carry, so it composes its own.");
            return null;
        }
        // A different document type that routes no new tools still reuses the prefix; the change
        // is only logged.
        if (!string.Equals(prefix.FollowedDocType, docType, StringComparison.OrdinalIgnoreCase)) {
            Utils.Logger.Info(
                $"[Agent] this turn starts on a {docType ?? "session with no document"} and keeps the " +
                $"instructions and tools this chat composed for a {prefix.ComposedDocType ?? "session with no document"}, " +
                "so its first request extends the last one; the document change is appended as guidance.");
        }
        return prefix;
    }

        /// <summary>
    /// Report-only re-verification turn, seeded from the prior outcome.
    /// </summary>
    public async Task<AgentOutcome> RunVerificationAsync(
        VerificationRunInput input,
        AgentSession session,
        IAgentActivitySink? progress = null,
        string? docType = null,
        CancellationToken cancellationToken = default,
        TurnExecutionPolicy? turnPolicy = null)
        => await VerificationTurnRunner.RunAsync(this, input, session, progress, docType, cancellationToken, turnPolicy)
            .ConfigureAwait(false);

    /// <summary>
    /// Removes fenced code blocks so text inside them can't be mistaken for the final answer.
    /// Inline spans are blanked too, but only when they fit on one line.
    /// </summary>
    internal static string StripCodeFences(string text)
        => string.IsNullOrEmpty(text)
            ? text
            : Regex.Replace(
                  Regex.Replace(text, @"```[\s\S]*?```", "«code»"),
                  @"`[^`\r\n]*`", "«code»");

    /// <summary>
    /// Matches any tool name that mutates the active document.
    /// </summary>
    private static bool IsMutatingAction(string toolName) {
        if (string.IsNullOrWhiteSpace(toolName)) {
            return false;
        }
        return AgentToolRegistry.IsModelMutating(toolName)
               || string.Equals(toolName, "emit_solidworks_macro", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Extracts a numbered build plan from a [PLAN]...[/PLAN]-tagged assistant turn.
    /// Lines are returned in order with the leading "N. " numbering stripped. Returns
    /// <c>false</c> when no PLAN tag is present outside code fences. While the tag has only been
    /// opened (mid-stream), only numbered lines count.
    /// </summary>
    internal static bool TryExtractPlan(string agentText, out string[] steps) {
        steps = Array.Empty<string>();
        if (string.IsNullOrEmpty(agentText)) {
            return false;
        }
        // Checks the fence-stripped text, so a [PLAN] that appears only inside code does not
        // count. The body, however, is taken from the first [PLAN] in the raw text.
        if (!StripCodeFences(agentText).Contains("[PLAN]", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }
        var start = agentText.IndexOf("[PLAN]", StringComparison.OrdinalIgnoreCase);
        if (start < 0) {
            return false;
        }
        // The search for the closing tag starts after the opening tag, so a [/PLAN] that appears
        // earlier does not close it. With no closing tag, the body runs to the end of the text.
        var end = agentText.IndexOf("[/PLAN]", start + "[PLAN]".Length, StringComparison.OrdinalIgnoreCase);
        var closed = end > start;
        var body = closed
            ? agentText.Substring(start + "[PLAN]".Length, end - start - "[PLAN]".Length).Trim()
            : agentText.Substring(start + "[PLAN]".Length).Trim();
        steps = body
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => closed ? l.Length > 0 : Regex.IsMatch(l, @"^\d+\.\s*"))
            .Select(l => Regex.Replace(l, @"^\d+\.\s*", ""))
            .Where(l => l.Length > 0)
            .ToArray();
        return steps.Length > 0;
    }

    /// <summary>
    /// Pulls the HIGHEST "After step N:" marker out of <paramref name="text"/> (1-based plan step the
    /// turn just completed). Returns <c>true</c> when at least one marker is present and the value
    /// is positive; <paramref name="step"/> is set when found. Tolerant of surrounding whitespace,
    /// casing variants and multiple markers in one response.
    /// Recognized forms (case-insensitive):
    /// <list type="bullet">
    /// <item><c>After step N:</c> — preferred, matches the prompt-side instruction</item>
    /// <item><c>After step N</c> — without colon (in case the model forgets)</item>
    /// <item><c>Step N completed</c> — alternate phrasing models may use unprompted</item>
    /// </list>
    /// Both <c>N</c> as a number (e.g. "6") and as the spelled-out forms covered by
    /// <see cref="NumberTokens.TryReadCount"/> ("six", "twelve", ...) are
    /// accepted.
    /// </summary>
    internal static bool TryExtractStepMarker(string text, out int step) {
        step = 0;
        if (string.IsNullOrEmpty(text)) {
            return false;
        }

        foreach (Match match in StepMarkerRegex.Matches(text)) {
            // Keeps the largest value seen, so "After step 2 ... After step 5" gives 5. Tokens
            // that cannot be read as counts are skipped.
            if (NumberTokens.TryReadCount(match.Groups[1].Value, out var n) && n > step) {
                step = n;
            }
        }

        return step > 0;
    }

    /// <summary>
    /// Removes every per-step progress marker ("After step N:" in any of the recognized forms
    /// mirrored from <see cref="StepMarkerRegex"/>) from <paramref name="text"/>, trimming the
    /// residual whitespace.
    /// </summary>
    internal static string StripStepMarkers(string? text) =>
        string.IsNullOrEmpty(text) ? text! : StepMarkerRegex.Replace(text, string.Empty).Trim();

    /// <summary>
    /// Reads the document's save state before the model gets tools or VBA can run, so
    /// ownership is fixed before anything this turn does: the host never saves a document
    /// that held unsaved changes when the turn began.
    /// </summary>
    private UnsavedWhenTheTurnBegan ReadWhatIsUnsaved(TurnExecutionPolicy turnPolicy) {
        // A turn that cannot mutate has nothing to save.
        if (!turnPolicy.CanMutate) {
            // Unread here means nothing is recorded as owned by the user for this turn.
            return UnsavedWhenTheTurnBegan.Unread;
        }
        var read = UnsavedWhenTheTurnBegan.Of(_probeTools.SaveStateOfOpenDocuments());
        Utils.Logger.Info(read.WasRead
            ? $"[Save] {read.Count} open document(s) held unsaved changes when the turn began; the host will not save those on its own."
            : "[Save] what was unsaved when the turn began could not be read; the host will save nothing this turn.");
        return read;
    }

    /// <summary>
    /// Saves the documents this turn changed, when any are unsaved, and reports what happened.
    /// </summary>
    internal IReadOnlyList<HostFinding> HostSavesWhatTheTurnChanged(LoopExecutionContext ctx) {
        var unsaved = UnsavedMutationGate.Read(ctx, _probeTools.SaveStateOfOpenDocuments);
        // When nothing is unsaved, no save is attempted and no findings are reported.
        if (!unsaved.Any) {
            return Array.Empty<HostFinding>();
        }
        return ChangedDocumentSave.Run(
            ctx,
            unsaved,
            _probeTools.WriteChangedDocument,
            _probeTools.SaveStateOfOpenDocuments);
    }

    /// <summary>
    /// The host adjudication for an end-of-round with no <c>tool_use</c> block (a normal
    /// <c>end_turn</c>, or an unexpected stop reason surfaced as an answer).
    /// </summary>
    private LoopStepVerdict AdjudicateEndTurn(
        AgentLoopState state, ModelMessage syntheticOutput, string? stopReason) {
        var ctx = state.Ctx;
        var unexpectedStopReason =
            !string.Equals(stopReason, "end_turn", StringComparison.Ordinal);
        if (unexpectedStopReason) {
            Utils.Logger.Warn(
                $"[Agent] Unexpected stop reason: '{stopReason}' at step {state.Step} ({state.Phase}) — adjudicating it as a terminal round.");
        }

        // Stitches any earlier truncated answer onto this output, so markers and tags that were
        // split across rounds are seen whole.
        string strippedText = state.TruncatedAnswer.StitchedWith(syntheticOutput);


        // "After step N:" progress markers are for the model to follow; the user
        // must not see the literal marker token in the assistant's narration.
        strippedText = state.ConsumeStepMarkers(strippedText);

        // An unexpected stop with no text fails straight away, before any parsing or plan
        // surfacing.
        if (unexpectedStopReason && string.IsNullOrWhiteSpace(strippedText)) {
            Utils.Logger.Error(
                $"[Agent] Empty stop reason at step {state.Step} ({state.Phase}). This usually indicates the model couldn't process the request. Check if tools are appropriate for the request.");
            return LoopStepVerdict.Return(state.Fail(
                new FailureOutcome(BuildUnexpectedStopReasonSummary(stopReason))
                    { SavedAttachments = state.Session.LastSavedAttachments }));
        }

        var parsedEnd2 = AgentResponseParser.Parse(strippedText);
        ApplyCapturedMacroEmit(ctx, parsedEnd2);
        // Plans are only surfaced on turns that can mutate; PlanSurfaced stays true once any round
        // has set it.
        if (state.TurnPolicy.CanMutate) {
            state.PlanEmittedThisRun = SurfacePlanIfPresent(
                strippedText, state.PlanEmittedThisRun, ctx, state, state.Session, state.TurnPolicy);
            state.PlanSurfaced = state.PlanSurfaced || state.PlanEmittedThisRun;
        }

        var hasAnswerToken = !string.IsNullOrWhiteSpace(strippedText)
                             && ProtocolMarker.IsDeclaredIn(strippedText, "[ANSWER]");

        var gate = new EndTurnGateContext
        {
            Runner = this,
            State = state,
            Output = syntheticOutput,
            Text = strippedText,
            Parsed = parsedEnd2,
            HasAnswerToken = hasAnswerToken,
            Budget = TurnEndBudget.OfTheTurn,
            EndTurnCtx = new NudgeEvalContext(
                FeatureCtx: ctx,
                Step: state.Step,
                Phase: state.Phase,
                LastText: strippedText,
                HasAnswerToken: hasAnswerToken,
                IsAction: parsedEnd2.IsAction,
                HasGeneratedVbaCode: !string.IsNullOrWhiteSpace(parsedEnd2.GeneratedVbaCode),
                ReadOnlyMode: state.ReadOnlyMode,
                MaxSteps: state.MaxSteps,
                MultiStepExecutionRequired: AgentRunOrchestrator.RequiresMultiStepExecution(ctx),
                UnsavedWork: state.ReadOnlyMode || parsedEnd2.IsAction
                    ? default
                    : UnsavedMutationGate.Read(ctx, _probeTools.SaveStateOfOpenDocuments)),
        };
        // Cleared before the gates run, so findings from an earlier round cannot be attached to
        // this round's outcome.
        ctx.Ledger.FindingsTheTurnEndedOn.Clear();
        var pass = new EndTurnPass();
        foreach (var gateStep in EndTurnGates) {
            var outcome = gateStep.Evaluate(gate);
            if (outcome is GateOutcome.Termination termination) {
                // A settled decision from the gates collected so far wins over the termination
                // itself.
                var outcomeOfTheTurn = pass.Settle(gate, gate.Budget);
                return outcomeOfTheTurn ?? pass.Terminated(gate, termination);
            }

            pass.Collect(outcome);
        }

        var settled = pass.Settle(gate, gate.Budget);
        if (settled is { } decision) {
            return decision;
        }

        // A non-zero stop reason with NO [ANSWER] is the runtime concession meeting a
        // turn that said nothing - exempt from every nudge.
        if (unexpectedStopReason || ModelReply.SaidNothing(strippedText, parsedEnd2, ctx)) {
            if (!hasAnswerToken) {
                var fallback = BuildUnexpectedStopReasonSummary(stopReason);
                Utils.Logger.Warn(
                    $"[Agent] Step {state.Step} ({state.Phase}): stop reason '{stopReason}' with no [ANSWER] — reporting the turn as unfinished instead of shipping loop narration.");
                return LoopStepVerdict.Return(state.Fail(
                    new FailureOutcome(fallback)
                    {
                        PartialAssistantText = fallback,
                        SavedAttachments = state.Session.LastSavedAttachments,
                    },
                    string.IsNullOrWhiteSpace(strippedText) ? fallback : strippedText));
            }
        }

        // Normal end_turn OR an unexpected stop reason that still emitted an [ANSWER]
        // block — treat it like an answer instead of attaching a diluted targeted nudge.
        if (state.PersistHistory) {
            // History is saved only on this successful-answer path, and only when the run asks for
            // it.
            SaveHistory(state, syntheticOutput);
        }

        return LoopStepVerdict.Return(BuildOutcome(parsedEnd2, ctx, state.Session));
    }

    /// <summary>
    /// The run's report taken with the turn as it stands: the body every gate's settled
    /// decision shares, so the persist-and-build sequence stays one sequence.
    /// </summary>
    private static LoopStepVerdict AnswerAsItStands(EndTurnGateContext gate) {
        if (gate.State.PersistHistory) {
            SaveHistory(gate.State, gate.Output);
        }

        return LoopStepVerdict.Return(BuildOutcome(gate.Parsed, gate.Ctx, gate.Session));
    }

    /// <summary>
    /// A copy of the outcome stamped with the host findings the turn ended on.
    /// </summary>
    private static FailureOutcome WithTheTurnsFindings(FailureOutcome outcome, LoopExecutionContext ctx) {
        return outcome with { Findings = ctx.Ledger.FindingsTheTurnEndedOn.ToList() };
    }

    /// <summary>The step ceiling: the steps the remaining calls allow, never above the cap.</summary>
    internal static int ResolveStepCeiling(
        int maxStepCeiling, int step, int callsRemaining)
    {
        // Negative remaining calls count as zero, so the ceiling never drops below the current
        // step. For example, cap 40, step 12 and 5 calls left gives 17; step 38 and 5 left gives
        // 40.
        return Math.Min(maxStepCeiling, step + Math.Max(0, callsRemaining));
    }

    private static LoopExecutionContext BuildLoopExecutionContext(
        AgentSession session,
        List<ModelToolSpec> toolSpecs,
        string? sessionMode,
        TurnExecutionPolicy turnPolicy,
        FeatureEngine.Contracts.MutationReceipt? seedMutationReceipt,
        bool suppressConceptProposal,
        IReadOnlyList<Core.Concepts.ConceptCriterion>? conceptCriteria,
        AgentPhase phase,
        UnsavedWhenTheTurnBegan unsavedWhenTheTurnBegan,
        AgentTurnScope scope = AgentTurnScope.Build,
        string? docType = null,
        CapabilityBoundaries.UnbuildableForm? declinedCapability = null)
    {
        var ctx = new LoopExecutionContext
        {
            UnsavedWhenTheTurnBegan = unsavedWhenTheTurnBegan,
            SessionMode = sessionMode,
            DocType = docType,
            TurnPolicy = turnPolicy,
            SuppressConceptProposal = suppressConceptProposal,
            Scope = scope,
            Phase = phase,
            DeclinedCapability = declinedCapability,
            ConceptCriteria = conceptCriteria ?? Array.Empty<Core.Concepts.ConceptCriterion>(),
        };
        ctx.Gate.AdoptCarriedMutationReceipt(seedMutationReceipt);
        // Tool specs with no name are not recorded as routed.
        if (toolSpecs is not null)
        {
            foreach (var spec in toolSpecs)
            {
                if (!string.IsNullOrEmpty(spec.Name))
                {
                    ctx.RoutedToolNames.Add(spec.Name);
                }
            }
        }

        ProbeMeasurementHarvester.NoteDigestMeasurements(ctx, session?.LiveSituation);
        return ctx;
    }

    internal static string BuildUnexpectedStopReasonSummary(string? stopReason)
    {
        return
            "The model ended this turn without a reply"
            + (string.IsNullOrWhiteSpace(stopReason) ? "" : $" ({stopReason.Trim()})")
            + ". Everything built before this point is still in the model — check the feature tree, then send the request again to continue from the current state.";
    }

    private static bool HasUnresolvedStructuredPlan(LoopExecutionContext ctx)
    {
        var active = ctx.StructuredPlan;
        return active is not null
               && active.StructuredAuthoring
               && !active.EveryStepIsDone(ctx.Ledger.CommittedFeaturesThisRun);
    }

    private static FailureOutcome? TryBuildStalledBuildOutcome(LoopExecutionContext ctx)
    {
        var facts = RunFacts.Derive(ctx);
        var resumableStaged = HasUnresolvedStructuredPlan(ctx);
        // There is no stalled outcome unless a structured plan still has open steps or a build
        // mutation was committed.
        if (!resumableStaged && !facts.Evidence.HasCommittedBuildMutation)
        {
            return null;
        }

        // Completed real work excuses the run only when there is no plan left to resume.
        if (!resumableStaged && AgentRunOrchestrator.RunHasCompletedRealWork(ctx))
        {
            return null;
        }

        var finalCompletion = PlanStepCompletionEvaluator.Evaluate(ctx);
        var summary = IncompleteBuildSummary.Of(ctx, finalCompletion);
        return new FailureOutcome(summary)
        {
            PartialAssistantText = summary,
            Disclosure = summary,
            Findings = IncompleteBuildSummary.Findings(ctx),
        };
    }

    /// <summary>
    /// A turn that answered (emitted [ANSWER]) while a multi-step build that ran native features
    /// is not accepted as complete. Returns null when answering is the correct completion
    /// (read-only, no native feature work, plan completion accepted, or an honest failure).
    /// </summary>
    private static FailureOutcome? TryBuildIncompleteBuildOutcome(
        LoopExecutionContext ctx,
        bool hasAnswerToken,
        bool readOnlyMode)
    {
        // Each condition here means an answer is an acceptable way to end, so the incomplete-build
        // refusal does not apply.
        if (
            !hasAnswerToken
            || readOnlyMode
            || !ctx.Ledger.NativeFeatureEngineInvokedThisLoop
            || ctx.Gate.PlanningBlockedOnUserPrecondition
            || !AgentRunOrchestrator.RequiresMultiStepExecution(ctx)
            || AgentRunOrchestrator.IsHonestFailureSignal(ctx)
            || AgentRunOrchestrator.MayAcceptPlanCompletion(ctx))
        {
            return null;
        }

        if (PlanAcceptanceChecklist.TryDiscloseReadBackInsteadOfBlocking(ctx))
        {
            return null;
        }

        var checklist = PlanAcceptanceChecklist.Evaluate(ctx);
        Utils.Logger.Warn(
            $"[Agent] Incomplete build outcome: acceptance blockers = {(
                checklist.Blockers.Count == 0
                    ? "(none — plan completion was refused elsewhere)"
                    : string.Join(" | ", checklist.Blockers))}");
        var finalCompletion = PlanStepCompletionEvaluator.Evaluate(ctx);
        var summary = IncompleteBuildSummary.Of(ctx, finalCompletion);
        return new FailureOutcome(summary)
        {
            PartialAssistantText = summary,
            Disclosure = summary,
            Findings = IncompleteBuildSummary.Findings(ctx),
        };
    }

    /// <summary>
    /// Appends measured build outcomes to the ONE assistant reply that the chat
    /// record and the outcome both show, instead of replacing it inside the outcome alone.
    /// </summary>
    internal static string WithHostLedgerAppended(string? modelAnswer, string hostLedger)
    {
        var answer = (modelAnswer ?? string.Empty).Trim();
        return answer.Length == 0 ? hostLedger : $"{answer}\n\n{hostLedger}";
    }

    /// <summary>
    /// The single place a run that did NOT finish is turned into the words the user reads: the
    /// reason, the incomplete-build summary, and the concept's acceptance criteria left unmet.
    /// </summary>
    internal static string DescribeUnfinishedRun(LoopExecutionContext? ctx, string why)
    {
        // With no context, the reason is returned unchanged and without trimming.
        if (ctx is null) return why;
        var text = new StringBuilder(why.TrimEnd());
        try
        {
            var completion = PlanStepCompletionEvaluator.Evaluate(ctx);
            var summary = IncompleteBuildSummary.Of(ctx, completion);
            if (!string.IsNullOrWhiteSpace(summary))
            {
                text.Append('\n').Append('\n').Append(summary.Trim());
            }
            var unmet = UnmetAcceptanceCriteria(ctx);
            if (unmet.Count > 0)
            {
                text.Append('\n').Append('\n')
                    .Append("Against the concept you picked, these are not met:")
                    .Append('\n');
                foreach (var criterion in unmet)
                {
                    text.Append("- " + criterion).Append('\n');
                }
            }
        }
        catch (Exception error)
        {
            // A failure while building the description is logged and swallowed, so the reason text
            // is still returned.
            Utils.Logger.Warn("[Agent] could not describe the unfinished run: " + error.Message);
        }
        return text.ToString().Trim();
    }

    /// <summary>
    /// Read from the run's CONTEXT, not the session: only the context can see THIS run's criteria.
    /// </summary>
    private static IReadOnlyList<string> UnmetAcceptanceCriteria(LoopExecutionContext ctx)
    {
        return RunFacts.Derive(ctx).ConceptAcceptance?.ReaderUnmet
               ?? Array.Empty<string>();
    }

    /// <summary>Max tokens for a model round. Configured cap wins; otherwise catalog cap with
    /// truncation escalation.</summary>
    private int GetMaxTokensForRound(AgentPhase phase, int step, int truncationEscalations)
    {
        return ResolveMaxTokens(
            phase,
            step,
            ModelCatalog.FindById(_modelId)?.Capabilities.MaxOutputTokens ?? 0,
            _configuredMaxTokens,
            truncationEscalations);
    }

    /// <summary>
    /// Resolved per-turn cap (testable). Configured override wins; verification stays small;
    /// the first round may use the planning cap while later rounds stay at 8k; each truncation
    /// doubles the round cap.
    /// </summary>
    internal static int ResolveMaxTokens(
        AgentPhase phase,
        int step,
        int modelCap,
        int configuredMaxTokens,
        int truncationEscalations = 0)
    {
        // Any positive configured value overrides everything, including verification and
        // truncation escalation. Zero or a negative value means none is configured.
        if (configuredMaxTokens > 0)
        {
            return configuredMaxTokens;
        }

        // When the catalog has no cap (0), planning falls back to 8192. Otherwise it takes the
        // smaller of the model cap and the planning request cap.
        var planningCap = modelCap > 0 ? Math.Min(modelCap, PlanningRequestCapTokens) : PlanningMaxTokensDefault;
        if (phase == AgentPhase.Verification)
        {
            return Math.Min(VerificationMaxTokensDefault, planningCap);
        }

        return EscalateForTruncation(
            step <= 1 ? planningCap : Math.Min(ExecutionRequestCapTokens, planningCap),
            modelCap,
            truncationEscalations);
    }

    /// <summary>
    /// Truncation escalation: doubles the round cap per prior truncation (at most three times,
    /// capped at 32k or the catalog cap, and never below the round cap). Zero escalations leaves
    /// the cap unchanged.
    /// </summary>
    private static int EscalateForTruncation(int roundCap, int modelCap, int truncationEscalations)
    {
        if (truncationEscalations <= 0)
        {
            return roundCap;
        }

        // The escalation ceiling is 32768 unless the catalog reports a smaller positive cap for
        // the model. A model cap of 0 means unknown and leaves 32768.
        var ceiling = modelCap > 0 ? Math.Min(modelCap, TruncationEscalatedCapTokens) : TruncationEscalatedCapTokens;
        // Shifts by at most three doublings in long so the shift cannot overflow, then clamps to
        // the larger of the round cap and the ceiling. For example, a round cap of 8192 with two
        // escalations gives 32768, and with five escalations it is still capped at 32768. A round
        // cap already above the ceiling is returned unchanged instead of shrinking.
        return (int)Math.Min((long)roundCap << Math.Min(truncationEscalations, 3), Math.Max(roundCap, ceiling));
    }

    private static bool IsOutputTruncated(string? stopReason)
        => ModelStopReason.Classify(stopReason) == ModelTurnEnding.Truncated;

    private static bool TrySalvageTruncatedAsToolUse(ModelMessage output)
    {
        var toolUses = output.Parts?.Where(c => c.ToolCall is not null).ToList();
        if (toolUses is not { Count: > 0 })
        {
            return false;
        }

        // Salvage only when every tool call in the output has both an id and a name; one
        // incomplete call rejects them all.
        return toolUses.All(c =>
            !string.IsNullOrWhiteSpace(c.ToolCall?.ToolCallId)
            && !string.IsNullOrWhiteSpace(c.ToolCall?.Name));
    }

    private static void DropAllToolUseBlocks(ModelMessage output)
    {
        if (output.Parts is null)
        {
            return;
        }

        output.Parts = output.Parts
            .Where(c => c.ToolCall is null)
            .ToList();
    }

    /// <summary>
    /// Computes the compaction budgets for THIS run's request: what the server charges for the
    /// prefix (tool catalog, plus the VBA reference when it is included) comes off the budgets
    /// and the prompt ceiling before any compaction threshold prices a conversation.
    /// </summary>
    private void ApplyCompactionBudgetsForRun(
        bool includesVbaPreamble,
        IReadOnlyList<ModelToolSpec> advertisedTools)
    {
        // The tool catalog, and the VBA reference when it is sent, are charged against the budgets
        // before any compaction threshold is applied.
        var overhead = PrefixOverheadTokens(advertisedTools)
                       + (includesVbaPreamble
                           ? MessageCompactor.EstimateTextTokens(VbaApiReference.Text)
                           : 0);
        var (conversationBudget, historyBudget) =
            ModelCatalog.GetCompactionBudgets(_modelId, overhead);
        _compactor.SetTokenBudgets(conversationBudget, historyBudget);
        _compactor.SetPromptCeiling(ModelCatalog.PromptCeilingFor(_modelId), overhead);
    }
}
