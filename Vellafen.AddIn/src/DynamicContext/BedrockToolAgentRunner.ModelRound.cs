using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

public sealed partial class BedrockToolAgentRunner
{
    /// <summary>
    /// One model round of the agent loop. Returns Handled with a verdict when the loop should
    /// continue or stop here, or Pass with the assistant message and the stop reason the caller
    /// should act on. A truncated round salvaged into tool calls comes back as Pass with the stop
    /// reason rewritten to "tool_use".
    /// </summary>
    private async Task<ModelRoundResult> ExecuteModelRoundAsync(AgentLoopState state)
    {
        var messages = state.Messages;
        var session = state.Session;
        var phase = state.Phase;
        var step = state.Step;

        var modelWait = System.Diagnostics.Stopwatch.StartNew();

        // The request is built from the document that is active now, so this runs before the
        // system blocks and the round request are read.
        FollowTheActiveDocument(state);
        var systemBlocks = state.SystemBlocks;
        var roundRequest = BuildRoundRequest(state, systemBlocks);
        var wireToolSpecs = WireToolSpecsOf(roundRequest);

        // The prefix is captured only on step 1. Later steps neither log it nor check the
        // cached-token claim against it below.
        var firstRoundPrefix = step == 1 ? BedrockToolRoundTransport.PrefixOf(roundRequest) : null;
        if (firstRoundPrefix is not null)
        {
            Logger.Info($"[Agent] round-1 prefix {firstRoundPrefix.Describe()}");
            Logger.Info($"[Agent] round-1 prefix sizes {PrefixBillingDiagnostics.PrefixSizes(state.StaticSystemPrompt, wireToolSpecs)}");
        }

        // The executor's rung is the rung that survives on every model — the one it is known
        // to serve — so it is the one worth paying to warm.
        WarmTheExecutorRungBesideThePlanner(state, roundRequest);

        var result = await _roundTransport
            .ExecuteAsync(roundRequest, state.CancellationToken)
            .ConfigureAwait(false);
        // Only a round that actually saved attachments replaces the session's list. An empty or
        // missing list leaves the previous attachments in place, so failure outcomes can still
        // carry them.
        if (result.SavedAttachments is { Count: > 0 })
            session.LastSavedAttachments = result.SavedAttachments;

        // The reshaped retry runs at most once per round. It is skipped for cancellation, and the
        // first result's trace is recorded before the retry overwrites it.
        if (!result.Success && !result.WasCancelled && ReshapedForWhatTheModelRefused(state, result))
        {
            // The same question, with the thing the previous answer could not do taken out of
            // the question. Counted against the budget as one extra call.
            RecordModelRoundInTrace(phase, step, modelWait.ElapsedMilliseconds, result);
            modelWait.Restart();
            // Zero tokens are charged for the refused attempt. Only the wire attempt counts
            // against the budget.
            state.Budget.RecordCall(newTokens: 0, wireAttempts: 1);
            result = await _roundTransport
                .ExecuteAsync(BuildRoundRequest(state, systemBlocks), state.CancellationToken)
                .ConfigureAwait(false);
            if (result.SavedAttachments is { Count: > 0 })
                session.LastSavedAttachments = result.SavedAttachments;
        }

        modelWait.Stop();

        if (!result.Success)
        {
            // Every failed round is traced here, including a cancelled one.
            RecordModelRoundInTrace(phase, step, modelWait.ElapsedMilliseconds, result);

            // The Escape button is the user ending the run. That is not a transport outcome
            // the model-health machinery should hear about.
            if (result.WasCancelled)
                return ModelRoundResult.Handled(LoopStepVerdict.Return(HandleUserCancellation(state)));

            // A non-null PendingRestart means the caller restarts the turn instead of ending it,
            // so only the null case is logged as an error. The failure outcome is returned either
            // way.
            state.PendingRestart = RestartTheTurnOn(state, result);
            if (state.PendingRestart is null)
            {
                Logger.Error($"[Agent] Step {step} ({phase}): the model round ended the turn " +
                             $"({result.Failure ?? result.Refusal?.HostCode}): {result.ErrorMessage}");
            }

            return ModelRoundResult.Handled(LoopStepVerdict.Return(state.Fail(
                TransportFailure.Outcome(result, session.LastSavedAttachments, state.Ctx))));
        }

        LogStreamUsage(result, phase, step, state.ToolSpecs.Count, wireToolSpecs.Count,
            messages, modelWait.Elapsed, (used, window) => state.Feed.Emit(new ContextUsageActivity(step, used, window)));

        if (firstRoundPrefix is not null)
            foreach (var claim in PrefixWarmClaim.Session.ObserveFirstRound(
                         firstRoundPrefix, result.Usage?.CachedInputTokens))
                Logger.Info(claim);

        // Read BEFORE RecordCall: the checkpoint rung keys off the previous turn's window-
        // filling shape, and the count that describes it is the one parked from last turn.
        SettleTheImageCheckpoint(state, roundRequest, result);
        state.Budget.RecordCall(
            BedrockContextUsageResolver.ResolveBudgetTokens(
                result.Usage, state.LastRoundInputTokens, CachingConfirmedDead),
            result.WireAttempts);

        var usage = result.Usage;
        // A zero or missing input count keeps the last known value. That value is what
        // ResolveBudgetTokens falls back on for the next round.
        if (usage is not null && usage.InputTokens > 0)
            state.LastRoundInputTokens = usage.InputTokens;
        state.Ctx.Pace.RecordRound(state.Budget, result.Usage?.InputTokens ?? 0);

        // The budget is checked only after this round is charged. A round that crosses the limit
        // has already been paid for, and it ends the run even if its reply was usable.
        if (state.Budget.IsExceeded(out var exceededReason))
            return ModelRoundResult.Handled(LoopStepVerdict.Return(state.Fail(
                EmitRunBudgetExceededOutcome(state.Budget, exceededReason, step, phase, session, state.Ctx))));

        // A successful round with no reconstructed message cannot be appended to the transcript.
        // It ends as a failure that reports the stop reason, or an empty string when there is
        // none.
        if (result.ReconstructedMessage is null)
            return ModelRoundResult.Handled(LoopStepVerdict.Return(state.Fail(new FailureOutcome(
                BuildUnexpectedStopReasonSummary(result.StopReason ?? ""))
            {
                SavedAttachments = session.LastSavedAttachments
            })));

        var assistantMessage = new ModelMessage
        {
            Role = ModelRole.Assistant,
            Parts = result.ReconstructedMessage
        };

        var effectiveStopReason = result.StopReason ?? "";

        if (IsOutputTruncated(effectiveStopReason))
        {
            // Salvage is tried first. Truncation that still left complete tool calls is treated as
            // an ordinary tool_use round and consumes neither truncation counter.
            if (TrySalvageTruncatedAsToolUse(assistantMessage))
            {
                TruncatedRoundSalvage.Record(
                    state.Ctx, result.DroppedToolCalls, step, phase);

                effectiveStopReason = "tool_use";
            }
            else
            {
                // A truncated round is continued automatically rather than ending the whole
                // multi-step build on the first stalled chunk.
                const int maxAutoContinuations = 3;
                // The per-turn cap is the real ceiling. The streak counter alone
                // resets on every round that completes without truncating.
                const int maxAutoContinuationsThisRun = 9;
                // Both caps must hold. With 3 per streak and 9 per run, three streaks of three
                // continuations each exhaust the run, even though every completed round resets the
                // streak.
                if (state.TruncationRecoveryAttempts < maxAutoContinuations
                    && state.TruncationRecoveriesThisRun < maxAutoContinuationsThisRun)
                {
                    state.TruncationRecoveryAttempts++;
                    state.TruncationRecoveriesThisRun++;
                    Logger.Warn(
                        $"[Agent] Step {step} ({phase}): output truncated (stop={effectiveStopReason}) " +
                        $"— auto-continuing (#{state.TruncationRecoveryAttempts}).");
                    AgentTraceContext.Current?.AddNudge(
                        $"truncation-recovery:{state.TruncationRecoveryAttempts}");

                    // A tool_use block mid-transcript without a matching tool_result
                    // poisons every retry. The cut arguments are discarded, not
                    // parsed: their JSON is unterminated by definition.
                    DropAllToolUseBlocks(assistantMessage);

                    // TruncatedAnswer keeps every cut piece, including one left with no parts
                    // after its tool_use blocks are dropped. The transcript receives only
                    // non-empty pieces.
                    state.TruncatedAnswer.Add(assistantMessage);

                    if (assistantMessage.Parts is { Count: > 0 })
                        messages.Add(assistantMessage);

                    var turnStart = state.TurnStartMessageCount;
                    // Compaction can move the turn's start index, so it is passed by ref and
                    // written back only when compaction happened.
                    if (_compactor.CompactMessagesIfNeeded(messages, session, ref turnStart))
                    {
                        state.TurnStartMessageCount = turnStart;
                        state.HistoryRewrittenThisTurn = true;
                        state.Feed.Emit(new ContextCompactedActivity(step));
                    }

                    // The dropped call names are included so the model re-issues them. Without
                    // this, it could assume those calls ran, since no tool_result exists for them.
                    var dropped = result.DroppedToolCalls;
                    var droppedNote = dropped is { Count: > 0 }
                        ? " " + string.Join(", ", dropped) + " was cut off mid-arguments and NEVER RAN — " +
                          "no result was produced for it. Re-issue that call before anything else."
                        : "";
                    messages.Add(UserTextMessage(
                        "Your previous response was cut off before it finished." + droppedNote +
                        " Continue exactly where you left off. Do not repeat work already completed in " +
                        "this turn. Keep prose brief and prefer tool calls over long explanations."));
                    return ModelRoundResult.Handled(LoopStepVerdict.Continue);
                }

                Logger.Error(
                    $"[Agent] Step {step} ({phase}): output truncated after " +
                    $"{state.TruncationRecoveryAttempts} consecutive auto-continuation attempts " +
                    $"({state.TruncationRecoveriesThisRun} in this run).");
                return ModelRoundResult.Handled(LoopStepVerdict.Return(state.Fail(new FailureOutcome(
                    "The run was interrupted because a model response grew too long. " +
                    "VELLAFEN retried automatically but could not finish this step — please retry.")
                {
                    SavedAttachments = session.LastSavedAttachments
                })));
            }
        }

        // This is reached only by a round that was not truncated or was salvaged. It resets only
        // the streak. TruncationRecoveriesThisRun is never reset here.
        if (state.TruncationRecoveryAttempts > 0)
        {
            Logger.Info(
                $"[Agent] Step {step} ({phase}): round completed without truncation — " +
                $"clearing the {state.TruncationRecoveryAttempts} consecutive truncation strike(s).");
            state.TruncationRecoveryAttempts = 0;
        }

        return new ModelRoundResult(LoopStepVerdict.Pass, assistantMessage, effectiveStopReason);
    }

