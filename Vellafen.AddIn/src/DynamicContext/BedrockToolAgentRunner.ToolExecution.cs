/*
 * Dispatches one batch of model tool calls and turns their outcomes into tool-result blocks for
 * the model. A call can be answered from the static probe cache, run on a worker task when the
 * registry marks it off-UI, or run one at a time on the UI-bound path behind skip rules, gating
 * and an execution watchdog. StartOffUiCalls returns the OffUiToolBatch that RunUiBoundCallsAsync
 * passes over and SettleOffUiCallsAsync waits on. Each path settles the call on the shared
 * ToolCallLifecycle and feeds the same trackers for tool results, probe preconditions, probe
 * outcomes and plan evidence. Result blocks are built last, one per batch call, each stamped with
 * the document revision read before dispatch.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Audit;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    public sealed partial class BedrockToolAgentRunner
    {
        /// <summary>
        /// Answers a call from the session's probe cache, but only when the registry marks the tool
        /// static-cacheable and the cache holds an entry for the same name, input, document handle
        /// and the cache's current revision. A hit is stamped with the handle, the chat epoch and
        /// that revision. It then goes through the same trackers as a live result and is marked as
        /// ran and settled, so later stages treat it like an executed call. A miss returns false
        /// and leaves the call untouched for the other paths.
        /// </summary>
        private static bool TryServeFromStaticCache(
            ToolDispatchScope scope, ToolCallState call, ToolCallLifecycle lifecycle)
        {
            var session = scope.Session;
            var docHandle = session.DocHandleId;
            var epoch = session.ChatEpoch;

            // The revision is read once, so the lookup key and the revision merged into the result
            // are the same value.
            long cacheDocRevision = session.ProbeCache.DocRevision;
            if (AgentToolRegistry.IsStaticCacheable(call.Name)
                && session.ProbeCache.TryGet(call.Name, call.Input, docHandle, cacheDocRevision, out var cachedResult))
            {
                call.SetResult(VellafenToolResultEpoch.MergeIntoJson(
                    cachedResult, docHandle, epoch, cacheDocRevision));
                TrackToolResult(session, scope.Ctx, call.Name, call.ResultOrEmpty, call.Input, scope.Step);
                TrackProbePreconditionSignals(scope.Ctx, call.Name, call.ResultOrEmpty);
                BuildControlLoop.RecordProbeOutcome(scope.Ctx, call.Name, call.ResultOrEmpty);
                NotePlanEvidence(session, scope.Ctx, call.Name, call.Result, null);
                call.MarkRan();
                call.StampInstant();
                Logger.Info(scope.Say($"{call.Name} served from cache (docHandle={docHandle:N})"));
                lifecycle.Settle(call);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts every batch call the registry runs off the UI thread, each on a worker, in batch order.
        /// </summary>
        private OffUiToolBatch StartOffUiCalls(
            ToolDispatchScope scope, ToolCallBatch batch, ToolCallLifecycle lifecycle)
        {
            // Calls that finish after the batch stopped waiting for them are not recorded; their
            // outcomes are routed to LogDiscardedOffUiOutcome instead.
            var offUi = new OffUiToolBatch((call, outcome) => LogDiscardedOffUiOutcome(scope, call, outcome));
            foreach (var call in batch)
            {
                // Calls that already hold a result, such as cache hits, and tools that must stay
                // on the UI thread are left for RunUiBoundCallsAsync.
                if (call.HasResult || !AgentToolRegistry.IsOffUiThread(call.Name))
                    continue;

                call.RequireAuthorityCleared();

                // A throwing tool is turned into a recorded error result rather than a faulted
                // task, so the lifecycle still receives a result. The token passed to Task.Run
                // only prevents a task that has not started yet.
                offUi.Start(call, Task.Run(() =>
                {
                    call.NoteSpanStart();
                    lifecycle.Running(call);
                    string result;
                    try
                    {
                        result = _probeTools.Execute(call.Name, call.Input, scope.Session.ProbeCache, scope.Session, scope.Ctx);
                    }
                    catch (Exception ex)
                    {
                        result = ThrownToolResult.Record(scope.Ctx, call.Name, ex);
                    }
                    finally
                    {
                        call.NoteSpanEnd();
                    }
                    lifecycle.Settle(call, result);
                    return result;
                }, scope.CancellationToken));
            }

            return offUi;
        }

        /// <summary>
        /// Works the calls the registry keeps on the UI thread, one at a time, in dispatch order.
        /// </summary>
        private async Task RunUiBoundCallsAsync(
            ToolDispatchScope scope,
            ToolCallBatch batch,
            OffUiToolBatch offUi,
            ToolCallLifecycle lifecycle,
            RepeatedFailureBrake repeatedFailures,
            BatchMutationGuard batchMutations,
            BatchVerification verification,
            BatchProfileSlot profiles)
        {
            // Read once, so every call in this batch sees the same setting.
            bool autoSatisfyVerification = AutoSatisfyVerificationEnabled();

            // A structured-authoring plan changes the order SequentialDispatchOrder yields, so
            // dispatch order can differ from index order.
            foreach (var call in SequentialDispatchOrder(batch,
                scope.Ctx.StructuredPlan is { StructuredAuthoring: true }))
            {
                // Off-UI calls belong to the OffUiToolBatch and are tracked and settled in
                // SettleOffUiCallsAsync.
                if (offUi.Contains(call))
                    continue;

                // The profile reach is handed to BindSketchAuthoredEarlierInThisBatch as the
                // sketch an earlier call in this batch created.
                var reach = profiles.Reach(call);

                if (call.HasResult)
                {
                    // Already carries a result — still account for it.
                    batchMutations.Observe(call.Name, call.Result, call.InputJson);
                    // These calls never enter the try, so the finally below does not run for them.
                    continue;
                }

                call.RequireAuthorityCleared();

                // A stop takes effect between calls. Every still-unresolved call gets the
                // stopped-before-running result, and the return skips the rest of the loop.
                if (scope.Stopped)
                {
                    batch.FillUnresolvedFrom(0, StoppedBeforeThisToolRanJson, "STOPPED_BY_USER");
                    Logger.Info(scope.Say("stopped by the user; the calls that already ran keep their real results."));

                    return;
                }

                // Binding runs before the skip rules and the gate, so they evaluate an input whose
                // sketch field has already been filled in.
                BindSketchAuthoredEarlierInThisBatch(scope, call, reach);

                // The skip and refusal helpers settle the call themselves and sit outside the try,
                // so the finally does not run for them.
                if (TrySkipAfterBatchFailure(scope, call, batchMutations, lifecycle))
                    continue;

                if (TryRefuseRepeatedFailure(scope, call, repeatedFailures, lifecycle))
                {
                    // A refused call carries a result but never reaches the finally, so the
                    // mutation guard has to be fed here.
                    batchMutations.Observe(call.Name, call.Result, call.InputJson);
                    continue;
                }

                if (TrySkipForCapturedConcept(scope, call, lifecycle))
                    continue;

                // Captured before the try so the generic catch can hand it to verification even
                // when the failure comes before the gate. It is reassigned after the gate, so a
                // completed call reports the armed mutation as it stood just before execution.
                string armedBefore = scope.Ctx.Gate.ArmedMutationId;
                try
                {
                    await _hostChecks.VerifyBeforeTheModelMovesAsync(scope, verification, call).ConfigureAwait(false);

                    string? localBlock = await ResolveBlockReasonAsync(scope, call, autoSatisfyVerification)
                        .ConfigureAwait(false);
                    // The continue below still runs the finally. A blocked call feeds the
                    // repeated-failure brake only if it ran, but it is still seen by the profile
                    // slot and the mutation guard and settled on the lifecycle.
                    if (localBlock != null)
                    {
                        call.StampInstant();
                        RecordBlockedCall(scope, call, localBlock);
                        continue;
                    }

                    armedBefore = scope.Ctx.Gate.ArmedMutationId;
                    call.NoteSpanStart();

                    await lifecycle.RunningOnTheUiThreadAsync(call, scope.CancellationToken).ConfigureAwait(false);

                    // False means the user stopped the run or the watchdog expired. The batch's
                    // unresolved calls are already filled, and the finally settles this call
                    // before the method returns.
                    if (!await ExecuteUnderWatchdogAsync(scope, batch, call, lifecycle).ConfigureAwait(false))
                        return;
                    await CompleteUiBoundCallAsync(scope, call).ConfigureAwait(false);
                    verification.NoteCompleted(scope.Ctx, call, armedBefore);
                    HandTheProposalToTheConceptPhase(scope, call, lifecycle);
                }
                catch (OperationCanceledException) when (scope.Stopped)
                {
                    // Only a user stop is handled here. A cancellation without a stop, such as
                    // CancelledMidCall from the watchdog, fails the filter and is recorded by the
                    // generic catch as a thrown-tool result.
                    Logger.Info("[Agent] tool " + call.Name + ": the user stopped the run while this call was in flight.");
                    call.Settle(BedrockToolAgentRunner.StoppedWhileThisToolWasRunningJson,
                        ToolCallStage.Failed, new ToolFailure("STOPPED_MID_CALL"));
                }
                catch (Exception toolEx)
                {
                    // The thrown error becomes the call's result and goes through the same
                    // tracking and verification bookkeeping as a completed call.
                    call.SetResult(ThrownToolResult.Record(scope.Ctx, call.Name, toolEx));
                    call.MarkRan();
                    TrackToolResult(scope.Session, scope.Ctx, call.Name, call.ResultOrEmpty, call.Input, scope.Step);
                    verification.NoteCompleted(scope.Ctx, call, armedBefore);
                }
                finally
                {
                    // Only calls that actually ran count toward the repeated-failure brake.
                    if (call.ToolActuallyRan)
                    {
                        repeatedFailures.ObserveNonNativeResult(scope.Ctx.Gate, call.Name, call.Result);
                    }
                    // Runs for every call that entered the try, including blocked, stopped and
                    // failed ones.
                    profiles.NoteSettled(call);
                    batchMutations.Observe(call.Name, call.Result, call.InputJson);

                    call.NoteSpanEnd();
                    lifecycle.Settle(call);
                }
            }
        }

        /// <summary>
        /// Hands the captured concept proposal the propose_design_concepts call that produced it.
        /// </summary>
        private static void HandTheProposalToTheConceptPhase(
            ToolDispatchScope scope,
            ToolCallState call,
            ToolCallLifecycle lifecycle)
        {
            // Only the first propose_design_concepts call after a capture is attached. Once
            // ProposalCall is set, later calls leave it alone.
            var capture = scope.Ctx.Step.CapturedConceptProposal;
            if (capture is not null
                && capture.ProposalCall is null
                && string.Equals(call.Name, "propose_design_concepts", StringComparison.Ordinal))
            {
                capture.ProposalCall = lifecycle.HandOff(call);
            }
        }

        /// <summary>
        /// Consults the batch mutation guard that earlier calls fed. When the guard says to skip,
        /// the call is settled as Skipped with the guard's skip result and the code
        /// EARLIER_MUTATION_FAILED, without running.
        /// </summary>
        private static bool TrySkipAfterBatchFailure(
            ToolDispatchScope scope,
            ToolCallState call,
            BatchMutationGuard batchMutations,
            ToolCallLifecycle lifecycle)
        {
            if (!batchMutations.ShouldSkip(call.Name, call.InputJson))
                return false;

            call.StampInstant();
            call.Settle(batchMutations.SkipResult(call.Name), ToolCallStage.Skipped,
                new ToolFailure("EARLIER_MUTATION_FAILED"));
            Logger.Info(scope.Say(
                "skipping " + call.Name + " — an earlier mutation in this batch failed."));
            lifecycle.Settle(call);

            return true;
        }

        /// <summary>
        /// Once a concept proposal has been captured in this step, every native feature-engine call
        /// is settled as Skipped with CONCEPTS_PROPOSED_FIRST; other tools still run.
        /// </summary>
        private static bool TrySkipForCapturedConcept(
            ToolDispatchScope scope,
            ToolCallState call,
            ToolCallLifecycle lifecycle)
        {
            if (scope.Ctx.Step.CapturedConceptProposal is null
                || !AgentToolRegistry.IsNativeFeatureEngineTool(call.Name))
                return false;

            call.StampInstant();
            call.Settle(BedrockToolAgentRunner.ConceptsProposedFirstJson, ToolCallStage.Skipped,
                new ToolFailure("CONCEPTS_PROPOSED_FIRST"));
            Logger.Info(scope.Say(
                "skipping " + call.Name + " — a concept proposal was captured earlier in this batch."));
            lifecycle.Settle(call);

            return true;
        }
        /// <summary>
        /// Returns the reason the gate blocks the call, or null to let it run, and undo targets are
        /// read before the gate is consulted. When auto-satisfaction is enabled and the reason is a
        /// post-mutation verify block, the host's attempt to satisfy the gate replaces the reason.
        /// A block that is only plan bookkeeping never stops the call: the call is marked
        /// plan-commit-rejected, which later adds a notice to its result block, and null is
        /// returned.
        /// </summary>
        private async Task<string?> ResolveBlockReasonAsync(
            ToolDispatchScope scope,
            ToolCallState call,
            bool autoSatisfyVerification)
        {
            await _undoTargets.ReadBeforeTheGateAsync(scope, call).ConfigureAwait(false);

            var blockReason = BuildControlLoop.TryGetToolBlockReason(scope.Ctx, call.Name, call.Input, scope.ReadOnlyMode);

            if (autoSatisfyVerification && BuildControlLoop.IsPostMutationVerifyBlock(blockReason))
            {
                blockReason = await _hostChecks.TryAutoSatisfyVerificationGateAsync(scope, call).ConfigureAwait(false);
            }

            if (!GateReason.IsPlanBookkeeping(blockReason))
                return blockReason;

            call.MarkPlanCommitRejected();
            Logger.Warn(scope.Say(
                call.Name + " runs anyway — the update_plan call beside it was rejected, " +
                "and plan bookkeeping never cancels real work."));

            return null;
        }

        /// <summary>
        /// Settles the call as Blocked with a RUNNER_BLOCKED JSON result whose failure code comes
        /// from the kind of gate reason, and flags the step as runner-blocked. A blocked native
        /// feature-engine tool is recorded in the ledger as both invoked and failed for this loop.
        /// </summary>
        private static void RecordBlockedCall(ToolDispatchScope scope, ToolCallState call, string blockReason)
        {
            BuildControlLoop.RecordRunnerBlockedTool(scope.Ctx, call.Name, blockReason);

            call.Settle(
                JsonSerializer.Serialize(
                    new { success = false, code = "RUNNER_BLOCKED", userFacingMessage = BuildControlLoop.FormatRunnerBlockedMessage(call.Name, blockReason) }),
                ToolCallStage.Blocked,
                ToolFailureCodes.Blocked(GateReason.Kind(blockReason)));
            scope.Ctx.Step.RunnerBlockedThisStep = true;
            if (AgentToolRegistry.IsNativeFeatureEngineTool(call.Name))
            {
                scope.Ctx.Ledger.NativeFeatureEngineInvokedThisLoop = true;
                scope.Ctx.Ledger.NativeFeatureEngineFailedThisLoop = true;
            }

            // The reason is cut to 800 characters for the log only; the call's result carries the
            // formatted message.
            Logger.Warn(scope.Say(
                "BLOCKED " + call.Name + ": " + TextTruncation.Ellipsize(blockReason!, 800)));
        }

        // A call that leaves its sketch field empty is bound to the sketch an earlier call in this
        // same batch created in this document.
        private static void BindSketchAuthoredEarlierInThisBatch(
            ToolDispatchScope scope, ToolCallState call, string? sketchInThisDocument)
        {
            // No sketch was created earlier in this batch, so there is nothing to bind.
            if (string.IsNullOrEmpty(sketchInThisDocument))
                return;

            var omittedField = SketchFieldLeftForTheHostToFill(call.Name, call.Input);
            // Null means there is no sketch field to fill, and the input stays as the model sent
            // it.
            if (omittedField is null)
                return;

            call.FillOmittedField(omittedField, sketchInThisDocument);
            Logger.Info(scope.Say(
                $"{call.Name} omitted {omittedField}, so it was bound to " +
                $"'{sketchInThisDocument}' — the sketch created earlier in this same batch, in this document."));
        }

        /// <summary>
        /// Runs the tool on a worker task while the watchdog waits and sends heartbeats to the
        /// lifecycle. It returns true only on Completed, with the result set and the call marked as
        /// ran. It returns false after a stop or a timeout, once the batch's unresolved calls are
        /// filled. A cancellation without a stop throws. Every verdict other than Completed revokes
        /// the in-flight probe calls first.
        /// </summary>
        private async Task<bool> ExecuteUnderWatchdogAsync(
            ToolDispatchScope scope, ToolCallBatch batch, ToolCallState call, ToolCallLifecycle lifecycle)
        {
            // A screenshot call is registered with the visual conformance checkpoint before it
            // runs.
            if (string.Equals(call.Name, "capture_model_screenshot", StringComparison.OrdinalIgnoreCase))
                VisualConformanceCheckpoint.ModelLooked(scope.Ctx);

            var execution = Task.Run(() =>
                _probeTools.Execute(call.Name, call.Input, scope.Session.ProbeCache, scope.Session, scope.Ctx));
            var watchdog = ToolExecutionWatchdog.Armed(call.Name);
            var verdict = await watchdog.WatchAsync(
                execution,
                elapsed => Heartbeat(call, lifecycle, watchdog.Timeout, elapsed),
                scope.CancellationToken).ConfigureAwait(false);

            switch (verdict)
            {
                case ToolWatchdogVerdict.StoppedBeforeTheNextWait:
                    _probeTools.RevokeInFlight();
                    Logger.Info("[Agent] tool " + call.Name + ": the user stopped the run while this call was in flight; revoked.");
                    call.Settle(StoppedWhileThisToolWasRunningJson,
                        ToolCallStage.Failed, new ToolFailure("STOPPED_MID_CALL"));
                    // Every unsettled call from the start of the batch is filled, because the
                    // dispatch order can differ from index order. This call has just been settled
                    // as stopped mid-call and keeps that result.
                    batch.FillUnresolvedFrom(0, StoppedBeforeThisToolRanJson, "STOPPED_BY_USER");
                    return false;

                case ToolWatchdogVerdict.CancelledMidCall:
                    _probeTools.RevokeInFlight();
                    Logger.Warn("[Agent] tool " + call.Name +
                        ": cancelled while the COM call was still running — revoked so it cannot apply later.");
                    // Handled in RunUiBoundCallsAsync. If the user has stopped the run, its
                    // filtered catch settles the call as stopped mid-call; otherwise the generic
                    // catch records the exception as the result.
                    throw new OperationCanceledException(scope.CancellationToken);

                case ToolWatchdogVerdict.TimedOut:
                    _probeTools.RevokeInFlight();
                    RecordExecutionWatchdogExpiry(scope, batch, call, watchdog.Timeout);
                    return false;

                case ToolWatchdogVerdict.Completed:
                    // Awaiting the finished task yields its result, or rethrows its exception into
                    // the caller's generic catch.
                    call.SetResult(await execution.ConfigureAwait(false));
                    call.MarkRan();
                    return true;

                default:
                    throw new ArgumentOutOfRangeException(nameof(verdict), verdict, null);
            }
        }

        /// <summary>
        /// Logs the elapsed time and a diagnostics event, then re-arms the UI through StillRunning.
        /// A timeout of zero or less is logged as -1 seconds.
        /// </summary>
        private static void Heartbeat(
            ToolCallState call, ToolCallLifecycle lifecycle, TimeSpan timeout, TimeSpan elapsed)
        {
            Logger.Info($"[Agent] tool {call.Name}: heartbeat at {elapsed.TotalSeconds:0}s (UI re-arm)");
            BuildDiagnostics.Log("tool.heartbeat", new JsonObject
            {
                ["tool"] = call.Name,
                ["elapsedSec"] = (int)elapsed.TotalSeconds,
                ["timeoutSec"] = timeout > TimeSpan.Zero ? (int)timeout.TotalSeconds : -1,
            });
            lifecycle.StillRunning();
        }

        private static void RecordExecutionWatchdogExpiry(
            ToolDispatchScope scope, ToolCallBatch batch, ToolCallState call, TimeSpan timeout)
        {
            // The ??= keeps the summary from the first call that expired.
            scope.Ctx.Gate.ComConnectionLostSummary ??=
                ToolExecutionWatchdog.ComConnectionLostSummary(call.Name, timeout);
            SolidWorksComHealth.MarkSuspect($"{call.Name} timed out after {timeout.TotalSeconds:0} s and was abandoned");
            Logger.Error($"[Agent] tool {call.Name}: execution watchdog expired after {timeout.TotalSeconds:0}s — " +
                "aborting run (call ABANDONED, still executing; COM marked suspect).");
            // For a 120-second timeout the message reads "timed out after 120 s" and the failure
            // is counted as 120 seconds.
            call.Settle(
                JsonSerializer.Serialize(new { error = $"{call.Name} timed out after {timeout.TotalSeconds:0} s — SolidWorks did not respond." }),
                ToolCallStage.Failed,
                ToolFailureCodes.Counted("TIMED_OUT", "seconds", (long)timeout.TotalSeconds));
            // After a hung call the rest of the batch is not run; every unresolved call gets the
            // aborted result.
            batch.FillUnresolvedFrom(0, AbortedAfterAHungCallJson, "ABORTED_AFTER_HUNG_CALL");
        }

        /// <summary>
        /// The order of these steps matters. The captured macro runs first, so every later rewrite
        /// works on its output. Placement reconciliation and the pre-mutation state are attached
        /// before TrackToolResult, but the armed-verification and host-verified notices come after
        /// it, so the tracker sees the result without those two notices.
        /// </summary>
        private async Task CompleteUiBoundCallAsync(ToolDispatchScope scope, ToolCallState call)
        {
            call.SetResult(await RunCapturedMacroInlineAsync(
                scope.Ctx, call.Name, call.ResultOrEmpty, scope.CancellationToken).ConfigureAwait(false));
            call.Rewrite(result => PlannedBodyPlacement.Reconcile(scope.Session.ActivePlan, result));
            call.Rewrite(result => PostMutationVerificationNotice.AttachPreMutationState(scope.Ctx, result));
            TrackToolResult(scope.Session, scope.Ctx, call.Name, call.ResultOrEmpty, call.Input, scope.Step);
            call.Rewrite(result => BuildControlLoop.AttachArmedVerificationNotice(scope.Ctx, call.Name, result));
            call.Rewrite(result => BuildControlLoop.AttachHostVerifiedNotice(scope.Ctx, call.Name, result));
            TrackProbePreconditionSignals(scope.Ctx, call.Name, call.ResultOrEmpty);
            TrackDocumentNavigation(scope.Session, scope.Ctx, call.Name, call.Result);
            BuildControlLoop.RecordProbeOutcome(scope.Ctx, call.Name, call.ResultOrEmpty);
            NotePlanEvidence(scope.Session, scope.Ctx, call.Name, call.Result, call.PlanStepId);
        }

        /// <summary>
        /// Waits for the off-UI tasks up to a ceiling derived from how many calls are web-research
        /// gated, the web search timeout and the default watchdog timeout. Watchdog expiry or a
        /// user stop revokes in-flight probes. Calls still running past the ceiling are reported by
        /// Harvest, and their later outcomes go to LogDiscardedOffUiOutcome. Every off-UI call,
        /// outlived ones included, is then tracked and settled with whatever result it holds.
        /// </summary>
        private async Task SettleOffUiCallsAsync(
            ToolDispatchScope scope, OffUiToolBatch offUi, ToolCallLifecycle lifecycle)
        {
            // Nothing was started, so there is nothing to wait for or track.
            if (offUi.Count == 0)
                return;

            var bound = WebResearchGate.BatchCeiling(
                offUi.Calls.Count(call => WebResearchGate.Gates(call.Name)),
                ProbeLimits.WebSearchTimeout,
                ToolExecutionWatchdog.ResolveTimeout(null));

            OffUiSettleVerdict verdict;
            // The watch pings the lifecycle at intervals while the batch is awaited; await using
            // stops those pings as soon as SettleAsync returns.
            await using (new ModelQuietWatch(
                scope.Step, _ => lifecycle.StillRunning(), ModelQuietWatch.Interval, scope.CancellationToken))
            {
                verdict = await offUi.SettleAsync(bound, scope.CancellationToken).ConfigureAwait(false);
            }

            if (verdict == OffUiSettleVerdict.WatchdogExpired)
            {
                _probeTools.RevokeInFlight();
                Logger.Error(scope.Say(
                    $"off-UI tool batch watchdog expired after {bound.TotalSeconds:0}s — " +
                    "revoking the queued calls and filling unfinished results with an error."));
            }
            else if (verdict == OffUiSettleVerdict.StoppedByUser)
            {
                _probeTools.RevokeInFlight();
                Logger.Info(scope.Say("the user stopped the run while off-UI calls were in flight; revoking them."));
            }

            var outlived = offUi.Harvest(bound);
            if (outlived.Count > 0)
            {
                Logger.Warn(scope.Say(
                    $"{outlived.Count} off-UI call(s) outlived the batch and their results are discarded: " +
                    $"{string.Join(", ", outlived.Select(call => call.Name))}. Each one is still observed, " +
                    "and what it did after the batch closed is logged when it settles."));
            }

            // ResultOrEmpty keeps tracking safe for calls that ended without a result.
            foreach (var call in offUi.Calls)
            {
                TrackToolResult(scope.Session, scope.Ctx, call.Name, call.ResultOrEmpty, call.Input, scope.Step);
                TrackProbePreconditionSignals(scope.Ctx, call.Name, call.ResultOrEmpty);
                TrackDocumentNavigation(scope.Session, scope.Ctx, call.Name, call.Result);
                BuildControlLoop.RecordProbeOutcome(scope.Ctx, call.Name, call.ResultOrEmpty);
                NotePlanEvidence(scope.Session, scope.Ctx, call.Name, call.Result, null);
                lifecycle.Settle(call);
            }
        }

        /// <summary>
        /// Handles off-UI calls that settle after the batch stopped waiting for them. Each one is
        /// logged at error, info or warning level by fate, with its detail cut to
        /// ToolResultLogChars.
        /// </summary>
        private static void LogDiscardedOffUiOutcome(
            ToolDispatchScope scope, ToolCallState call, DiscardedToolOutcome outcome)
        {
            var detail = TextTruncation.Ellipsize(outcome.Detail, ToolResultLogChars);
            switch (outcome.Fate)
            {
                case DiscardedToolFate.Faulted:
                    Logger.Error(scope.Say(call.Name +
                        " threw after the batch stopped waiting for it; its error reached no one and was discarded: " + detail));
                    return;

                case DiscardedToolFate.Cancelled:
                    Logger.Info(scope.Say(
                        $"{call.Name} was cancelled after the batch stopped waiting for it; " +
                        $"nothing it produced was recorded ({detail})."));
                    return;

                case DiscardedToolFate.Settled:
                    Logger.Warn(scope.Say(call.Name +
                        " finished after the batch stopped waiting for it; its result was discarded: " + detail));
                    return;

                default:
                    throw new ArgumentOutOfRangeException(nameof(outcome), outcome.Fate, null);
            }
        }

        /// <summary>
        /// Cache hits add the static hits to the growth of the session cache's hit counter during
        /// dispatch; misses are that counter's growth alone. For example, 2 static hits with Hits
        /// going from 10 to 13 and Misses from 4 to 5 give cacheHits=5 and cacheMisses=1. With 6
        /// calls and 1 off-UI call, uiBound logs as 6-2-1=3.
        /// </summary>
        private void LogDispatchSummary(
            ToolDispatchScope scope,
            ToolCallBatch batch,
            Stopwatch dispatchSw,
            int staticCacheHits,
            int offUiCount,
            long cacheHitsBefore,
            long cacheMissesBefore)
        {
            var cache = scope.Session.ProbeCache;
            int cacheHits = staticCacheHits + (int)(cache.Hits - cacheHitsBefore);
            int cacheMisses = (int)(cache.Misses - cacheMissesBefore);

            // Failed and skipped counts come from each call's host settlement stage; a call with
            // no host settlement counts as neither.
            Economy.Dispatched(
                batch.Count,
                batch.Count(call => call.HostSettlement?.Stage == ToolCallStage.Failed),
                batch.Count(call => call.HostSettlement?.Stage == ToolCallStage.Skipped),
                dispatchSw.ElapsedMilliseconds);

            Logger.Info(scope.Say(
                $"dispatched {batch.Count} tool_use block(s) in {dispatchSw.ElapsedMilliseconds} ms " +
                $"(cacheHits={cacheHits}, cacheMisses={cacheMisses}, staticHits={staticCacheHits}, " +
                $"offUi={offUiCount}, uiBound={batch.Count - staticCacheHits - offUiCount})"));
        }

        /// <summary>
        /// Builds one result block per call in batch order, so every tool call id gets an answer.
        /// If finalizing a call throws, that call still gets a block holding only the exception
        /// message, and the rest of the batch is still built.
        /// </summary>
        private List<ModelPart> BuildToolResultBlocks(
            ToolDispatchScope scope,
            ToolCallBatch batch,
            ToolCallLifecycle lifecycle,
            RepeatedFailureBrake repeatedFailures,
            long docRevisionBeforeDispatch)
        {
            var blocks = new List<ModelPart>(batch.Count);
            foreach (var call in batch)
            {
                try
                {
                    blocks.Add(BuildOneToolResultBlock(scope, call, lifecycle, repeatedFailures, docRevisionBeforeDispatch));
                }
                catch (Exception ex)
                {
                    Logger.Warn(scope.Say("finalizing " + call.Name + " threw: " + ex.Message));
                    blocks.Add(new ModelPart
                    {
                        ToolResult = new ModelToolResult
                        {
                            ToolCallId = call.ToolCallId,
                            Parts = new List<ModelPart>
                            {
                                new ModelPart { Json = ModelJson.From(new { error = ex.Message }) },
                            },
                        },
                    });
                }
            }

            return blocks;
        }

        private ModelPart BuildOneToolResultBlock(
            ToolDispatchScope scope,
            ToolCallState call,
            ToolCallLifecycle lifecycle,
            RepeatedFailureBrake repeatedFailures,
            long docRevisionBeforeDispatch)
        {
            var session = scope.Session;
            // Uses the revision from before dispatch, so every block in the batch reports the same
            // revision even when calls changed the document.
            var result = VellafenToolResultEpoch.MergeIntoJson(
                call.ResultOrEmpty, session.DocHandleId, session.ChatEpoch, docRevisionBeforeDispatch);

            // web_search results are accumulated on the loop context rather than passed on alone.
            if (string.Equals(call.Name, "web_search", StringComparison.OrdinalIgnoreCase))
                result = AccumulateWebSearchResults(scope.Ctx, result);

            // The stop-calling instruction is added only to calls that ran and whose tool has used
            // up its attempts on the repeated-failure brake.
            if (call.ToolActuallyRan
                && repeatedFailures.HasSpentItsAttempts(scope.Ctx.Gate, call.Name, out var attempts, out var lastFailure))
                result = AttachStopCallingInstruction(result, call.Name, attempts, lastFailure);

            // Set by ResolveBlockReasonAsync when a plan-bookkeeping block was overridden.
            if (call.PlanCommitRejected)
                result = AttachNotice(result, PlanUpdateRejectedField, BlockMessageFormatter.PlanCommitFailed());

            // Watched tools that ran are checked against the unchanged-answer ledger, keyed by
            // input, handle, epoch, pre-dispatch revision and step; a repeat gets an
            // alreadyAnswered notice.
            if (call.ToolActuallyRan && UnchangedAnswerLedger.Watches(call.Name))
            {
                var repeat = scope.Ctx.Ledger.UnchangedAnswers.NoteAnswerAndDescribeRepeat(
                    call.Name, call.InputJson, session.DocHandleId, session.ChatEpoch, docRevisionBeforeDispatch, scope.Step);
                if (repeat != null)
                {
                    result = AttachNotice(result, "alreadyAnswered", repeat);
                    Logger.Info(scope.Say(repeat));
                }
            }

            // These two decorations come last, so the logged, traced and observed result is the
            // final text.
            result = KeepDeferredToolLoaded(call.Name, result);
            result = AttachFailureGuidance(call.Name, result);
            Logger.Info(scope.Say(
                $"{call.Name} returned {result.Length} chars: {TextTruncation.Ellipsize(result, ToolResultLogChars)}"));
            RecordToolSpan(scope.Step, call.Name, call.Input, result, call.SpanStartMs, call.SpanEndMs);
            lifecycle.Settle(call);
            session.ToolExecutionCount++;
            // Observations and entity memory receive the full result; only the copy kept in the
            // conversation may be elided.
            session.ToolObservations.Add(MessageCompactor.SummariseObservation(call.Name + ": " + result));
            if (AgentToolRegistry.IsEntityRegistering(call.Name))
                session.Memory.RegisterFromToolResult(result);

            var retained = ToolResultRetentionPolicy.ElideForRetention(call.Name, result);
            // The policy returns the same instance when it elided nothing, so a reference
            // comparison detects elision.
            if (!ReferenceEquals(retained, result))
            {
                Logger.Info(scope.Say(
                    $"{call.Name} retained-result elided ({result.Length} -> {retained.Length} chars); " +
                    "full result kept in audit/observations."));
            }

            // A result that parses as JSON is sent as a JSON part; otherwise the retained text is
            // sent as plain text.
            var json = ModelJson.ParseToolArguments(retained, out var parseError);
            var parts = parseError == null
                ? new List<ModelPart> { new ModelPart { Json = json } }
                : new List<ModelPart> { new ModelPart { Text = retained } };

            var hostView = call.HostCapturedView;
            // Images come from the captures in the full result when it carries any, otherwise from
            // a view the host captured. The running count of held images and the model's
            // per-request limit are passed in, and the count grows by what was appended.
            if (ToolResultRetentionPolicy.CarriesCaptures(result))
            {
                session.ImagesHeldInConversation += AppendScreenshotImageBlocks(
                    parts, result, session.ImagesHeldInConversation, ModelCatalog.ImagesPerRequestFor(_modelId));
            }
            else if (!string.IsNullOrEmpty(hostView))
            {
                session.ImagesHeldInConversation += AppendScreenshotImageBlocks(
                    parts, hostView, session.ImagesHeldInConversation, ModelCatalog.ImagesPerRequestFor(_modelId));
            }

            return new ModelPart
            {
                ToolResult = new ModelToolResult { ToolCallId = call.ToolCallId, Parts = parts },
            };
        }

        /// <summary>
        /// Runs the VBA captured for an emit_solidworks_macro call inline, and its output replaces
        /// the tool's result. The result is returned unchanged when there is no macro executor, the
        /// tool is a different one, or no macro was captured this step.
        /// </summary>
        private async Task<string> RunCapturedMacroInlineAsync(
            LoopExecutionContext ctx,
            string toolName,
            string result,
            CancellationToken cancellationToken)
        {
            if (_macroExecutor is null) return result;
            if (!string.Equals(toolName, "emit_solidworks_macro", StringComparison.OrdinalIgnoreCase))
                return result;

            var captured = ctx.Step.CapturedMacroEmit;
            if (captured is null) return result;

            // The capture is discarded before running, so a failed or cancelled run does not leave
            // it behind.
            ctx.DiscardCapturedMacro(MacroDiscardReason.ExecutedInline);
            try
            {
                var executed = await _macroExecutor
                    .RunAgentMacroAsync(captured.Vba, captured.Target, cancellationToken)
                    .ConfigureAwait(false);
                Logger.Info($"[Agent] emit_solidworks_macro executed inline (vbaLen={captured.Vba.Length}).");

                return executed;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates so RunUiBoundCallsAsync can settle the call as stopped,
                // or record it when no stop was requested.
                throw;
            }
            catch (Exception execEx)
            {
                Logger.Error("[Agent] emit_solidworks_macro execution threw: " + execEx.Message, execEx);

                // Any other failure becomes an EXECUTION_ERROR result that tells the model to
                // rewrite the VBA or use a native tool.
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    code = "EXECUTION_ERROR",
                    userFacingMessage =
                        $"The macro could not be run: {execEx.Message} " +
                        "Rewrite the VBA and call emit_solidworks_macro again, or reach the step with a native tool.",
                });
            }
        }
    }
}
