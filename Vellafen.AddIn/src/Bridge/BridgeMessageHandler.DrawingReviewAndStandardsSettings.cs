using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.AddIn.Core.Feedback;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Drawings.Review;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Microsoft.Extensions.Logging;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Session;
using Vellafen.Drawings.Replica;
using Xarial.XCad.SolidWorks;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// Processes messages received from the WebView2 JavaScript bridge.
    /// Handles user actions like model selection, prompt submission, and file operations.
    /// </summary>
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        /// <summary>
        /// Runs one drawing edit turn on the open drawing: brings it forward in SolidWorks,
        /// lets the agent refine it, saves what changed, and answers in the chat.
        /// </summary>
        private async Task HandleDrawingRefineAsync(
            BridgeEnvelope envelope, IWebViewBridge bridge,
            ISldWorks swApp, FeatureTreeExtractor extractor, ISynchronizeInvoke uiTarget,
            string instruction,
            string drawingPath,
            DrawingPlan plan,
            IReadOnlyList<string> createdViews,
            string modelPath,
            string telemetryRun,
            DrawingChatTranscript transcript,
            CancellationToken ct)
        {
            var requestId = envelope.RequestId;
            // Opens a new undo boundary for this user turn before anything can change the drawing,
            // so edits made in this turn undo together.
            _drawingUndo.UserTurnBegins();
            try
            {
                // Drawing edits have no approval step, so under a mode that asks to approve
                // every change the turn stops here, with the drawing untouched.
                var permissionTier = envelope.Payload?["permissionTier"]?.ToString();
                // This check runs before telemetry and before the drawing is brought forward, so a
                // refused turn leaves no run record and never moves what SolidWorks shows.
                if (DrawingWorkNeedsApproval(envelope))
                {
                    var refusal = "Your permission setting requires you to approve every change, and drawing edits have no approval step yet — so the drawing is untouched. Change the permission setting in Settings and send this again.";
                    // The refusal is added to the transcript as well as sent, so a reloaded chat
                    // still shows why nothing happened.
                    transcript?.Append("assistant", refusal);
                    await SendDrawingResponseAsync(bridge, requestId, refusal).ConfigureAwait(false);
                    return;
                }

                // The model id and the sanitized instruction are fixed once here; the log line,
                // the telemetry event and the agent all see the same sanitized text.
                var modelId = DrawingModelIdOrDefault(envelope);
                var sanitized = PromptSanitizer.SanitizeUserRequest(instruction);

                Logger.Info($"[Bridge] drawing-refine ({telemetryRun}): target={Path.GetFileName(drawingPath)}, "
                            + $"instruction=\"{sanitized}\"");
                DrawingTelemetry.BeginRun(telemetryRun, null, drawingPath);
                DrawingTelemetry.Emit("refine_instruction", new
                {
                    instruction = sanitized
                });

                var drawings = DrawingSubsystem(swApp, uiTarget, extractor);
                // When the drawing cannot be shown, BroughtForwardAsync has already answered the
                // chat, so the turn only returns.
                if (!await BroughtForwardAsync(bridge, requestId, drawings, drawingPath, transcript, ct)
                        .ConfigureAwait(false))
                {
                    return;
                }

                // The first real change lands on a copy; at that moment the chat is told where
                // the edits went.
                var edited = new CopyOnFirstChange(drawings, drawingPath, opening => EditOpened(bridge, requestId, drawingPath, opening));

                // The permission tier read from the payload is handed to the agent as is and may
                // be null when the payload has none.
                var refineAgent = new DrawingRefineAgent(_bedrockChatClient, modelId, permissionTier, _webSearchClient);
                var refineStartMs = DrawingTraceSpans.NowMs();
                // The agent is given the copy-on-first-change wrapper rather than the path alone,
                // so its first real edit is what triggers the copy and the EditOpened notice.
                var refineOutcome = await refineAgent.RefineAsync(
                    edited, drawingPath, plan, createdViews, trigger: "user_requested",
                    instruction: sanitized, ct, ProgressTo(bridge, requestId),
                    logAwaiting: line => SendDrawingLog(bridge, requestId, line),
                    model: DrawingModel.Read(modelPath, plan),
                    transcript: transcript?.RenderForPrompt(),
                    drawingInstructions: (await DrawingInstructionsForAsync(ChatOf(envelope), ct).ConfigureAwait(false)).Block,
                    liveViews: null).ConfigureAwait(false);
                // The span is named after the edited path, which can differ from drawingPath once
                // a copy has been made.
                DrawingTraceSpans.Add("drawing.refine." + telemetryRun,
                    "target=" + Path.GetFileName(edited.EditedPath),
                    $"applied={refineOutcome.EditsApplied.Count}, rejected={refineOutcome.EditsRejected.Count}, "
                    + $"remaining={refineOutcome.RemainingIssues.Count}",
                    true, null, refineStartMs, 1);

                Logger.Info($"[Bridge] drawing-refine ({telemetryRun}): applied={refineOutcome.EditsApplied.Count}, "
                            + $"rejected={refineOutcome.EditsRejected.Count}, remaining={refineOutcome.RemainingIssues.Count}");

                // Save whatever the agent's last edits added, before the answering line claims
                // the work is done.
                var postEditSave = await edited.SaveChangesAsync(ct).ConfigureAwait(false);
                // A null result means no save was attempted; only a result that says it did not
                // save is logged and reported.
                if (postEditSave != null && !postEditSave.Saved)
                {
                    Logger.Warn($"[Bridge] drawing-refine ({telemetryRun}): post-refine save did not land — "
                                + postEditSave.Reason);
                    SendDrawingLog(bridge, requestId, DrawingSteps.EditsNotSaved(postEditSave.Reason));
                }

                // The reply is built after the save so it can report whether the edits landed and
                // where the edited copy lives.
                var answering = edited.Answering(
                    DrawingRefineMarkdownRenderer.EditReply(refineOutcome, postEditSave, edited));
                transcript?.Append("assistant", answering.Transcript);
                AgentTraceContext.Current?.SetResultSummary(answering.Transcript);
                await SendDrawingResponseAsync(bridge, requestId, answering).ConfigureAwait(false);
            }
            catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
            {
                Logger.Error($"[Bridge] drawing-refine ({telemetryRun}) failed: {ex.Message}", null);
                LocalizedText failure = HostFailure.Of(ex, "drawings.editFailed", "Drawing edit failed");
                await SendDrawingErrorAsync(bridge, requestId, failure);
            }
        }

        /// <summary>Brings the open drawing forward and reviews it.</summary>
        private async Task HandleDrawingReviewAsync(
            BridgeEnvelope envelope, IWebViewBridge bridge,
            ISldWorks swApp, FeatureTreeExtractor extractor, ISynchronizeInvoke uiTarget,
            string drawingPath,
            DrawingPlan plan,
            IReadOnlyList<string> createdViews,
            DrawingChatTranscript transcript,
            CancellationToken ct)
        {
            // One seam carries the whole turn.
            var layoutSeam = DrawingSubsystem(swApp, uiTarget, extractor);

            // The callback returns null when the drawing could not be brought forward;
            // ReviewTurnAsync then sends nothing further, because BroughtForwardAsync has already
            // replied.
            await ReviewTurnAsync(envelope, bridge, transcript, drawingPath, async () =>
            {
                // The open document is the one to review: it includes every edit made this
                // session.
                if (!await BroughtForwardAsync(bridge, envelope.RequestId, layoutSeam, drawingPath, transcript, ct)
                        .ConfigureAwait(false))
                {
                    return null;
                }

                return await ReviewOpenDrawingAsync(envelope, bridge, swApp, extractor, uiTarget, layoutSeam,
                    drawingPath, plan, createdViews, ct).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Reviews the drawing the user attached. Unlike the review turn this never moves what
        /// SolidWorks shows: the document is opened, read, and closed in place, so the user's
        /// active document is the same before and after. The models are put beside the drawing
        /// so the drawing session can reopen it.
        /// </summary>
        private async Task HandleAttachedDrawingReviewAsync(
            BridgeEnvelope envelope, IWebViewBridge bridge,
            ISldWorks swApp, FeatureTreeExtractor extractor, ISynchronizeInvoke uiTarget,
            AttachedDrawings attached,
            DrawingChatTranscript transcript,
            CancellationToken ct)
        {
            // Only a count above one is refused here; the code below reads Paths[0] and so expects
            // at least one attached path.
            if (attached.Paths.Count > 1)
            {
                // One drawing per turn, and the turn says it answers one.
                LocalizedText oneAtATime = DrawingReviewAnswer.OneAtATime(attached.Paths.Count);
                transcript?.Append("assistant", oneAtATime.Transcript);
                await SendDrawingResponseAsync(bridge, envelope.RequestId, oneAtATime).ConfigureAwait(false);
                return;
            }

            var layoutSeam = DrawingSubsystem(swApp, uiTarget, extractor);
            var drawing = attached.Paths[0];

            // The models are placed beside the drawing before it is opened, so the review session
            // can find them when it reopens the drawing.
            attached.PutTheModelsBeside(drawing);

            await ReviewTurnAsync(envelope, bridge, transcript, drawing, async () =>
            {
                ReleaseReviewResult review = null;

                // When the document could not be opened, the turn answers rather than stopping.
                LocalizedText refusal = await layoutSeam.WhileOpenAsync(drawing, async reviewedPath =>
                {
                    review = await ReviewOpenDrawingAsync(envelope, bridge, swApp, extractor, uiTarget, layoutSeam,
                        reviewedPath, plan: null, createdViews: null, ct).ConfigureAwait(false);
                }, ct).ConfigureAwait(false);

                // When no review was produced, the refusal becomes an exception that
                // ReviewTurnAsync turns into an ordinary chat answer. If the seam gave no wording,
                // a "not opened" answer is used.
                return review ?? throw new DrawingReviewRefused(
                    refusal ?? DrawingReviewAnswer.NotOpened(Path.GetFileName(drawing)));
            }).ConfigureAwait(false);
        }

        /// <summary>Reviews one drawing, saying it when it cannot — shared by the paste and the open-document paths.</summary>
        private async Task ReviewTurnAsync(
            BridgeEnvelope envelope, IWebViewBridge bridge,
            DrawingChatTranscript transcript,
            string drawingPath,
            System.Func<Task<ReleaseReviewResult>> review)
        {
            var fileName = Path.GetFileName(drawingPath);
            try
            {
                Logger.Info($"[Bridge] drawing-review: target={fileName}");
                DrawingTelemetry.BeginRun("review", null, drawingPath);
                SendDrawingProgress(bridge, envelope.RequestId, DrawingSteps.ReadingFile(fileName));

                var result = await review().ConfigureAwait(false);
                // A null result means the callback has already replied, or chose not to reply, so
                // nothing more is sent.
                if (result == null) return;

                LocalizedText answer = DrawingReviewAnswer.Reviewed(fileName, result.Precedent, result.MissingModel);

                var said = DrawingReviewTranscript.Of(fileName, result.Answer, result.Precedent);
                var missingModel = result.MissingModel;
                // The note about the missing model goes into the transcript before the review
                // itself, in the order the reloaded chat will show them.
                if (missingModel != null)
                {
                    transcript?.Append("assistant", DrawingReviewAnswer.WithoutItsModel(fileName, missingModel).Transcript);
                }

                transcript?.Append("assistant", said);
                AgentTraceContext.Current?.SetResultSummary(said);
                await SendDrawingResponseAsync(bridge, envelope.RequestId, answer, result.Answer.Outcome).ConfigureAwait(false);
            }
            catch (DrawingReviewRefused refused)
            {
                transcript?.Append("assistant", refused.Said.Transcript);
                AgentTraceContext.Current?.SetResultSummary(refused.Said.Transcript);
                await SendDrawingResponseAsync(bridge, envelope.RequestId, refused.Said).ConfigureAwait(false);
            }
            catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
            {
                Logger.Error($"[Bridge] drawing-review failed: {ex.Message}", null);
                await SendDrawingErrorAsync(bridge, envelope.RequestId, HostFailure.Of(ex, "drawings.reviewFailed", "Drawing review failed")).ConfigureAwait(false);
            }
        }

        /// <summary>Runs one review against the drawing SolidWorks has open, through a seam the caller positions it with.</summary>
        private async Task<ReleaseReviewResult> ReviewOpenDrawingAsync(
            BridgeEnvelope envelope, IWebViewBridge bridge,
            ISldWorks swApp, FeatureTreeExtractor extractor, ISynchronizeInvoke uiTarget,
            IDrawingSubsystem layoutSeam,
            string drawingPath, DrawingPlan plan, IReadOnlyList<string> createdViews,
            CancellationToken ct)
        {
            // The standard the drafting was held to.
            var standard = await StandardThePlanCameFromAsync(plan, envelope, ct).ConfigureAwait(false);
            // The review setup is built from the standard the plan came from, so the review holds
            // the drawing to the same standard it was drafted under.
            var setup = await ReleaseReviewSetup.ForAsync(_bedrockChatClient, DrawingModelIdOrDefault(envelope),
                Standards(), standard, ct).ConfigureAwait(false);

            var reviewStartMs = DrawingTraceSpans.NowMs();
            var outcome = await new DrawingReviewSubsystem(swApp, uiTarget, extractor, layoutSeam).ReleaseAsync(
                new DrawingReviewRequest(drawingPath, plan, createdViews, standard, TextOf(envelope),
                    ChatScopeOf(envelope), default),
                setup, ct, ProgressTo(bridge, envelope.RequestId)).ConfigureAwait(false);
            DrawingTraceSpans.Add("drawing.review", "target=" + Path.GetFileName(drawingPath),
                outcome.Trace, true, null, reviewStartMs, 1);
            return outcome;
        }

        /// <summary>Surfaces the copy-on-write change in the chat, once per opened copy — a document that opens away earns a line for the moved session too.</summary>
        private void EditOpened(IWebViewBridge bridge, string requestId, string drawingPath,
            DrawingEditOpening opening)
        {
            switch (opening)
            {
                // Only an edit that opened on a copy, or a refused edit that reports a MovedTo
                // path, moves the turn's session. A refused edit with no MovedTo leaves the
                // session on the original drawing.
                case DrawingEditOpening.OnACopy copy:
                    SendDrawingLog(bridge, requestId, copy.Notice);
                    // The turn's session moves to the copy with it.
                    _drawingSessions.DrawingOfTurnMoved(requestId, drawingPath, copy.Copy);
                    break;
                case DrawingEditOpening.Refused refused:
                    SendDrawingLog(bridge, requestId, refused.Notice);
                    var movedTo = refused.MovedTo;
                    if (movedTo != null) _drawingSessions.DrawingOfTurnMoved(requestId, drawingPath, movedTo);
                    break;
            }
        }

        /// <summary>
        /// Brings the drawing the user is viewing to the front of SolidWorks before the turn
        /// acts. When it cannot be shown, the turn says so rather than claiming a document it
        /// has not touched.
        /// </summary>
        /// <returns>Whether the drawing is showing.</returns>
        private async Task<bool> BroughtForwardAsync(IWebViewBridge bridge, string requestId,
            IDrawingSubsystem drawings, string drawingPath, DrawingChatTranscript transcript, CancellationToken ct)
        {
            if (await drawings.ShowDrawingAsync(drawingPath, ct).ConfigureAwait(false))
            {
                return true;
            }

            await ReplyToDrawingTurnAsync(bridge, requestId, transcript, DrawingTargetReplies.NotBroughtForward(drawingPath))
                .ConfigureAwait(false);
            return false;
        }

        /// <summary>One drawing turn's answer, joined to the transcript the reloaded chat shows — a turn that stops on its own words is still something the user was told.</summary>
        private async Task ReplyToDrawingTurnAsync(IWebViewBridge bridge, string requestId,
            DrawingChatTranscript transcript, string reply)
        {
            transcript?.Append("assistant", reply);
            await SendDrawingResponseAsync(bridge, requestId, reply).ConfigureAwait(false);
        }

        // ------------------------------------------------------------------
        // Standards settings — list / rename / delete / activate /
        // deactivate sheet-set standards held on the data plane, plus the
        // locally-owned engine defaults picker. Settled messages are
        // acknowledgements the host turns into a toast. Errors are user
        // text — server messages pass through, opaque failures are
        // localized.
        // ------------------------------------------------------------------

        /// <summary>Sends the account's standard set with the runtime defaults.</summary>
        private async Task HandleSettingsStandardsListAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // The payload always carries an available flag: true only when the server returned a
            // list. A null reply and an exception both give an empty payload marked unavailable.
            JObject payload;
            try
            {
                var json = await Standards().ListStandardsJsonAsync().ConfigureAwait(false);
                if (json != null)
                {
                    // The parsed server object is wrapped in a new JObject before the available
                    // flag and the defaults fields are added to it.
                    payload = new JObject(JObject.Parse(json));
                    payload["available"] = true;
                    SettingsOperationLog.Record("standards_list", true);
                }
                else
                {
                    payload = new JObject();
                    payload["available"] = false;
                    SettingsOperationLog.Record("standards_list", false);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[Settings] standards list failed: {ex.Message}");
                payload = new JObject();
                payload["available"] = false;
                SettingsOperationLog.Record("standards_list", false);
            }

            // The runtime defaults that have no server record sit beside the list.
            payload["defaultsFamily"] = _drawingDefaults.Family;
            payload["defaultsTemplates"] = "std-defaults-templates";

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "settings-standards",
                RequestId = envelope.RequestId,
                Payload = payload
            });
        }

        /// <summary>Renames the named standard record, server-side.</summary>
        private async Task HandleSettingsStandardRenameAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            var standardId = (envelope.Payload?["standardId"]?.ToString() ?? "").Trim();
            var name = (envelope.Payload?["name"]?.ToString() ?? "").Trim();

            // An empty id is reported as action_failed and a name outside the shared limits as
            // invalid_name. In both cases the server is never called, and the name is checked only
            // after it has been trimmed.
            DrawingStandardClient.StandardWrite write =
                standardId.Length == 0
                    ? new DrawingStandardClient.StandardWrite("action_failed")
                    : Shared.DrawingStandardNameLimits.Fits(name)
                        ? await Standards().RenameStandardAsync(standardId, name).ConfigureAwait(false)
                        : new DrawingStandardClient.StandardWrite("invalid_name");

            SettingsOperationLog.Record("standard_rename", write.Saved);
            await SendStandardResultAsync(bridge, envelope.RequestId, "rename", write.Saved,
                standardId, name, write.FailureReason);
        }

        /// <summary>Deletes the named standard record.</summary>
        private async Task HandleSettingsStandardDeleteAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            var standardId = (envelope.Payload?["standardId"]?.ToString() ?? "").Trim();

            // An empty id skips the server call and is reported as a failed delete with the reason
            // action_failed.
            var deleted = standardId.Length > 0 && await DeleteStandardAsync(Standards(), standardId).ConfigureAwait(false);

            SettingsOperationLog.Record("standard_delete", deleted);
            await SendStandardResultAsync(bridge, envelope.RequestId, "delete", deleted, standardId,
                null, deleted ? null : "action_failed");
        }

        /// <summary>Deletes a standard and sheds what was replicated under it, so one set's merge rows never outlive its standard.</summary>
        private async Task<bool> DeleteStandardAsync(DrawingStandardClient standards, string standardId)
        {
            // Local cleanup runs only after the server confirms the delete, so a failed delete
            // leaves the cached active standard and the replicas as they were.
            if (!await standards.DeleteStandardAsync(standardId).ConfigureAwait(false)) return false;
            ActiveStandard.Invalidate();
            // Replicated rows stored under this standard id are removed here, so the merge rows of
            // a deleted set do not remain locally.
            DrawingReplication.Forget(new ReplicaStore(), standardId);
            return true;
        }

        /// <summary>Activates the named standard record.</summary>
        private async Task HandleSettingsStandardActivateAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            var standardId = (envelope.Payload?["standardId"]?.ToString() ?? "").Trim();

            var active = standardId.Length > 0 && await Standards().ActivateStandardAsync(standardId).ConfigureAwait(false);
            // The cached active standard is cleared only on success, so the next read picks up the
            // newly activated record.
            if (active) ActiveStandard.Invalidate();

            SettingsOperationLog.Record("standard_activate", active);
            await SendStandardResultAsync(bridge, envelope.RequestId, "activate", active, standardId,
                null, active ? null : "action_failed");
        }

        /// <summary>Deactivates the named standard record.</summary>
        private async Task HandleSettingsStandardDeactivateAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // A family picked alongside is a local default, saved once the server has
            // deactivated; both must land for the acknowledgement.
            var picked = envelope.Payload?["defaultsFamily"]?.ToString();

            // An unknown family fails the request before the server is called. Otherwise the
            // server deactivates first, and the local pick is saved only when that succeeds.
            var deactivated = (picked == null || StandardFamilies.Known(picked))
                              && await Standards().DeactivateStandardAsync().ConfigureAwait(false);
            // If the local pick fails after the server has already deactivated, the
            // acknowledgement still reports failure, even though the server change has stayed in
            // place.
            deactivated = deactivated && (picked == null || _drawingDefaults.Pick(picked));
            if (deactivated) ActiveStandard.Invalidate();

            SettingsOperationLog.Record("standard_deactivate", deactivated);
            await SendStandardResultAsync(bridge, envelope.RequestId, "deactivate", deactivated, null,
                null, deactivated ? null : "action_failed");
        }

        // ------------------------------------------------------------------
        // Sheet artifacts — the production view of the standard's library.
        // List reads metadata only (no bytes); preview confines and
        // content-validates its path; add opens the native picker and
        // ingests; delete stays local and refuses workspace gauges.
        // ------------------------------------------------------------------

        /// <summary>Sends the named standard's library metadata, with what this computer holds for it.</summary>
        private async Task HandleSettingsArtifactsListAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            var standardId = (envelope.Payload?["standardId"]?.ToString() ?? "").Trim();
            var standards = Standards();
            JObject payload;
            try
            {
                // An empty standard id skips the server and takes the unavailable path, with the
                // id echoed back as an empty string.
                var json = standardId.Length > 0
                    ? await standards.ListArtifactsJsonAsync(standardId).ConfigureAwait(false)
                    : null;
                if (json != null)
                {
                    payload = new JObject(JObject.Parse(json));
                    payload["available"] = true;
                    payload["standardId"] = standardId;
                }
                else
                {
                    payload = new JObject();
                    payload["available"] = false;
                    payload["standardId"] = standardId;
                }

                // The learned rows, the local models and the template references are added only
                // when the server returned a library, because each of them reads that JSON.
                if (json != null)
                {
                    // What the standard has learned, and the models on this computer drawn
                    // under it.
                    var learned = await SettingsArtifactRows.LearnedAsync(standards, standardId).ConfigureAwait(false);
                    var finder = new DrawnModelFinder(standards, new ReplicaStore());
                    SettingsArtifactRows.Stamp(payload, learned,
                        SettingsArtifactRows.ModelsOnThisComputer(finder, standardId, json));
                    SettingsArtifactRows.StampReadInTheNextLearn(payload,
                        SettingsArtifactRows.ReadInTheNextLearn(finder, standardId, json, learned));

                    // The templates the models on this computer reference, resolved to the
                    // artifact they name.
                    SettingsTemplateChoice.Stamp(payload,
                        SettingsTemplateChoice.ReferencesWithTheirFormat(new ReplicaStore(), standardId, json));
                }

                // This counts as a success only when the server returned JSON, even if the later
                // enrichment steps added nothing.
                SettingsOperationLog.Record("artifacts_list", json != null);
            }
            catch (Exception ex)
            {
                Logger.Warn($"[Settings] artifacts list failed: {ex.Message}");
                payload = new JObject();
                payload["available"] = false;
                payload["standardId"] = standardId;
                SettingsOperationLog.Record("artifacts_list", false);
            }

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "settings-artifacts",
                RequestId = envelope.RequestId,
                Payload = payload
            });
        }

        /// <summary>
        /// Built on first use and then reused for the handler's lifetime. The completion callback
        /// counts a result as saved only when there is no error and the work was not cancelled, and
        /// it sends empty counts.
        /// </summary>
        private ReferenceTypeSettlingBridge TypeSettling => _typeSettling ??= new ReferenceTypeSettlingBridge(
            ScopeOf,
            lease => new DrawingStandardClient(lease),
            (bridge, requestId, error, cancelled) =>
                SendLearnResultAsync(bridge, requestId, error == null && !cancelled, cancelled, error,
                    new JArray(), 0, 0, 0, 0, null),
            async bridge =>
            {
                // The standard the drawings are fitted to is the one it settles into, so
                // the next read of it must not hand back the answer it gave before the types.
                ActiveStandard.Invalidate();
                try
                {
                    // A readiness push that fails is logged and dropped, so the settled typing is
                    // not reported as a failure.
                    await PushDrawingReadinessAsync(bridge, null).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"[Settings] readiness after the references were typed was not sent: {ex.Message}");
                }
            });

        /// <summary>
        /// Reads the picked files, asks which references the standard already holds, and gathers
        /// what is left for the user to name — the SolidWorks reads happen on the SolidWorks
        /// thread, and nothing is typed until the answers are in.
        /// </summary>
        private async Task<ReferencePickPlan> SurveyAsync(
            IWebViewBridge bridge,
            DrawingArtifactScope scope,
            IReadOnlyList<string> paths,
            string declaredPartType)
        {
            var swApp = GetSldWorksFromExecutor();

            // The pick is read once per run and kept for the steps that follow.
            var opened = StandardReferencePick.Of(paths,
                DrawingModelReferences.Reader(swApp, SolidWorksThread), PickedFiles.OnDisk);
            // The opened pick is held under this standard id, so later steps of the same run reuse
            // it rather than reading the files again.
            _keptPick.Hold(scope.StandardId, opened);

            // Each file's attachment id, held beside the plan.
            var attachmentIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var plan = await new StandardPickSurvey(
                    HeldReferencesAsync,
                    picked => AttachedReferenceTyping.ClassifyPairs(picked.Pairs, swApp, SolidWorksThread),
                    // Each file's reading status is sent as it starts.
                    path => DrawingStandardWire.PushStatusAsync(bridge, scope,
                        AttachmentIdOf(attachmentIds, path), System.IO.Path.GetFileName(path),
                        "reading", null, null, null),
                    // Whether the account may create a standard.
                    into => new DrawingStandardClient(into.Lease).MayCreateAStandardAsync(
                        into.Account, into.Lease.Ended))
                .RunAsync(scope, opened, declaredPartType).ConfigureAwait(false);
            // A null plan ends the survey without holding anything or recording refusals.
            if (plan == null) return null;

            // The plan and its attachment ids are held together so later steps can match each file
            // to its id.
            _referencePlan.Hold(plan, attachmentIds);
            ReferenceRefusalLog.Record(RefusalStage.Survey, plan.Refused.Select(@file => @file.Reason));
            return plan;
        }
    }
}