    /// <summary>
    /// True means the macro-emit nudge stays quiet. The checks run in order, and any earlier true
    /// wins, before the text is even read.
    /// </summary>
    internal static bool ShouldSkipMacroEmitNudge(
        LoopExecutionContext ctx,
        string assistantText,
        AgentPhase phase)
    {
        // One question to the model-owned turn policy, which answers it per turn from the
        // message and the turn's own history.
        if (TurnCannotMutate(ctx))
            return true;

        // PRECONDITION: model declared it cannot proceed without user action
        if (ctx.Gate.PlanningBlockedOnUserPrecondition)
            return true;

        // A native call already ran this run. Reminding the model of a macro it no longer
        // needs only keeps the build going.
        if (ctx.Ledger.NativeFeatureEngineInvokedThisLoop || ctx.Ledger.NativeFeatureEngineSucceededThisLoop)
            return true;

        if (AgentRunOrchestrator.RunHasCompletedRealWork(ctx))
            return true;

        if (AgentRunOrchestrator.IsHonestFailureSignal(ctx))
            return true;

        if (phase == AgentPhase.Verification && BuildControlLoop.HasVerifiedReceipt(ctx))
            return true;

        // Empty text, or text without an [ANSWER] marker, means the model has not claimed to be
        // done, so the nudge is allowed.
        if (string.IsNullOrWhiteSpace(assistantText) ||
            !ProtocolMarker.IsDeclaredIn(assistantText, "[ANSWER]"))
            return false;

        // Outside Verification an [ANSWER] is enough to skip. In Verification it also needs a
        // verified receipt, the same condition already checked above.
        return phase != AgentPhase.Verification || BuildControlLoop.HasVerifiedReceipt(ctx);
    }

