using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Utils;
using Vellafen.AddIn.UI;
using Vellafen.ContextPipeline;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.AddIn.Core.Usage;
using Vellafen.Shared;
using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;
using SolidWorks.Interop.sldworks;
using Xarial.XCad.SolidWorks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>Routes WebView2 messages; <c>Submit</c> runs the async LLM pipeline.</summary>
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        private async Task DraftTheBatchAsync(
            BridgeEnvelope envelope, IWebViewBridge bridge, IDrawingSubsystem subsystem,
            ReplicaSources replicas, DrawingChatTranscript transcript, DrawingRequest request,
            BatchInProgress batch, string answer, CancellationToken ct)
        {
            var requestId = envelope.RequestId;
            var drafting = await DraftingBatchForAsync(
                bridge, envelope, subsystem, replicas, transcript, request,
                batch.Frame.TelemetryRun, ct).ConfigureAwait(false);

            // A batch this turn asked about is a pause that resumes,
            // so it is not re-announced on the way out.
            var progress = ProgressTo(bridge, requestId);
            // Only a fresh batch (no answer yet) gets an opening line. A resumed batch already
            // announced itself before it paused, so opening stays null and nothing is said twice.
            var opening = answer == null
                ? await batch.OpeningAsync(drafting.KeepsAsync, ct).ConfigureAwait(false)
                : null;
            if (opening != null) SayAsAStage(bridge, requestId, transcript, opening);
            // A null result means the queue ran to its end. Anything else is the question the
            // batch stopped on; the items after it have not been drawn yet.
            var paused = await batch.Run.ContinueAsync(answer, drafting.DrawAsync, progress, ct)
                .ConfigureAwait(false);

            // The plan notices are folded into the batch state whether or not it paused. The
            // finished reply and the parked ask both carry them, so notices from before a pause
            // survive into the resumed turn.
            var still = batch.Noticing(drafting.PlanNotice);

            // Finishing and parking are the only two exits. Exactly one of them must reach the
            // chat, or the turn ends without a reply.
            if (paused == null)
            {
                // The batch leaves the unfinished registry only when it has completed. A paused
                // batch stays registered, because the parked ask still refers to it.
                _unfinishedBatches.Finished(batch.UnfinishedId);

                await AnswerBatchAsync(bridge, requestId, transcript, still.Finish())
                    .ConfigureAwait(false);
                return;
            }

            // The chat is told this the moment it is — not at the end of the batch.
            await ParkOnStandardAskAsync(
                    bridge,
                    transcript,
                    new PendingDrawingStandardAsk(
                        envelope,
                        paused.Ask,
                        paused.AskedAbout,
                        request,
                        PlanOnly: false,
                        still),
                    DrawingStandardAskTranscript.Line(paused.Ask))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Refuses the request before a word of it is planned when the edit is set to ask and this
        /// turn has no way to ask another time. Drawing a sheet is a modification — it writes a new
        /// file — and the client surfaces never pause for consent, so the only honest answer is
        /// no: a hidden yes would let the user's own setting be overridden without their knowing.
        /// </summary>
        private async Task<bool> RefusedUntilApprovedAsync(
            BridgeEnvelope envelope,
            IWebViewBridge bridge,
            DrawingChatTranscript transcript,
            string work)
        {
            // False lets the caller go on. True means the refusal has already been appended and
            // sent, so the caller must stop and say nothing more.
            if (!DrawingWorkNeedsApproval(envelope)) return false;

            // The same wording is used for the transcript and the wire, so the chat history
            // matches what the user saw.
            var said = "Your permission setting requires you to approve every change, and " + work +
                " has no approval step yet — so nothing was created. Change the permission setting " +
                "in the composer and send this again.";
            transcript.Append("assistant", said);
            await SendDrawingResponseAsync(bridge, envelope.RequestId, said).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Appends a turn's words to the chat and sends them — the part of answering a drawing turn
        /// that is the same whether SolidWorks said something along the way or not.
        /// </summary>
        private async Task ReplyToDrawingTurnAsync(
            IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript, LocalizedText said)
        {
            transcript.Append("assistant", said.Transcript);
            await SendDrawingResponseAsync(bridge, requestId, said).ConfigureAwait(false);
        }

        private async Task<GenerationModel.Draw> ModelToDrawAsync(
            BridgeEnvelope envelope, IWebViewBridge bridge, ISldWorks swApp, ISynchronizeInvoke uiTarget, DrawingChatTranscript transcript, string modelPath)
        {
            // The result is one of several shapes. Only a Draw is handed back to the caller; every
            // other shape has already been answered here or needs no words.
            var model = TurnTargets.Generating(modelPath, envelope.Payload, swApp, uiTarget);

            switch (model)
            {
                case GenerationModel.OpenIt open:
                    // An OpenIt result ends the turn with its own reply, and the cast below then
                    // yields null. The caller must treat null as an answered turn, not as a
                    // failure to report.
                    await ReplyToDrawingTurnAsync(bridge, envelope.RequestId, transcript, open.Said).ConfigureAwait(false);
                    break;
                // A Draw may carry lines to say before drawing starts. A Draw without them passes
                // through silently.
                case GenerationModel.Draw { Said: { } said }:
                    SayDrawingLines(bridge, envelope.RequestId, transcript, said);
                    break;
            }

            return model as GenerationModel.Draw;
        }

        private Task ReplyWithoutAModelAsync(
            IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript, ISldWorks swApp, ISynchronizeInvoke uiTarget, string noModel)
            => ReplyToDrawingTurnAsync(bridge, requestId, transcript,
                DrawingTurnTargets.WithoutGeometryInFront(swApp, uiTarget) ?? new LocalizedText("drawings.noModel", noModel));

        private Task ReplyThatNoPlanWasMadeAsync(
            IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript, DrawingPlanResult planned, string modelPath)
        {
            // This outcome gets a reply that names the model file rather than the planner's
            // message.
            if (planned.Outcome == "shows_no_geometry")
                return ReplyToDrawingTurnAsync(bridge, requestId, transcript,
                    DrawingTargetReplies.ShowsNoGeometry(Path.GetFileName(modelPath)));

            // A null planner message still produces a reply, so the turn never ends without words.
            return ReplyToDrawingTurnAsync(bridge, requestId, transcript,
                planned.Message ?? "Could not produce a drawing plan.");
        }

        private async Task AnswerBatchAsync(
            IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript, BatchAnswer answer)
        {
            var said = answer.Said;
            transcript.Append("assistant", said.Transcript);
            await SendDrawingResponseAsync(bridge, requestId, said).ConfigureAwait(false);
        }

        /// <summary>Says why the turn was refused before planning.</summary>
        private async Task RefuseForAProtectedPathAsync(
            IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript, DrawingProtectedPathHold hold)
        {
            Logger.Info("[Bridge] drawings: refused before planning — protected paths.");
            transcript.Append("assistant", hold.Prose);

            await SendDrawingErrorAsync(bridge, requestId, hold.Said).ConfigureAwait(false);
        }

        private async Task HandleAssemblyPartPickClarifyAsync(
            BridgeEnvelope envelope,
            IWebViewBridge bridge,
            ISldWorks swApp,
            ISynchronizeInvoke uiTarget,
            DrawingChatTranscript transcript,
            AssemblyBatchSelection scope,
            CancellationToken ct)
        {
            var requestId = envelope.RequestId;
            var modelPath = TurnTargetModel(envelope, swApp, uiTarget);

            // Only an assembly path can list parts. An empty path or a part or drawing in front
            // gets the same instruction to open one.
            if (string.IsNullOrWhiteSpace(modelPath) || !modelPath.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase))
            {
                transcript.Append("assistant", "Open the assembly whose parts you want to pick, then ask again.");
                await SendDrawingResponseAsync(
                    bridge,
                    requestId,
                    "Open the assembly whose parts you want to pick, then ask again.").ConfigureAwait(false);
                return;
            }

            // Cancellation is checked before the walk, because the walk runs against SolidWorks
            // and cannot be stopped halfway.
            ct.ThrowIfCancellationRequested();
            SendDrawingProgress(bridge, requestId, DrawingSteps.ListingParts(Path.GetFileName(modelPath)));

            // The host assembly is not rebuilt, because only listing is needed here. Nothing is
            // drawn or saved in this step.
            var walk = AssemblyComponentWalker.Walk(swApp, modelPath, false);
            LogDrawingDiagnostics(walk.Diagnostics);
            // Unread components end the turn with a reply. A partial list would let the user pick
            // from parts that were not all found.
            if (walk.ComponentsUnread)
            {
                var said = BatchSaid.ComponentsUnread(Path.GetFileName(modelPath));
                transcript.Append("assistant", said.Transcript);
                await SendDrawingResponseAsync(bridge, requestId, said).ConfigureAwait(false);
                return;
            }

            // With no scope given, the pick list defaults to all parts with the assembly included.
            var selection = scope ?? AssemblyBatchSelection.AllParts(true);
            var listParts = walk.SelectModelPaths(
                selection.ManufacturedPartsOnly,
                true,
                out var hardware);
            await SendPartPickListAsync(envelope, bridge, transcript, listParts, selection.IncludeAssembly)
                .ConfigureAwait(false);
        }

        private async Task SendPartPickListAsync(
            BridgeEnvelope envelope,
            IWebViewBridge bridge,
            DrawingChatTranscript transcript,
            IReadOnlyList<string> listParts,
            bool includeAssembly)
        {
            var prompt = AssemblyBatchPartSelector.FormatPartPickList(listParts, includeAssembly);
            // The list is remembered before the question goes out, so a reply that arrives quickly
            // can still be matched to the items it picks by position.
            RememberPartPickList(envelope, listParts);

            await AskTheUserAsync(bridge, envelope.RequestId, DrawingTurnChat(envelope), transcript, prompt)
                .ConfigureAwait(false);
        }

        private async Task HandleDrawingGenerateFolderBatchAsync(
            BridgeEnvelope envelope,
            IWebViewBridge bridge,
            ISldWorks swApp,
            FeatureTreeExtractor extractor,
            ISynchronizeInvoke uiTarget,
            DrawingChatTranscript transcript,
            CancellationToken ct,
            DrawingBatchRequest batch,
            DrawingRequest request = null)
        {
            var requestId = envelope.RequestId;

            // Before a word of the enumeration or the grouping — a many-model batch would otherwise
            // draw every sheet and hit the gate on the first save.
            if (await RefusedUntilApprovedAsync(envelope, bridge, transcript, DrawingGenerationWork).ConfigureAwait(false)) return;

            // The collecting step is shown before enumeration, because a recursive folder walk can
            // take a while.
            SendDrawingProgress(bridge, requestId, DrawingSteps.CollectingBatch);
            var enumerated = FolderBatchFileEnumerator.Resolve(batch.FolderPath, batch.ExplicitFiles, batch.Recursive);

            Logger.Info($"[Bridge] drawing-generate-folder-batch: {enumerated.Summarize()}");

            SendDrawingProgress(bridge, requestId, DrawingSteps.BatchModelFiles(enumerated.ModelPaths.Count));

            LogDrawingDiagnostics(enumerated.Diagnostics);
            // Each file left out is reported as a warning of its own. This happens even when
            // nothing is left to draw, so the user learns why.
            foreach (var skipped in BatchSaid.LeftOut(enumerated))
                SayAsAWarning(bridge, requestId, transcript, skipped);

            // An empty enumeration ends the turn here, before any telemetry run is begun. The
            // wording depends on whether a folder or an explicit file list was given.
            if (enumerated.ModelPaths.Count == 0)
            {
                var empty = batch.FolderPath != null
                    ? $"I couldn't find any .SLDPRT or .SLDASM files in `{batch.FolderPath}`. Check the folder path and try again."
                    : "I couldn't find the part or assembly files to draw. Give me a folder path, or list the .SLDPRT/.SLDASM files.";
                transcript.Append("assistant", empty);
                await SendDrawingResponseAsync(bridge, requestId, empty);
                return;
            }

            // A turn already running in the background has to land before this one looks at the
            // store: the two would otherwise both decide what template each part is to get, and
            // neither would build anything the other still remembered. Ahead of the run's telemetry
            // the way the one-model path holds it.
            await AwaitInFlightLearnAsync(bridge, requestId).ConfigureAwait(false);

            // The telemetry run starts only after the background learn has landed, so its trace
            // never overlaps the earlier turn's.
            DrawingTelemetry.BeginRun("folder_batch", batch.FolderPath);
            DrawingTelemetry.Emit("batch_start", new
            {
                batch.FolderPath,
                Models = enumerated.ModelPaths.Count,
                batch.Recursive
            });

            // The standard answer already on the payload, if any, goes into the subsystem. The
            // planner then knows what was asked and answered before it plans.
            var subsystem = PlanSubsystem(
                swApp,
                uiTarget,
                extractor,
                DrawingModelIdOrDefault(envelope),
                DrawingStandardAnswerWire.AskingOf(envelope.Payload));

            await DraftTheBatchAsync(
                    envelope,
                    bridge,
                    subsystem,
                    SourcesOf(swApp, envelope),
                    transcript,
                    request,
                    new BatchInProgress(
                        new PartTypeBatch(FolderBatchCoordinator.QueueOf(enumerated.ModelPaths)),
                        new BatchFrame(FolderBatchCoordinator.NameOf(batch.FolderPath), [], [], "folder_batch", null)),
                    null,
                    ct)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The batch's replies, costings and reference recreation — shared by a batch the user
        /// opened and one the agent asked about, which would otherwise have to build the same
        /// thing twice over. One conversation: the type's instructions reach all of it.
        /// </summary>
        private async Task<DraftingBatch> DraftingBatchForAsync(
            IWebViewBridge bridge,
            BridgeEnvelope envelope,
            IDrawingSubsystem subsystem,
            ReplicaSources replicas,
            DrawingChatTranscript transcript,
            DrawingRequest request,
            string telemetryRun,
            CancellationToken ct)
        {
            // The signed-in name is read once per batch. Every item in the batch is planned with
            // the same drawn-by value.
            var drawnBy = await SignedInDrawnByAsync().ConfigureAwait(false);
            return new DraftingBatch(
                subsystem,
                new BatchRecreation(
                    replicas,
                    StoredDrawingTurnOf(envelope, request, WhenVellafensDrawingExists.Ask),
                    new ReplicaTurnPane(bridge, envelope.RequestId, subsystem, _drawingSessions),
                    DrawingTraceSpans.NowMs,
                    (await DrawingInstructionsForAsync(ChatOf(envelope), ct).ConfigureAwait(false)).Apply),
                (item, token) => subsystem.PlanAsync(
                    item.Path, ProgressTo(bridge, envelope.RequestId), request, token, drawnBy,
                    ChatScopeOf(envelope), item.Configuration),
                (slot, plan, assemblySave, token) => ExecutePlanCoreAsync(
                    bridge, envelope.RequestId, subsystem, slot, plan, assemblySave,
                    TurnModelTier.ModelIdFrom(envelope.Payload), null, transcript,
                    telemetryRun, answersTheTurn: false, envelope, token));
        }

        /// <summary>
        /// Ends the current turn on a question for the user: draws the card and parks the
        /// turn until the answer comes.
        /// </summary>
        internal async Task ParkOnStandardAskAsync(
            IWebViewBridge bridge, DrawingChatTranscript transcript, PendingDrawingStandardAsk pending,
            string transcriptLine)
        {
            Logger.Info($"[Bridge] drawing turn {pending.Envelope.RequestId} asks about part type " +
                        $"'{pending.Ask.PartType}' ({pending.Ask.Code}).");

            // The transcript gets the same text; the card gets the structured ask and draws its own.
            transcript.Append("assistant", transcriptLine);
            // The parked ask is registered before the card is sent. An answer therefore always
            // finds its pending entry.
            await bridge.SendAsync(_pendingStandardAsks.Park(pending)).ConfigureAwait(false);
        }

        private async Task HandleDrawingStandardAnswerAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // Null means no parked ask matched this payload, for example a duplicate answer to a
            // question already spent. It is dropped without a reply.
            var answered = _pendingStandardAsks.Answer(envelope.Payload);
            if (answered == null) return;
            var pending = answered.Pending;

            var requestId = pending.Envelope.RequestId;
            // A value that was not among the choices offered is refused, and the parked turn is
            // not resumed.
            if (!answered.Offered)
            {
                await RefuseAnswerNotOfferedAsync(bridge, requestId, "drawing-standard question", answered.Value)
                    .ConfigureAwait(false);
                return;
            }

            // The continuation owns its own telemetry trace and chat id — the turn it resumes was
            // already correlated when it was asked.
            await ResumeParkedDrawingTurnAsync(
                    pending.Envelope,
                    envelope,
                    bridge,
                    requestId,
                    $"Draw {Path.GetFileName(pending.ModelPath)} after the drawing-standard answer",
                    (transcript, ct) => ResumeAnsweredStandardAskAsync(answered, transcript, bridge, requestId, ct))
                .ConfigureAwait(false);
        }

        private async Task ResumeAnsweredStandardAskAsync(
            AnsweredStandardAsk answered,
            DrawingChatTranscript transcript,
            IWebViewBridge bridge,
            string requestId,
            CancellationToken ct)
        {
            // A null result means SolidWorks or the extractor is unavailable, and the error has
            // already been sent.
            var fresh = await SolidWorksForResumedTurnAsync(bridge, requestId).ConfigureAwait(false);
            if (fresh == null) return;

            var pending = answered.Pending;
            var batch = pending.Batch;
            // A parked batch takes precedence over the PlanOnly flag. A batch ask is always parked
            // with PlanOnly false and always resumes as a batch.
            if (batch != null)
            {
                await ResumeTheBatchAsync(answered, batch, fresh, transcript, bridge, ct)
                    .ConfigureAwait(false);
                return;
            }

            // A single-model ask resumes through the same entry point it was asked from, so it
            // plans again from the start with the answer in hand.
            if (pending.PlanOnly)
                await HandleDrawingPlanAsync(
                        pending.Envelope, bridge, fresh.SwApp, fresh.Extractor, fresh.UiTarget,
                        transcript, ct, pending.Request)
                    .ConfigureAwait(false);
            else
                await HandleDrawingGenerateAsync(
                        pending.Envelope, bridge, fresh.SwApp, fresh.Extractor, fresh.UiTarget,
                        transcript, pending.ModelPath, ct, pending.Request)
                    .ConfigureAwait(false);
        }

        private async Task ResumeTheBatchAsync(
            AnsweredStandardAsk answered,
            BatchInProgress batch,
            ResumedSolidWorks solidWorks,
            DrawingChatTranscript transcript,
            IWebViewBridge bridge,
            CancellationToken ct)
        {
            var parked = answered.Pending.Envelope;

            // A turn still finishing is finishing against the store this one would read — so it
            // lands first.
            await AwaitInFlightLearnAsync(bridge, parked.RequestId).ConfigureAwait(false);

            var subsystem = PlanSubsystem(
                solidWorks.SwApp,
                solidWorks.UiTarget,
                solidWorks.Extractor,
                DrawingModelIdOrDefault(parked),
                DrawingStandardAnswerWire.AskingOf(parked.Payload));

            await DraftTheBatchAsync(
                    parked,
                    bridge,
                    subsystem,
                    SourcesOf(solidWorks.SwApp, parked),
                    transcript,
                    answered.Pending.Request,
                    batch,
                    answered.Value,
                    ct)
                .ConfigureAwait(false);
        }

        private async Task HandleDrawingOverwriteResponseAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            // Only a pending overwrite consent can match, so an answer to a different kind of
            // question cannot resume this turn.
            var answered = _drawingConsents.Answer<PendingDrawingConsent.Overwrite>(envelope.Payload);
            if (answered == null) return; // nothing matched this id — a duplicate answer to a spent question
            var (requestId, pending, value) = answered;

            // The decision has three outcomes. True grants the overwrite, false declines it, and
            // null means the value was not one of the offered answers.
            switch (DrawingOverwriteDecisions.Overwrites(value))
            {
                case true:
                    // The grant is recorded before resuming, so the re-run finds it and does not
                    // ask again.
                    DrawingOverwriteGrant.Record(pending);
                    break;
                case false when pending.IsBatch:
                    // One answer covers the folder: the parts that would overwrite are set aside
                    // for this turn and the rest draw. Answered again, they are set aside again.
                    pending.Envelope.Payload ??= new JObject();
                    pending.Envelope.Payload["keepExisting"] = true;
                    break;
                // A declined single-model overwrite ends the turn here. Nothing is resumed and
                // nothing more is sent.
                case false:
                    return;
                default:
                    await RefuseAnswerNotOfferedAsync(bridge, requestId, "overwrite question", value)
                        .ConfigureAwait(false);
                    return;
            }

            await ResumeAnsweredTurnAsync(envelope, bridge, requestId, pending).ConfigureAwait(false);
        }

        private async Task HandleDrawingAssemblySaveResponseAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            var answered = _drawingConsents.Answer<PendingDrawingConsent.AssemblySave>(envelope.Payload);
            if (answered == null) return;
            var (requestId, pending, value) = answered;

            // Whatever the user chose is the only value this turn will save with.
            if (AssemblySaveDecisions.Saves(value) is not { } saves)
            {
                await RefuseAnswerNotOfferedAsync(bridge, requestId, "assembly-save question", value)
                    .ConfigureAwait(false);
                return;
            }
            // The answer is recorded against the pending consent before resuming, and the resumed
            // plan saves with that value.
            AssemblySaveAnswers.Record(pending, saves);

            await ResumeAnsweredTurnAsync(envelope, bridge, requestId, pending).ConfigureAwait(false);
        }

        /// <summary>
        /// An answer that is neither of the two choices offered cannot mean either of them. It is
        /// refused as the malformed request it is, and nothing is drawn or saved.
        /// </summary>
        private async Task RefuseAnswerNotOfferedAsync(
            IWebViewBridge bridge, string requestId, string question, string answer)
        {
            Logger.Error($"[Bridge] drawing turn {requestId} was answered with '{answer}', which the " +
                              $"{question} never offered.");
            await SendDrawingErrorAsync(bridge, requestId, new LocalizedText("drawings.requestFailed",
                    $"That answer to the {question} is not one it offered, so nothing was drawn or saved."))
                .ConfigureAwait(false);
        }

        /// <summary>Where an answered turn picks up: on the recreation it was first asked about.</summary>
        private Task ResumeAnsweredTurnAsync(
            BridgeEnvelope answer, IWebViewBridge bridge, string requestId, PendingDrawingConsent pending) =>
            ResumeParkedDrawingTurnAsync(
                pending.Envelope,
                answer,
                bridge,
                requestId,
                pending.Trace,
                (transcript, ct) => ResumeConsentedTurnAsync(pending, transcript, bridge, requestId, ct));

        /// <summary>
        /// A human-paced continuation reloads its trace and chat id from the parked envelope
        /// rather than trusting the agent to re-send them — the values
        /// this turn returns to and the next window switches to are the ones that parked.
        /// </summary>
        private async Task ResumeParkedDrawingTurnAsync(
            BridgeEnvelope parked,
            BridgeEnvelope answer,
            IWebViewBridge bridge,
            string requestId,
            string trace,
            Func<DrawingChatTranscript, CancellationToken, Task> resume)
        {
            // A drawing never continues under the chat now in front — the turn goes back to
            // the conversation it was asked in, and that is the chat its transcript, its record of
            // the work and the window switching to it all belong to.
            var chatId = await EnsureChatForTurnAsync(
                ChatOf(parked) ?? ChatOf(answer), null, requestId, bridge).ConfigureAwait(false);
            // The resolved chat id is written back into the parked payload. Everything downstream
            // that reads the chat from the envelope then lands in the same conversation.
            parked.Payload ??= new JObject();
            parked.Payload["chatId"] = chatId;

            // The usage scope covers the whole resumed run and is disposed when this method
            // returns.
            using var chatScope = UsageRequestContext.Enter("drawings", chatId);
            await RunDrawingTurnAsync(bridge, parked, trace, DrawingGenerationFailure,
                ct =>
                {
                    // The request is bound to the chat inside the run, so the binding follows
                    // whatever trace and cancellation RunDrawingTurnAsync sets up.
                    _drawingSessions.BindTurnToChat(requestId, chatId);
                    return resume(
                        GetDrawingTranscript(chatId),
                        ct);
                }).ConfigureAwait(false);
        }

        /// <summary>The SolidWorks triple a human-paced continuation asks with — or <c>null</c>,
        /// having already said SolidWorks is not running.</summary>
        private async Task<ResumedSolidWorks> SolidWorksForResumedTurnAsync(IWebViewBridge bridge, string requestId)
        {
            var swApp = GetSldWorksFromExecutor();
            var extractor = _contextPipelineManager?.GetFeatureTreeExtractor();

            // Both the application and the extractor are required. Either one missing stops the
            // turn with the same error.
            if (swApp == null || extractor == null)
            {
                await SendDrawingErrorAsync(bridge, requestId, new LocalizedText("drawings.solidWorksRequired", DrawingsNeedSolidWorks)).ConfigureAwait(false);
                return null;
            }

            // The UI invoke target can be null, and it is passed on as it is.
            return new ResumedSolidWorks(swApp, extractor, _contextPipelineManager?.GetUiInvokeTarget());
        }

        private async Task ResumeConsentedTurnAsync(
            PendingDrawingConsent pending,
            DrawingChatTranscript transcript,
            IWebViewBridge bridge,
            string requestId,
            CancellationToken ct)
        {
            // A model that is gone is checked before a stale overwrite. Its message wins when both
            // apply.
            var stale = pending.ModelGone() ?? StaleOverwrite(pending);
            if (stale != null)
            {
                Logger.Warn($"[Drawings] answered turn not resumed: {stale.Transcript}");
                await StopTheTurnAsync(bridge, requestId, transcript, stale).ConfigureAwait(false);
                return;
            }

            // SolidWorks is fetched only after the staleness checks, so a stale answer is refused
            // even when SolidWorks is down.
            var resumed = await SolidWorksForResumedTurnAsync(bridge, requestId).ConfigureAwait(false);
            if (resumed == null)
                return;

            // Case order matters because the first match wins. A batch overwrite re-runs the batch
            // even when it carries a plan, and a plain overwrite falls to the single-model path
            // only after both the batch and plan cases miss.
            switch (pending)
            {
                // Folder batch asked the user for an overwrite decision: re-run the whole batch.
                case PendingDrawingConsent.Overwrite { IsBatch: true } batchOverwrite:
                    // The whole batch runs again. Parts already granted overwrite draw over their
                    // files, and with keepExisting set they are skipped instead.
                    await HandleDrawingGenerateBatchAsync(
                            batchOverwrite.Envelope,
                            bridge,
                            resumed.SwApp,
                            resumed.Extractor,
                            resumed.UiTarget,
                            transcript,
                            batchOverwrite.ModelPath,
                            ct,
                            batchOverwrite.Request,
                            batchOverwrite.Scope)
                        .ConfigureAwait(false);
                    break;

                // A template slot's plan held back only because an existing file would be
                // overwritten: the user has now been asked and has answered.
                case PendingDrawingConsent.Overwrite { Plan: { } plan }:
                    // Only the held plan is drawn. The model is not planned again, so the user's
                    // answer applies to exactly what was shown to them.
                    await DrawConsentedPlanAsync(
                            pending, plan, resumed, transcript, bridge, requestId, ct)
                        .ConfigureAwait(false);
                    break;

                case PendingDrawingConsent.Overwrite overwrite:
                    await HandleDrawingGenerateAsync(
                            overwrite.Envelope,
                            bridge,
                            resumed.SwApp,
                            resumed.Extractor,
                            resumed.UiTarget,
                            transcript,
                            overwrite.ModelPath,
                            ct,
                            overwrite.Request)
                        .ConfigureAwait(false);
                    break;

                // The assembly save is asked with a plan to draw.
                case PendingDrawingConsent.AssemblySave save:
                    await DrawConsentedPlanAsync(
                            save, save.Plan, resumed, transcript, bridge, requestId, ct)
                        .ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// An overwrite question on a model that has since been saved over is no longer about
        /// what it earlier was here to overwrite. Asking about a file that changed
        /// substance would be worse than refusing: drawing would go ahead under a question that
        /// is no longer the one on the screen.
        /// </summary>
        private static LocalizedText StaleOverwrite(PendingDrawingConsent pending) =>
            pending is PendingDrawingConsent.Overwrite &&
            pending.ModelChangedSinceItWasAsked
                ? DrawingSteps.OverwriteStale
                : null;
    }
}
