using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Utils;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Concepts;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// Handles messages from the webview.
    /// </summary>
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        // --- chat verification helpers for /generate-macro fallbacks ---

        private bool TryCreateVerificationContext(
            string chatId,
            string originalUserRequest,
            MacroExecutionTarget? executionTarget,
            string? activeDocType,
            string? modelId,
            ref BedrockToolAgentRunner? runner,
            ref AgentSession? session,
            ref AgentActionTarget? actionTarget,
            int apiTargetYearFallback,
            RequestReading reading)
        {
            // Returns false rather than throwing, so the caller can go on without verification.
            // The context needs the pipeline, the chat client and an execution target all present.
            if (_contextPipelineManager == null || _bedrockChatClient == null || executionTarget == null)
            {
                return false;
            }

            try
            {
                var uiTarget = _contextPipelineManager.GetUiInvokeTarget();
                var extractor = _contextPipelineManager.GetFeatureTreeExtractor();
                var swApp = GetSldWorksFromExecutor();
                if (uiTarget == null || extractor == null || swApp == null)
                {
                    return false;
                }

                var activeDocHandle = _contextPipelineManager.GetActiveDocHandle();
                var docId = activeDocHandle?.Id.ToString("N");
                var baseline = !string.IsNullOrWhiteSpace(docId)
                    ? _contextPipelineManager.BaselineCache.Get(docId)
                    : null;

                // The session and action target are ref parameters, and ??= lets a caller pass in
                // ones it already built. Only the missing pieces are created here, so a reused
                // session keeps its ApiTargetYear and earlier state.
                session ??= _contextPipelineManager.AgentSessionManager.GetOrCreate(
                    chatId,
                    originalUserRequest ?? string.Empty,
                    activeDocHandle,
                    baseline,
                    reading);
                // Prefers the year the session already recorded. The caller's fallback applies
                // only when the session has none.
                var apiTargetYear = session.ApiTargetYear ?? apiTargetYearFallback;
                // Blank summaries from the target are replaced with generic wording, so later
                // user-facing text always has a sentence to show.
                actionTarget ??= new AgentActionTarget
                {
                    TargetScope = AgentTargetScopes.Normalize(executionTarget.TargetScope),
                    ComponentName = executionTarget.ComponentName,
                    ComponentPid = executionTarget.ComponentPid,
                    ReferencedDocumentPath = executionTarget.ReferencedDocumentPath,
                    ReferencedDocumentType = executionTarget.TargetDocumentType,
                    ParentAssemblyDocId = executionTarget.ParentAssemblyDocId,
                    ExecutionSummary = string.IsNullOrWhiteSpace(executionTarget.ExecutionSummary)
                        ? "Applied requested " + (activeDocType ?? "CAD") + " change."
                        : executionTarget.ExecutionSummary,
                    FinalUserSummary = string.IsNullOrWhiteSpace(executionTarget.FinalUserSummary)
                        ? "The requested CAD change was applied and is being verified."
                        : executionTarget.FinalUserSummary
                };

                // A runner supplied by the caller is kept as it is. A new one is built only when
                // there is none.
                if (runner == null)
                {
                    var probeTools = ProbeToolsFor(apiTargetYear, _webSearchClient);
                    // With no probe tools for this API year there is nothing to verify with, so
                    // the whole context is declined.
                    if (probeTools == null) return false;
                    runner = new BedrockToolAgentRunner(
                        _bedrockChatClient,
                        probeTools,
                        new ToolPackRouter(_sessionLevel.Plan),
                        modelId,
                        apiTargetYear);
                }

                // All three refs are non-null here on the normal path. The check guards the
                // contract the caller relies on when this returns true.
                return runner != null && session != null && actionTarget != null;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not create fallback verification context: " + ex.Message);
                return false;
            }
        }

        private static List<FeatureErrorInfo> CollectMacroErrorScan(
            IModelDoc2? targetDocument,
            IModelDoc2? parentDocument)
        {
            // Scans at most 128 features at depth 2 in the target. A scan that failed or stopped
            // early still returns what it found, with no separate signal.
            var errors = FeatureErrorScan.Collect(targetDocument, 128, 2, out _).ToList();
            // The parent is scanned too because an assembly-level rebuild error does not show on
            // the component. The identity check stops the same document from being scanned twice
            // and its errors being counted twice.
            if (parentDocument != null && !ReferenceEquals(parentDocument, targetDocument))
            {
                errors.AddRange(FeatureErrorScan.Collect(parentDocument, 128, 2, out _));
            }

            return errors;
        }

        private static string MeasureAbandonedMacro(
            BuildCheckpointSet macroGuard,
            GeometryCounts? geometryBefore,
            IModelDoc2? targetDocument)
        {
            // While the macro is still executing, reading the tree here would queue behind it on SolidWorks's
            // message loop and not return until it finishes. Report the timeout instead and let the agent
            // measure on its own terms once SolidWorks is idle.
            if (MacroExecutor.MacroStillRunning)
            {
                Logger.Warn("[MacroGuard] abandoned macro is still executing; not reading the tree behind it.");
                return "NOT MEASURED: the macro is still executing inside SolidWorks, and reading the feature tree "
                     + "would queue behind it. Wait for SolidWorks to go idle, then call list_features and "
                     + "get_mass_properties yourself — do NOT assume this step did nothing, and do NOT report it "
                     + "as complete until you have read the model.";
            }

            var added = new List<string>();
            try { added.AddRange(macroGuard.AddedFeatureNames()); }
            catch (Exception ex)
            { Logger.Warn("[MacroGuard] abandoned-macro feature scan failed: " + ex.Message); }

            var bodyDelta = "";
            try
            {
                // The body delta is reported only when a pre-macro snapshot exists and this
                // document kind supports capture. Otherwise the message leaves the body sentence
                // out instead of guessing.
                if (geometryBefore is { } before
                    && targetDocument != null
                    && GeometryStateCapture.IsSupportedContext(targetDocument))
                {
                    var now = GeometryStateCapture.Capture(targetDocument);
                    var delta = GeometryDelta.Between(before, now);
                    if (delta.CountsKnown)
                    {
                        // The format gives a signed delta, for example 3 → 5 prints "(+2)" and 5 →
                        // 5 prints "(0)".
                        bodyDelta = $" Solid bodies went {before.Bodies} → {now.Bodies} "
                                  + $"({delta.BodyDelta:+#;-#;0}).";
                    }
                }
            }
            catch (Exception ex)
            { Logger.Warn("[MacroGuard] abandoned-macro geometry scan failed: " + ex.Message); }

            // At most 10 names are listed, with an ellipsis after them. For example 12 added
            // features print 10 names followed by ", …".
            var addedPart = added.Count == 0
                ? " No new feature had reached the tree when the wait was abandoned."
                : $" It had already added {added.Count} feature(s) when the wait was abandoned: "
                  + string.Join(", ", added.Take(10)) + (added.Count > 10 ? ", …" : "") + ".";

            Logger.Warn($"[MacroGuard] abandoned macro measured: {added.Count} feature(s) added.{bodyDelta}");
            // This text goes to the agent as part of the error message, so its wording tells the
            // agent to re-measure instead of trusting a partial count.
            return "MEASURED AT ABANDONMENT (not a guess):" + addedPart + bodyDelta
                   + " This is a snapshot of a run that may still be writing, so it is a LOWER BOUND, not a final "
                   + "count. Re-read list_features and get_mass_properties before you rely on it, and do NOT report "
                   + "this step as complete on the strength of this message alone.";
        }

        /// <summary>
        /// Executes a VBA macro against a specific target document so feature edits/additions happen on that component.
        /// </summary>
        private async Task<MacroExecutionResult> ExecuteMacroForTargetAsync(
            string vbaCode,
            MacroExecutionTarget target,
            int apiTargetYear)
        {
            var swApp = GetSldWorksFromExecutor();
            if (swApp == null)
            {
                return new MacroExecutionResult
                {
                    Success = false,
                    ErrorMessage = "SolidWorks application is not available.",
                    StartTime = DateTime.Now,
                    EndTime = DateTime.Now
                };
            }

            // What the engineer had selected when this step ran. Captured up front because the step can move
            // the selection while it works (it selects a face to edit it) and must not be left holding it.
            // Which document holds that selection: an ASSEMBLY step's selection lives on the PARENT, recorded
            // here before the target is returned to the foreground.
            var restoreDocument = target.ParentDocument ?? swApp.ActiveDoc as IModelDoc2;
            // An abandoned run keeps the selection it realised — suppressing means walking away from a
            // selection the runner may be overwriting moment to moment.
            var macroAbandoned = false;
            // The scope is disposed on every exit path. IfCleared means disposal only puts the
            // selection back if it was cleared, and Suppress() turns that restore off when the run
            // was abandoned.
            using var selectionScope = SelectionPreserver.Capture(restoreDocument, SelectionRestorePolicy.IfCleared);

            try
            {
                // Macro-driven feature add/delete/rename/rebuild runs in this process and fires DocumentRedrawNotify2 re-entrantly on our own two-phase connect thread — see SolidWorksReentrancyGuard.
                using (SolidWorksReentrancyGuard.Enter())
                {
                    var targetActivation = ActivateExecutionTargetDocument(swApp, target);
                    if (!targetActivation.Success || targetActivation.Document == null)
                    {
                        return new MacroExecutionResult
                        {
                            Success = false,
                            ErrorMessage = targetActivation.ErrorMessage,
                            StartTime = DateTime.Now,
                            EndTime = DateTime.Now
                        };
                    }

                    var targetDocument = targetActivation.Document;
                    // A checkpoint taken at the ASSEMBLY level names no owning configuration, so the part
                    // save-back below could not put the model back after a revert. Attribute it to the part
                    // while the part is still the document we hold.
                    var checkpointRoot = targetDocument;
                    // The run-wide checkpoint is created once per root and reused by later steps.
                    // The per-macro guard below is a separate, narrower snapshot.
                    RunCheckpointRegistry.EnsureCovers(checkpointRoot,
                        () => BuildCheckpointSet.Capture(swApp, checkpointRoot));

                    // Tool-owned checkpoint across everything the macro does (component select + VBA edit +
                    // auto-save). Recovery metadata only — never disables SolidWorks undo or stored undo
                    // history. Captured BEFORE execution so every added feature is observable afterwards.
                    BuildCheckpointSet? macroGuard = null;
                    List<FeatureErrorInfo>? errorsBefore = null;
                    GeometryCounts? geometryBefore = null;
                    var mutationId = Guid.NewGuid().ToString("N");
                    RollbackReceipt? rollbackReceipt = null;
                    try
                    {
                        // All three snapshots share one try. If any of them throws, the later ones
                        // stay null, and each guard below skips itself when its snapshot is
                        // missing.
                        macroGuard = BuildCheckpointSet.Capture(swApp, checkpointRoot);
                        errorsBefore = CollectMacroErrorScan(targetDocument, target.ParentDocument);
                        var geometryDocument = targetDocument ?? checkpointRoot;
                        if (GeometryStateCapture.IsSupportedContext(geometryDocument))
                        {
                            geometryBefore = GeometryStateCapture.Capture(geometryDocument);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("[MacroGuard] pre-macro checkpoint/scan failed (guards disabled for this macro): " + ex.Message);
                    }

                    // This await runs inside the reentrancy guard's using block. The guard is only
                    // released after all the post-macro checks and the rollback have finished.
                    var result = await _macroRunnerService!.ExecuteMacroAsync(vbaCode, "GeneratedMacro", true, apiTargetYear);

                    if (result.TimedOut)
                    {
                        // Set before the finally block runs, so document re-activation is skipped
                        // for a run that may still be executing.
                        macroAbandoned = true;
                        selectionScope.Suppress();
                    }

                    if (result.Success)
                    {
                        // The macro may have cut/extruded a sketch the user could see. Hide anything we
                        // changed so the check that ran before it cannot still be on the screen.
                        ReferenceGeometryVisibility.RefreshVellafenCreatedDocuments(swApp);
                    }

                    if (result.Success && targetDocument != null)
                    {
                        // Rebuilds the target before the error scan so that the scan sees the
                        // errors this macro caused. When the target is a component that was
                        // activated, the parent is re-activated and rebuilt as well.
                        SafeRebuildDocument(targetDocument);
                        if (target.RequiresTargetDocumentActivation && target.ParentDocument != null)
                        {
                            LiveDocumentResolver.TryActivateDocument(swApp, target.ParentDocument, null);
                            SafeRebuildDocument(target.ParentDocument);
                        }

                        if (errorsBefore != null)
                        {
                            try
                            {
                                // Only hard errors already present before the macro are excused.
                                // An error that was a warning before and is now a hard error
                                // counts as new. Names are compared without case, matching the
                                // Distinct below.
                                var hardErrorBefore = new HashSet<string>(
                                    errorsBefore.Where(e => !e.IsWarning).Select(e => e.Name),
                                    StringComparer.OrdinalIgnoreCase);
                                var newErrors = CollectMacroErrorScan(targetDocument, target.ParentDocument)
                                    .Where(e => !e.IsWarning && !hardErrorBefore.Contains(e.Name))
                                    .Select(e => e.Name)
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .ToList();
                                if (newErrors.Count > 0)
                                {
                                    // The macro PRODUCED rebuild errors even though every VBA call
                                    // returned cleanly — the exact silent-damage shape (G-RETREAT-06).
                                    result.Success = false;
                                    // Keeps any error text the macro already gave and appends the
                                    // new-error list to it.
                                    result.ErrorMessage = string.IsNullOrWhiteSpace(result.ErrorMessage)
                                        ? "The macro ran but left feature(s) in rebuild-error state: " + string.Join(", ", newErrors) + "."
                                        : result.ErrorMessage + " New rebuild errors: " + string.Join(", ", newErrors) + ".";
                                    Logger.Warn("[MacroGuard] macro reported success but created rebuild errors: " + string.Join(", ", newErrors));
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn("[MacroGuard] post-macro error scan failed: " + ex.Message);
                            }
                        }

                        // result.Success is checked again because the error scan above may have
                        // turned it to false.
                        if (result.Success && macroGuard != null)
                        {
                            // AddedFeatureNames reads the checkpoint taken before the macro ran; without one
                            // there is nothing to observe, so this only runs when the guard exists.
                            var added = macroGuard.AddedFeatureNames();
                            Logger.Info(added.Count > 0
                                ? $"[MacroGuard] macro added {added.Count} feature(s): {string.Join(", ", added.Take(10))}"
                                : "[MacroGuard] macro reported success but added no features (in-place edit or no-op) — recorded as not undoable by revert_build.");

                            // revert_build can only reverse what it observed happening. A step that ran
                            // clean but added nothing is an in-place change — a renamed feature, a
                            // dimension value, a deleted note — which the checkpoints cannot see. Record
                            // it as such, so revert_build does not walk past it. The step still counts
                            // as having run clean: an in-place edit is a valid macro outcome.
                            if (added.Count == 0)
                            {
                                RunCheckpointRegistry.RecordNonRevertibleChange(
                                    "VBA macro step (no new features — in-place change revert_build cannot undo)");
                            }
                        }
                    }

                    // A timed-out result goes down this branch first, so the failure rollback
                    // below never runs for a timeout, even though Success is false.
                    if (result.TimedOut && macroGuard != null)
                    {
                        // NEVER roll back in the timed-out branch. A timeout means the wait was abandoned on a
                        // macro that is most likely still running on the orphaned thread; reverting now could
                        // delete the model's own features out from under that running macro, or throw on a
                        // corrupt document. Leave the model, and the measured checkpoint, in place.
                        result.ErrorMessage = result.ErrorMessage + " " + MeasureAbandonedMacro(
                            macroGuard, geometryBefore, targetDocument);
                        rollbackReceipt = new RollbackReceipt
                        {
                            Attempted = false,
                            State = VerificationState.EvidenceConflict,
                            Summary = "NOT ROLLED BACK: the macro exceeded its time limit and the wait was abandoned, "
                                + "so it may still be running. Reverting now could delete features while the macro is "
                                + "still creating them. The measured state at the moment the wait was abandoned is "
                                + "on this result — read it rather than assuming the macro did nothing, and re-read "
                                + "it with list_features/get_mass_properties before building on top."
                        };
                    }
                    // A macro that failed after adding features leaves the model in a partial state. Remove
                    // only what it ADDED — a pre-existing feature was not introduced here — and check the end
                    // state rather than assuming the reverse worked.
                    else if (!result.Success && macroGuard != null)
                    {
                        try
                        {
                            var added = macroGuard.AddedFeatureNames();
                            // Nothing is reverted and no receipt is made when the failed macro
                            // added no features. The result then carries no rollback at all.
                            if (added.Count > 0)
                            {
                                var restored = macroGuard.RevertAll();
                                // Re-reads the tree after the revert, so the receipt records what
                                // is actually left and not what RevertAll claimed to remove.
                                var remaining = macroGuard.AddedFeatureNames();
                                rollbackReceipt = new RollbackReceipt
                                {
                                    Attempted = true,
                                    State = remaining.Count == 0 ? VerificationState.RolledBack : VerificationState.EvidenceConflict,
                                    Summary = remaining.Count == 0
                                        ? "Features added by the failed macro were removed and verified absent."
                                        : "ROLLBACK FAILED: features added by the failed macro remain in the model.",
                                    Restored = restored,
                                    Remaining = remaining
                                };
                                // Uses restored.Count, not added.Count, because a partial revert
                                // removes fewer features than were added.
                                var note = $"The {restored.Count} feature(s) the failed macro ADDED were automatically "
                                            + "removed; any values it edited or features it deleted are NOT restored.";
                                Logger.Warn($"[MacroGuard] failed macro left {added.Count} partial feature(s); auto-revert removed {restored.Count}: {string.Join(", ", restored.Take(10))}");
                                result.ErrorMessage = string.IsNullOrWhiteSpace(result.ErrorMessage)
                                    ? "The macro failed. " + note
                                    : result.ErrorMessage + " " + note;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("[MacroGuard] auto-revert after failed macro threw: " + ex.Message);
                            rollbackReceipt = new RollbackReceipt
                            {
                                Attempted = true,
                                State = VerificationState.EvidenceConflict,
                                Summary = "ROLLBACK FAILED: " + UserFacingFailure.Describe(ex)
                            };
                        }
                    }
                    // On FAILURE, put the macro's own focus-stealing back to what the engineer had (the agent
                    // selected a face to edit it). On SUCCESS the selection stays — the macro's result is what
                    // they get. Only when something was there to restore: clearing a selection that was
                    // EMPTY would create one every macro step that was not already there.
                    else if (!result.Success && selectionScope.SavedCount > 0)
                    {
                        Logger.Info($"[ExecuteMacroForTargetAsync] Macro failed; putting back the {selectionScope.SavedCount} item(s) the engineer had selected.");
                        selectionScope.Restore();
                    }

                    // The post-state geometry is captured only on success with a baseline. A
                    // failed or rolled-back run records no after-counts. The added list is re-read
                    // here, so after a successful rollback it is empty.
                    result.MutationReceipt = MacroMutationReceipt.Build(
                        mutationId,
                        result.Success,
                        SafeGetDocumentPath(targetDocument) ?? SafeGetDocumentTitle(targetDocument),
                        target.ParentDocumentPath ?? target.ParentDocumentTitle,
                        target.ComponentName ?? target.ComponentPid,
                        macroGuard?.AddedFeatureNames() ?? Array.Empty<string>(),
                        geometryBefore,
                        result.Success && geometryBefore.HasValue && targetDocument != null
                            ? GeometryStateCapture.Capture(targetDocument)
                            : null,
                        rollbackReceipt);

                    // A rollback that failed makes the step a failure whatever the macro reported.
                    if (result.MutationReceipt.Rollback?.Failed ?? false)
                    {
                        // This overrides any earlier error text with the rollback summary, so the
                        // failed rollback is the message the caller sees.
                        result.Success = false;
                        result.ErrorMessage = result.MutationReceipt.Rollback.Summary;
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to execute macro against target document", ex);
                return new MacroExecutionResult
                {
                    Success = false,
                    ErrorMessage = "Failed to execute macro: " + UserFacingFailure.Describe(ex),
                    StartTime = DateTime.Now,
                    EndTime = DateTime.Now
                };
            }
            finally
            {
                // Put back the document the engineer was working on. The selection is already handled above
                // (or deliberately kept on success); this only re-activates the document.
                // Not on an abandoned run — the macro is still executing and may be drawing in the very
                // document restored here.
                if (restoreDocument is not null && !macroAbandoned)
                {
                    // This runs on every exit, including early returns and exceptions, so the
                    // engineer's document comes back to the front even when activating the target
                    // failed.
                    LiveDocumentResolver.TryActivateDocument(swApp, restoreDocument, null);
                }
            }
        }

        private static string BuildSuccessResponseText(MacroExecutionTarget target)
        {
            // The final summary is preferred and the execution summary is the fallback. When both
            // are blank the response text is empty.
            var answer = PlanningAnswerOf(target);

            // The deterministic fallback must speak the same contract as a model-composed answer, or changing
            // who composes a message would change whether it parses.
            return answer is null ? string.Empty : AgentResultPresenter.FormatFinalSummary(answer, true);
        }

        private static string? PlanningAnswerOf(MacroExecutionTarget target) =>
            string.IsNullOrWhiteSpace(target.FinalUserSummary)
                ? (string.IsNullOrWhiteSpace(target.ExecutionSummary) ? null : target.ExecutionSummary)
                : target.FinalUserSummary;

        /// <summary>
        /// Handles a generate-macro message: dispatches the turn, then runs it — or, when the message rebuilds
        /// a concept the engineer picked, runs the turn composed for that concept.
        /// </summary>
        private async System.Threading.Tasks.Task HandleGenerateMacroAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // Dispatch once, then run.
            var turn = await DispatchTurnAsync(envelope, bridge).ConfigureAwait(false);
            if (turn is null) return;

            // The turn this points at was never typed. It is the candidate the engineer just picked, rebuilt
            // from the set they were shown — so the execution pass gets a turn that looks exactly like the
            // one the set was made from.
            var rebuild = ConceptRebuild.In(envelope.Payload);
            // A message with no concept-rebuild payload is an ordinary typed turn.
            if (rebuild is null) { await RunGenerateMacroTurnAsync(turn, bridge).ConfigureAwait(false); return; }

            var picked = _conceptSets.ThePickToRebuild(rebuild, turn.ChatId);
            // A pick that can no longer be found, for example a stale set or another chat, is
            // refused instead of being run as a blank turn.
            if (picked is null) { await RefuseTurnAsync(bridge, turn.RequestId, turn.ChatId, ConceptsNoLongerAvailable).ConfigureAwait(false); return; }

            await RunGenerateMacroTurnAsync(
                ConceptTurnComposer.ComposeSelectedConceptTurn(turn, picked.Set.Brief, picked.Set.BriefAsks, picked.Concept),
                bridge).ConfigureAwait(false);
        }

        /// <summary>
        /// Everything a typed request costs before anything is attempted — resolve the chat, refuse an empty
        /// message, record it — up to the point the turn actually runs. Shared between a typed turn and the
        /// execution pass a picked concept turns into, so the pick reads exactly like a request the user typed.
        /// </summary>
        private async Task<TurnStart?> DispatchTurnAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            var rawRequested = envelope.Payload?["text"]?.ToString();
            var userText = string.IsNullOrWhiteSpace(rawRequested)
                ? string.Empty
                : PromptSanitizer.SanitizeUserRequest(rawRequested, 24000);
            var attachments = ExtractAttachments(envelope.Payload);
            var hasUploads = attachments.Count > 0;

            // The chat is resolved before the empty-text check, so a refusal can still be sent
            // against a chat id.
            var chatId = await EnsureChatForTurnAsync(
                envelope.Payload?["chatId"]?.ToString(),
                userText,
                envelope.RequestId,
                bridge).ConfigureAwait(false);

            // Attachments alone are enough to make a turn. Only a message with no text and no
            // uploads is refused.
            if (userText.Length == 0 && !hasUploads)
            {
                await RefuseTurnAsync(bridge, envelope.RequestId, chatId, "chat.promptEmpty", "User request text is empty.");
                return null;
            }

            // The composed upload-only string is a real routing/planning request, but
            // it is NEVER written to the transcript as a user message — a later turn
            // must be able to reason about the original upload(s).
            var alreadyCitesThePointUpOfTheJourney =
                await DropTheBranchThisTurnReplacesAsync(envelope, chatId, userText).ConfigureAwait(false);
            if (!alreadyCitesThePointUpOfTheJourney)
            {
                // Upload turns are never appended here. A message that was already recorded by the
                // branch replacement is not appended a second time.
                alreadyCitesThePointUpOfTheJourney = !hasUploads
                    && CanPersistFor(chatId)
                    && await _chatPersistence!.AppendMessageAsync(chatId, "user", userText).ConfigureAwait(false);
            }

            // An upload-only turn is sent to the model with a request composed by the host, while
            // the empty user text is kept as it is.
            var request = userText.Length > 0
                ? TurnRequest.OfTheUser(userText)
                : TurnRequest.ComposedByTheHost(userText, AttachmentsOnlyAgentRequest);

            return TurnStart.Dispatched(envelope, chatId, request, attachments, alreadyCitesThePointUpOfTheJourney);
        }

        /// <summary>
        /// The first pass of PLAN-AND-WAIT: runs the agent under the approval-plan policy (outline, don't act)
        /// with the plain request, discards whatever draft the runner buffered internally, and hands the OUTLINE
        /// back to the UI as a pending-approval card instead of going straight to a script.
        ///
        /// The stashed turn is the SAME text the user typed and the SAME chat, so the execution pass that runs on
        /// Approve is indistinguishable from any other build request for that chat.
        /// </summary>
        private async Task HandleApprovalPlanPassAsync(
            IWebViewBridge bridge,
            GenerateMacroTurn turn,
            CancellationToken ct)
        {
            var envelope = turn.Start.Envelope;
            var chatId = turn.ChatId;
            var useReactApproval = turn.UseReactApproval;
            var protectedPathPattern = turn.ProtectedPathPattern;
            var protectedPathDocument = turn.ProtectedPathDocument;
            var request = turn.Request;
            var activeDocType = turn.ActiveDocType;
            var modelId = turn.ModelId;

            // Present the plan against the model it was formed for.
            var plannedAgainst = ActiveDocumentNow();

            // The model must not act before the engineer approves; this pass only asks for an outline.
            var planPrompt =
                "Before changing anything, briefly outline the specific modeling steps you will take to fulfill "
                + "this request as a numbered list, one step per line, then stop and wait for approval. Do NOT "
                + "modify the model.\n\nRequest: " + request.ModelText
                + (turn.HasUploads ? "\n\n(The user also attached reference file(s); describe how you'll use them.)" : "");

            var planRun = await RunToolAgentPlanningAsync(
                bridge,
                envelope.RequestId,
                TurnRequest.ComposedByTheHost(request.UserText, planPrompt),
                activeDocType,
                modelId,
                default,
                TurnExecutionPolicy.ApprovalPlanPass,
                startAtPlanner: false,
                turn.RequireReading(),
                turn.RequirePreflight(),
                ct,
                chatId: chatId,
                envelope.Payload).ConfigureAwait(false);

            if (planRun.Outcome is FailureOutcome passFailure)
            {
                await HandleFailureOutcomeAsync(passFailure, chatId, bridge, envelope.RequestId, planRun.TraceContext?.TraceId).ConfigureAwait(false);
                return;
            }

            // The runner buffers a draft while it runs. The approval pass must not act, and an anchor the
            // draft recorded would drive the later executing turn against a target the engineer never
            // approved, so the draft is discarded here.
            planRun.Session?.DiscardDraftPlan("the executing turn owns its own plan");

            // A plan that names no work is answered as plain text rather than put up for approval.
            var planText = ApprovalPlanPassOutcome.TranscriptOf(
                planRun.Outcome, DefaultApprovalPlanTranscript);

            // A plan with no work is answered as text and never stashed, so there is no pending
            // approval left for an Approve to run.
            if (ApprovalPlanPassOutcome.NamesNoWork(planRun.Outcome))
            {
                await SendPlainAnswerAsync(bridge, envelope.RequestId, chatId, planText).ConfigureAwait(false);
                UnregisterInflightChatRequest(envelope.RequestId, null);
                FlushAgentPlanningTrace(planRun);
                return;
            }

            // Stash the outcome text plus WHAT was asked and AGAINST WHICH model — the execution pass that
            // runs on approval is the same request, scoped to what the engineer was shown.
            _approvalTurns.Stash(
                start: AsParked(turn.Start).ReadAs(await turn.ReadingWithItsObjectAsync().ConfigureAwait(false)),
                approvedPlan: ApprovalPlanPassOutcome.PlanOf(planRun.Outcome),
                protectedDocumentPath: protectedPathDocument,
                approvalWasRequired: protectedPathDocument.Length > 0,
                plannedAgainst: plannedAgainst);

            // AGENT-REACT: a node-targeted request ladders its planner steps into the persistent
            // Plan & Approval panel instead of the bubble. Anything else keeps the existing bubble.
            if (useReactApproval)
            {
                var (planHeading, steps, splitNoSteps) = ApprovalPlanSplit.Of(planText);
                var approvalPayload = AgentProgressWire.ToJObject(
                    new AgentApprovalRequestPayload(envelope.RequestId, planHeading));
                approvalPayload["steps"] = steps;
                // The protected-path notice is always stamped; a plan without steps also gets the
                // shared approval summary when no protected-path notice applies.
                if (!LocalizedPayload.StampProtectedPathApproval(approvalPayload, protectedPathPattern) & splitNoSteps)
                    LocalizedPayload.Stamp(approvalPayload, "agent.approvalSummary");
                await bridge.SendAsync(new BridgeEnvelope
                {
                    Type = "agent-approval-request",
                    RequestId = envelope.RequestId,
                    Payload = approvalPayload
                }).ConfigureAwait(false);
            }
            else
            {
                var pendingPayload = AgentProgressWire.ToJObject(
                    new AgentReviewPendingPayload(planText));
                // Here && is enough. The generic pending notice is added only for the default
                // transcript with no protected-path notice, and the stamp call comes first so it
                // always runs.
                if (!LocalizedPayload.StampProtectedPathApproval(pendingPayload, protectedPathPattern) && planText == DefaultApprovalPlanTranscript)
                {
                    LocalizedPayload.Stamp(pendingPayload, "agent.approvalPending");
                }
                await bridge.SendAsync(new BridgeEnvelope
                {
                    Type = "agent-review-pending",
                    RequestId = envelope.RequestId,
                    Payload = pendingPayload
                }).ConfigureAwait(false);
            }

            // The in-flight request is released only after the card is sent, so the UI never sees
            // the chat go idle before the approval request arrives.
            UnregisterInflightChatRequest(envelope.RequestId, null);
            FlushAgentPlanningTrace(planRun);
        }

        /// <summary>
        /// When the UI sent no documentContext, retrieve it fresh via the
        /// context pipeline so first-turn previews see real feature-tree + rules-graph context.
        /// </summary>
        private async Task<string?> ResolveDocumentContextFallbackAsync(
            string? documentContext,
            string userRequest,
            CancellationToken ct)
        {
            // Text the UI sent always wins. The pipeline is asked only when the UI sent no context
            // and the pipeline reports context as available.
            if (string.IsNullOrWhiteSpace(documentContext) && _contextPipelineManager!.DocumentContextAvailable)
            {
                documentContext = await _contextPipelineManager.GetDocumentContextForMacroAsync(userRequest, ct);
            }

            if (!string.IsNullOrWhiteSpace(documentContext))
            {
                Logger.Info("Document context retrieved for macro generation");
            }

            return documentContext;
        }

    }
}