    private static bool TurnCannotMutate(LoopExecutionContext ctx)
        => ctx.TurnPolicy?.CanMutate != true;

    private static string BuildActionNudge(NudgeEvalContext ctx)
    {
        if (ctx.Phase == AgentPhase.Verification)
            return AgentPromptLibrary.NudgeActVerification.Text;

        return TurnRequestedNoExecution(ctx.FeatureCtx)
            ? AgentPromptLibrary.NudgeAnswerToken.Text
            : AgentPromptLibrary.NudgeAct.Text;
    }

    /// <summary>
    /// True only when no native tool ran, no macro mutated, and the plan has zero steps. Any one of
    /// these means execution was asked for.
    /// </summary>
    internal static bool TurnRequestedNoExecution(LoopExecutionContext ctx)
    {
        // One question about the turn, asked of the facts once.
        var facts = RunFacts.Derive(ctx);
        return !facts.Evidence.AnyNativeToolInvoked
            && !facts.Evidence.MacroMutatedThisRun
            && facts.Plan.StepCount == 0;
    }

    /// <summary>
    /// The nudge table. MaxFiresPerWindow caps how often each nudge is injected, and
    /// ResetsOnProgress clears that count once the run makes progress.
    /// </summary>
    internal static NudgeController BuildNudgeController() => new(
    [
        // Build-mode pressure: keep execution running and force macro fallback when stalled.
        new NudgeConfig(
            Name: "BuildContinue",
            MaxFiresPerWindow: MaxBuildContinueNudges,
            ShouldFire: ctx =>
                ctx.MultiStepExecutionRequired
                && !ctx.ReadOnlyMode
                && !ctx.IsAction
                && !ctx.HasAnswerToken
                && !AgentRunOrchestrator.RunHasCompletedRealWork(ctx.FeatureCtx),
            BuildMessage: static (_, _) => AgentPromptLibrary.NudgeBuildContinue.Text,
            Intent: NudgeIntent.PushToAct,
            ResetsOnProgress: true),
        // The floor: this turn is describing work as an offer.
        new NudgeConfig(
            Name: "MacroNudge",
            MaxFiresPerWindow: 2,

            // Kept out when the turn cannot mutate, when the model has declared
            // work that macro generation should not paper over, or when the model is
            // already speaking as though the work were done.
            ShouldFire: ctx =>
                !ctx.ReadOnlyMode
                && !ctx.IsAction
                && !ShouldSkipMacroEmitNudge(ctx.FeatureCtx, ctx.LastText, ctx.Phase),
            BuildMessage: static (ctx, _) => BuildActionNudge(ctx),
            Intent: NudgeIntent.PushToAct),
        // Repetition the loop has measured and nobody intervened on, such as a
        // create-then-revert churn.
        new NudgeConfig(
            Name: "UndoChurn",
            MaxFiresPerWindow: MaxUndoChurnAnswerNudges,
            ShouldFire: ctx =>
                ctx.Phase == AgentPhase.Action
                && AgentRunOrchestrator.ShouldHardStopUndoChurn(
                    ctx.FeatureCtx, ctx.FeatureCtx.Ledger.LastNativeFeatureEngineToolName),
            BuildMessage: (ctx, _) => AgentRunOrchestrator.BuildUndoChurnAnswerNudge(ctx.FeatureCtx),
            // Report, not push-to-act.
            Intent: NudgeIntent.PushToReport),
        new NudgeConfig(
            Name: "BuildMacroRedirect",
            MaxFiresPerWindow: MaxBuildMacroRedirects,
            ShouldFire: ctx =>
                ctx.MultiStepExecutionRequired
                && !ctx.ReadOnlyMode
                && ctx.HasGeneratedVbaCode,
            BuildMessage: static (_, _) => AgentPromptLibrary.NudgeBuildMacroRedirect.Text,
            Intent: NudgeIntent.Correct),

        new NudgeConfig(
            Name: "BuildPreconditionRetry",
            MaxFiresPerWindow: MaxBuildPreconditionRetries,
            ShouldFire: ctx =>
                ctx.MultiStepExecutionRequired
                && ctx.FeatureCtx.Gate.PlanningBlockedOnUserPrecondition,
            BuildMessage: static (_, _) => AgentPromptLibrary.NudgePreconditionRetry.Text,
            Intent: NudgeIntent.Correct,
            ResetsOnProgress: true),

        // Precondition recovery: the model just hit a precondition or validation error via a
        // native tool and needs to choose a concrete recovery step rather than re-planning.
        new NudgeConfig(
            Name: "PreconditionRecovery",
            MaxFiresPerWindow: MaxPreconditionRecoveryNudges,
            ShouldFire: ctx =>
                !ctx.ReadOnlyMode
                && ctx.FeatureCtx.Gate.PlanningBlockedOnUserPrecondition,
            BuildMessage: (ctx, _) => AgentRunOrchestrator.BuildPreconditionRecoveryNudge(ctx.FeatureCtx),
            Intent: NudgeIntent.Correct,
            ResetsOnProgress: true),
    ]);

    /// <summary>
    /// Only a native tool's PRECONDITION_FAILED or VALIDATION_FAILED that needs the user sets the
    /// gate. Nothing here clears it.
    /// </summary>
    internal static void TrackProbePreconditionSignals(
        LoopExecutionContext ctx,
        string toolName,
        string resultJson)
    {
        // Diagnostic reads never set or clear gate state.
        if (string.Equals(toolName, "get_selection", StringComparison.OrdinalIgnoreCase))
            return;

        if (!AgentToolRegistry.IsNativeFeatureEngineTool(toolName))
            return;

        // A result that is not JSON is ignored, so the gate is left as it was.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(resultJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("errorType", out var et))
            {
                // GetString throws InvalidOperationException, not JsonException, when errorType is
                // not a string or null. The catch below does not cover that case.
                var type = et.GetString();
                if (string.Equals(type, "PRECONDITION_FAILED", StringComparison.Ordinal) ||
                    string.Equals(type, "VALIDATION_FAILED", StringComparison.Ordinal))
                {
                    if (RequiresUserAction(root))
                        ctx.Gate.PlanningBlockedOnUserPrecondition = true;
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }
    }

    internal static bool RequiresUserAction(System.Text.Json.JsonElement root)
    {
        // An answer the model can write is not a request to the user. Structured candidates
        // and an input-format failure both name something the model has the means to fix.
        if (IsModelRecoverablePrecondition(root))
            return false;

        // Only a literal JSON true counts. A string "true" or a missing property means no user
        // action is needed.
        return root.TryGetProperty("requiresHumanAction", out var rha)
               && rha.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    internal static bool IsModelRecoverablePrecondition(System.Text.Json.JsonElement root)
        => OffersStructuredChoices(root) || IsInputFormatPrecondition(root);

    private static bool OffersStructuredChoices(System.Text.Json.JsonElement root)
        => root.TryGetProperty("candidates", out var c)
           && c.ValueKind == System.Text.Json.JsonValueKind.Array
           && c.GetArrayLength() > 0;

    private static bool IsInputFormatPrecondition(System.Text.Json.JsonElement root)
    {
        // userFacingMessage is preferred. errors is read only when userFacingMessage is absent.
        if (!root.TryGetProperty("userFacingMessage", out var element)
            && !root.TryGetProperty("errors", out element))
            return false;

        if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // Array items must be strings or null. Any other item kind makes GetString throw.
            foreach (var item in element.EnumerateArray())
                if (ItemLooksLikeInputFormatError(item.GetString()))
                    return true;
            return false;
        }

        return ItemLooksLikeInputFormatError(element.GetString());
    }

    private static bool ItemLooksLikeInputFormatError(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // The match is lowercase substring matching. For example, "Expected a JSON Array" matches
        // "json array".
        var normalized = text.ToLowerInvariant();
        return normalized.Contains("entities", StringComparison.Ordinal)
            || normalized.Contains("valid json", StringComparison.Ordinal)
            || normalized.Contains("json object", StringComparison.Ordinal)
            || normalized.Contains("json array", StringComparison.Ordinal)
            || normalized.Contains("empty input", StringComparison.Ordinal);
    }

    private static string BuildBlockedPreconditionAnswer(string? assistantHint)
    {
        // An existing [ANSWER] marker is not added a second time.
        if (!string.IsNullOrWhiteSpace(assistantHint))
            return ProtocolMarker.IsDeclaredIn(assistantHint, "[ANSWER]")
                ? assistantHint.Trim()
                : "[ANSWER]\n" + assistantHint.Trim();

        return "[ANSWER]\nA tool needs something selected in SolidWorks before it can run.";
    }

    /// <summary>
    /// Tools that leave a different document active. Internal so the test suite can assert
    /// the set.
    /// </summary>
    internal static IReadOnlyCollection<string> DocumentNavigationToolNames => DocumentNavigationTools;

    /// <summary>
    /// True for the navigation tools <see cref="DocumentNavigationTools"/> names — the ones that
    /// leave a different document active. The full consequence (stale probes, the reset of
    /// document-scoped gates) stays behind in <see cref="TrackDocumentNavigation"/>.
    /// </summary>
    internal static bool NavigatesDocuments(string toolName)
        => DocumentNavigationTools.Contains(toolName);

    private static void TrackDocumentNavigation(
        AgentSession session,
        LoopExecutionContext ctx,
        string toolName,
        string resultJson)
    {
        // Only the navigation tools reset document state. Every other tool passes through
        // untouched.
        if (!DocumentNavigationTools.Contains(toolName))
            return;

        ctx.NoteTheDocumentWorkedIn(toolName, resultJson);

        // Probe caches and document-scoped observations describe the old document, so both are
        // discarded before the gate is released.
        session.ProbeCache.InvalidateDocState($"doc-navigation:{toolName}");
        ctx.ResetDocumentScopedObservations();

        // A navigation call is not evidence the blocked change happened, but a gate the
        // model's instructions leave no legal exit from eats its whole step budget.
        MutationReceiptLedger.ReleaseGateOnDocumentNavigation(ctx, toolName);
    }

    private static void TrackToolResult(
        AgentSession session,
        LoopExecutionContext ctx,
        string toolName,
        string resultJson,
        IReadOnlyDictionary<string, object> input,
        int round)
    {
        // Model-change credit is noted for every tool, before the native-only filter below.
        ModelChangeCredit.Note(ctx, toolName, resultJson);

        // SolidWorks VBA macro generation is fallback-only. Do not count VBA tool calls as native success.
        // Only count known native FeatureEngine-backed tools as native execution.
        if (!AgentToolRegistry.IsNativeFeatureEngineTool(toolName))
            return;

        ctx.Ledger.NativeFeatureEngineInvokedThisLoop = true;
        ctx.Ledger.LastNativeFeatureEngineToolName = toolName;
        ctx.Ledger.LastNativeFeatureEngineResultJson = resultJson;

        // The document went away between the gate that allowed this call and the call itself.
        if (Vellafen.FeatureEngine.Contracts.RunDispositionJson.Read(resultJson)
            == Vellafen.FeatureEngine.Contracts.RunDisposition.ConnectionLost)
        {
            // ??= keeps the first lost-connection summary in the run.
            ctx.Gate.ComConnectionLostSummary ??=
                $"SolidWorks was no longer reachable when {toolName} ran, so the run was stopped " +
                "rather than reporting a tool failure the model would try to work around. Nothing " +
                "further was attempted. Check SolidWorks is still open, then try again.";
            SolidWorksComHealth.MarkSuspect($"{toolName} reported the SolidWorks connection was lost");
        }

        var failSignature = RepeatedFailureGuard.TryBuildFailureSignature(toolName, resultJson, out var failureDetail);
        if (failSignature is not null)
        {
            // The failure signature is always charged. The goal signature is charged as well only
            // when the call could have reached the model.
            ctx.Gate.RecordNativeFailure(failSignature, toolName, failureDetail, round);

            // A goal signature is only charged when the call could have reached the model;
            // a rejection that never got that far says nothing about the goal.
            var goalSignature = MutationReach.CallCouldHaveReachedTheModel(resultJson)
                ? RepeatedFailureGuard.BuildGoalSignature(
                    toolName,
                    RepeatedFailureGuard.TargetOf(toolName, input))
                : null;
            if (goalSignature is not null)
                ctx.Gate.RecordNativeFailure(goalSignature, toolName, failureDetail, round);

            // Both fields are overwritten each time, so a null goal signature clears the previous
            // one.
            ctx.Gate.LastNativeFailureSignature = failSignature;
            ctx.Gate.LastNativeFailureGoalSignature = goalSignature;
        }
        else
        {
            ctx.Gate.LastNativeFailureSignature = null;
            ctx.Gate.LastNativeFailureGoalSignature = null;
            // A success clears this tool's repeated-failure record and the last-failure pointers.
            ctx.Gate.ClearRepeatedFailuresForTool(toolName);

            // A tool this run banned has had its failures measured against THIS document.
            // The call that just succeeded changed the document, so the same tool is no
            // longer being asked the same question — its single parole attempt is offered
            // again rather than spent on a question that has changed shape.
            if (AgentToolRegistry.IsModelMutating(toolName))
            {
                var reinstated = ctx.Gate.ParoleExhaustedToolsAfterProgress(toolName);
                if (reinstated.Count > 0)
                    Logger.Info(
                        $"[Gate] {toolName} changed the model, so {string.Join(", ", reinstated)} " +
                        "get one more attempt each — the failures they were banned for were measured " +
                        "against a document that no longer exists.");
            }
        }

        BuildControlLoop.RecordNativeToolOutcome(ctx, toolName, resultJson, input);

        // A result that cannot be read as JSON is not credited to this step, and the log says so.
        try
        {
            var isJsonObject = ToolResultJson.TryReadSuccess(resultJson, out var reportedSuccess, out var unreadableReason)
                               && reportedSuccess;

            // A reported success counts only once the build loop holds a verified receipt. A
            // success that cannot be verified falls into the last branch, which clears both flags.
            var succeeded = isJsonObject && BuildControlLoop.HasVerifiedReceipt(ctx);

            // Undo removes reported output without changing Bedrock's observed document
            // generation. Without this record a later create can reuse an identity the
            // transaction cache still says is already present.
            if (isJsonObject && CommittedFeatureLedger.IsUndoTool(toolName))
            {
                // The document is parsed a second time here. A JsonException from this parse is
                // caught below and skips the credit that follows.
                using var document = System.Text.Json.JsonDocument.Parse(resultJson);
                CommittedFeatureLedger.RecordReportedRemovals(ctx, document.RootElement);
            }

            // Only a call that reached the model at all changed SolidWorks — a structural
            // rejection (malformed `ops`, an unknown argument) reports success=false from inside
            // validation and never asked SolidWorks for anything.
            if (AgentToolRegistry.IsModelMutating(toolName)
                && MutationReach.CallCouldHaveReachedTheModel(resultJson))
            {
                session.ProbeCache.InvalidateDocState($"native-mutation:{toolName}", changedTool: toolName);
            }

            if (succeeded)
            {
                ctx.Ledger.NativeFeatureEngineSucceededThisLoop = true;
                ctx.Ledger.NativeFeatureEngineFailedThisLoop = false;

                // A reverting call reporting success resolves the open create-then-revert cycle.
                var reverted = CommittedFeatureLedger.IsUndoTool(toolName);
                if (reverted)
                    ctx.Ledger.RevertOrDeleteCountThisLoop++;

                if (AgentToolRegistry.IsModelMutating(toolName))
                    (ctx.Gate.PendingCreateFromLastStep, ctx.Gate.ConsecutiveCreateRevertCycles) =
                        CreateRevertChurnGuard.Advance(
                            ctx.Gate.PendingCreateFromLastStep,
                            ctx.Gate.ConsecutiveCreateRevertCycles,
                            isCreateSuccess: !reverted,
                            isRevertSuccess: reverted);
            }
            else if (!isJsonObject)
            {
                // Unreadable or non-object output marks failure but leaves the succeeded flag as
                // it was.
                ctx.Ledger.NativeFeatureEngineFailedThisLoop = true;
            }
            else
            {
                ctx.Ledger.NativeFeatureEngineSucceededThisLoop = false;
                ctx.Ledger.NativeFeatureEngineFailedThisLoop = false;
            }
        }
        catch (System.Text.Json.JsonException ex)
        {
            Logger.Warn(
                $"[Agent] {toolName} returned a result the loop could not read as JSON, " +
                $"so its success is not credited to this step: {ex.Message}");
        }
    }

    private static void ApplyCapturedMacroEmit(LoopExecutionContext ctx, AgentResponseParseResult parsed)
    {
        // Native tool executed in an earlier round and FeatureEngine returned success:
        // the captured Vba was just bridging the gap to the first native call. Once a
        // native call succeeds the macro is redundant, so drop it.
        if (ctx.Ledger.NativeFeatureEngineSucceededThisLoop || ctx.Gate.PlanningBlockedOnUserPrecondition)
        {
            ctx.DiscardCapturedMacro(MacroDiscardReason.NativeToolSucceeded);
            return;
        }

        var captured = ctx.Step.CapturedMacroEmit;
        if (captured is null)
            return;

        // The captured macro replaces whatever the parser extracted, and the response is marked as
        // an action.
        parsed.GeneratedVbaCode = captured.Vba;
        parsed.IsAction = true;
        parsed.ActionTarget = captured.Target;

        var capturedValidationError = AgentResponseParser.ValidateActionContract(captured.Target);
        // A null or empty validation error means the contract is valid.
        parsed.IsValidActionContract = string.IsNullOrEmpty(capturedValidationError);
        parsed.ActionContractError = capturedValidationError;

        // Prose already present is kept. Otherwise the text falls back to the target's summary,
        // then to a fixed line.
        if (string.IsNullOrWhiteSpace(parsed.CleanText))
            parsed.CleanText = captured.Target.FinalUserSummary?.Trim() ?? "Macro submitted.";
    }

    internal static bool AnsweredWithoutTouchingTheModel(AgentResponseParseResult parsed, LoopExecutionContext ctx)
    {
        // True only when nothing ran or was emitted, the run is not structured authoring, and the
        // plan is empty.
        if (ctx.Ledger.ToolExecutedThisRun || parsed.IsAction || parsed.GeneratedVbaCode is not null)
            return false;

        // A structured run cannot call a step complete by going quiet.
        if (ctx.StructuredPlan is { StructuredAuthoring: true })
            return false;

        return ctx.PlanSteps.Count == 0;
    }

    private static AgentOutcome BuildOutcome(
        AgentResponseParseResult parsed,
        LoopExecutionContext ctx,
        AgentSession session)
    {
        // Measurements are aligned to the current document before the audit, so corrections are
        // checked against that document's values.
        ctx.Measurements.AlignToDocument(session.DocHandleId);
        var audited = AnswerMeasurementAudit.Compose(parsed.CleanText, ctx);
        parsed.CleanText = audited.Text;
        var corrections = audited.Corrections;

        // Stamp a bare part's action with the assembly this session is rooted in, so a macro that
        // turns out to edit a subcomponent can find its way home at execution time. The generated
        // script may still override the root; this is only the default.
        if (parsed.ActionTarget is not null
            && string.IsNullOrWhiteSpace(parsed.ActionTarget.ParentAssemblyDocId))
            parsed.ActionTarget.ParentAssemblyDocId = session.DocId;

        // A macro outcome needs all three parts: the action flag, the code, and the target.
        // Anything less falls through to an answer outcome.
        if (parsed.IsAction && parsed.GeneratedVbaCode is not null && parsed.ActionTarget is not null)
            return new MacroOutcome(parsed.GeneratedVbaCode, parsed.ActionTarget, parsed.CleanText, ctx.Ledger.WebSearchSources)
            {
                ModelChangeAttempted = true,
                PlanHasBlockedStep = ctx.StructuredPlan?.HasBlockedStep ?? false,
                HasUnmetConceptCriteria = AgentRunOrchestrator.HasMeasuredAcceptanceFailure(ctx),
                VerificationReceipt = BuildControlLoop.CurrentVerificationReceipt(ctx),
                MutationReceipt = ctx.Gate.CurrentMutationReceipt,
                SavedAttachments = session.LastSavedAttachments,
                HostCorrections = corrections,
                Findings = audited.Findings
            };

        // An attempt counts even when it failed. Success is reported separately, from the verified
        // receipt only.
        var modelChangeAttempted = ctx.Ledger.NativeFeatureEngineInvokedThisLoop
                                   || ctx.Ledger.MacroEmittedThisRun
                                   || ctx.Ledger.ModelChanges.Any;

        return new AnswerOutcome(parsed.CleanText ?? parsed.RawText ?? "", ctx.Ledger.WebSearchSources)
        {
            ModelProposedHandoff = parsed.ProposedAgentHandoff,
            RanWithoutTouchingTheModel = AnsweredWithoutTouchingTheModel(parsed, ctx),
            ModelChangeAttempted = modelChangeAttempted,
            ModelChangeSucceeded = BuildControlLoop.HasVerifiedReceipt(ctx),
            PlanHasBlockedStep = ctx.StructuredPlan?.HasBlockedStep ?? false,
            HasUnmetConceptCriteria = AgentRunOrchestrator.HasMeasuredAcceptanceFailure(ctx),
            VerificationReceipt = BuildControlLoop.CurrentVerificationReceipt(ctx),
            MutationReceipt = ctx.Gate.CurrentMutationReceipt,

            SkipBridgeVerificationLoop = BuildControlLoop.AllMutationsHostVerified(ctx),
            SavedAttachments = session.LastSavedAttachments,
            HostCorrections = corrections,
            Findings = audited.Findings
        };
    }

    private static void RecordRawInjection(AgentLoopState state, string name, NudgeIntent intent, string? traceDetail = null)
    {
        // The arbiter and the trace record the same injection. The trace uses the detail text when
        // one is given.
        state.NudgeController.Arbiter.RecordInjection(state.Step, name, intent);
        AgentTraceContext.Current?.AddNudge(traceDetail ?? name);
    }
}
