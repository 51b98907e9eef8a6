using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Vellafen.FeatureEngine;
using SolidWorks.Interop.swconst;
using System.Text.Json;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;
using ModelDoc2 = SolidWorks.Interop.sldworks.ModelDoc2;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SwConst = SolidWorks.Interop.swconst;
using Vellafen.Shared;
using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Session;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge
{
    public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
    {
        /// <summary>
        /// Resumes the drawing a person agreed to, against the model they agreed to, in the slot the plan was drawn for.
        /// </summary>
        private Task DrawConsentedPlanAsync(
            PendingDrawingConsent pending,
            DrawingPlan plan,
            ResumedSolidWorks solidWorks,
            DrawingChatTranscript transcript,
            IWebViewBridge bridge,
            string requestId,
            CancellationToken ct) =>
            GenerateInItsSlotAsync(
                bridge,
                requestId,
                PlanSubsystem(
                    solidWorks.SwApp,
                    solidWorks.UiTarget,
                    solidWorks.Extractor,
                    pending.RequestedModelId,
                    DrawingStandardAsking.OnATurn),
                pending.ModelPath,
                plan,
                pending.RequestedModelId,
                pending.NoticePrefix,
                transcript,
                pending.TelemetryRun ?? "generate_now",
                pending.Envelope,
                ct);

        /// <summary>
        /// Answers a reconstruct turn. When the chat's drawing is a SolidWorks drawing file, that file is brought forward and
        /// read, and the agent builds from its digest and, where there is one, its sheet picture. Without such a file the turn
        /// builds from an attached picture, or says what it is missing. Without SolidWorks the file cannot be read.
        /// </summary>
        private async Task HandleDrawingReconstructAsync(
            BridgeEnvelope envelope,
            IWebViewBridge bridge,
            ISldWorks swApp,
            ISynchronizeInvoke uiTarget,
            ChatDrawing chatDrawing,
            DrawingChatTranscript transcript,
            CancellationToken ct)
        {
            var requestId = envelope.RequestId;
            var target = chatDrawing.Target;
            // Reading and rebuilding from a file only happens for a drawing-file target with a
            // path. Any other target falls back to an attached picture.
            if (target.Kind != DrawingTargetKind.DrawingFile || string.IsNullOrEmpty(target.Path))
            {
                if (!DrawingSource.CarriesAPicture(envelope.Payload))
                {
                    await ReplyToDrawingTurnAsync(
                            bridge,
                            requestId,
                            transcript,
                            DrawingTargetReplies.Untargeted(DrawingTurn.Reconstruct, chatDrawing))
                        .ConfigureAwait(false);
                    return;
                }

                SendDrawingProgress(bridge, requestId, DrawingSteps.BuildingFromAttachedDrawing);
                // The digest is empty here because no drawing file was read. PictureOnly tells the
                // composed instruction to build from the attachment alone.
                await RunGenerateMacroTurnAsync(
                        HandedToTheAgent(envelope, string.Empty, DrawingReconstructionInput.PictureOnly),
                        bridge)
                    .ConfigureAwait(false);
                return;
            }

            var sourcePath = target.Path;
            var subsystem = TryCreateDrawingSubsystem(swApp);
            if (subsystem == null)
            {
                await SendDrawingErrorAsync(
                        bridge,
                        requestId,
                        new LocalizedText("drawings.solidWorksRequired", DrawingsNeedSolidWorks, null))
                    .ConfigureAwait(false);
                return;
            }

            // When the file cannot be brought forward, that step has already answered the turn, so
            // nothing more is sent.
            if (!await BroughtForwardAsync(bridge, requestId, subsystem, sourcePath, transcript, ct).ConfigureAwait(false))
                return;

            var source = await new DrawingReconstructionSubsystem(swApp, uiTarget, subsystem)
                .ReadAsync(sourcePath, ProgressTo(bridge, requestId), ct)
                .ConfigureAwait(false);
            Logger.Info(
                $"[DrawReconstruct] {Path.GetFileName(sourcePath)} read: digest={source.Digest.Length} chars, " +
                $"sheetImage={source.HasSheetImage}");

            // The payload is created here when absent because AttachSourceSheet writes into it,
            // and HandedToTheAgent reuses this same object as the agent turn's payload. The sheet
            // picture added below therefore travels with the turn without being copied.
            envelope.Payload ??= new JObject();
            AttachSourceSheet(envelope.Payload, source);
            SendDrawingProgress(bridge, requestId, DrawingSteps.BuildingFromDrawing);
            await RunGenerateMacroTurnAsync(
                    HandedToTheAgent(
                        envelope,
                        source.Digest,
                        source.HasSheetImage ? DrawingReconstructionInput.DigestWithSheet : DrawingReconstructionInput.DigestOnly),
                    bridge)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The drawing turn handed to the agent as a macro turn in Drawings mode, its request composed by the host from the
        /// person's words and what was read from the drawing.
        /// </summary>
        private TurnStart HandedToTheAgent(BridgeEnvelope drawingTurn, string digest, DrawingReconstructionInput input)
        {
            var text = TextOf(drawingTurn) ?? string.Empty;
            var handed = new BridgeEnvelope
            {
                Type = "generate-macro",
                RequestId = drawingTurn.RequestId,
                Payload = drawingTurn.Payload ?? new JObject()
            };
            // This writes into the original turn's payload object as well, since `handed` shares
            // it rather than copying it. Anything else that still reads drawingTurn.Payload will
            // see the Drawings mode and the design-given mark.
            handed.Payload["mode"] = DrawingsAgentRun;
            HostReadingPayload.MarkTheDesignGiven(handed.Payload);
            return TurnStart.Dispatched(
                handed,
                DrawingTurnChat(drawingTurn),
                TurnRequest.ComposedByTheHost(
                    PromptSanitizer.SanitizeUserRequest(text, 24000),
                    DrawingReconstructionInstruction.Compose(text, digest, input)),
                ExtractAttachments(handed.Payload),
                true);
        }

        /// <summary>Adds the source drawing's sheet picture to the turn's attachments, when the reading produced one.</summary>
        private static void AttachSourceSheet(JObject payload, DrawingReconstructionSource source)
        {
            if (!source.HasSheetImage) return;

            // A missing "attachments" entry, or one that is not an array, is replaced by a new
            // array. Any non-array value stored there is dropped.
            if (payload["attachments"] is not JArray attachments)
            {
                attachments = new JArray();
                payload["attachments"] = attachments;
            }

            attachments.Add(new JObject
            {
                ["fileName"] = SourceSheetAttachmentName,
                ["contentType"] = "image/png",
                ["data"] = Convert.ToBase64String(source.SheetPng)
            });
        }

        /// <summary>
        /// Answers a drawing turn from the model's stored drawings. A recreation the person was not asked about is announced
        /// with the standard it is drawn under; the outcome is either a plan the turn carries on with, or the turn's answer.
        /// </summary>
        private async Task<ReplicaTurn> AnsweredWithAReplicaAsync(
            BridgeEnvelope envelope,
            IWebViewBridge bridge,
            ReplicaSource source,
            IDrawingSubsystem subsystem,
            DrawingChatTranscript transcript,
            string modelPath,
            DrawingRequest request,
            CancellationToken ct)
        {
            var replication = source.Replication;
            var turn = StoredDrawingTurnOf(envelope, request, WhenVellafensDrawingExists.Asks);
            var instructions = await DrawingInstructionsForAsync(ChatOf(envelope), ct).ConfigureAwait(false);
            var instructed = instructions.Apply;
            var requestId = envelope.RequestId;
            var pane = new ReplicaTurnPane(bridge, requestId, subsystem, _drawingSessions);
            var choice = await StoredDrawingOfTheModel.ChooseAsync(replication, modelPath, turn, pane, ct).ConfigureAwait(false);
            // A recreation the person was not asked about says which standard it is drawn under before it starts.
            if (choice is StoredDrawingChoice.Recreate recreate && !turn.Asked)
            {
                Announce(bridge, envelope.RequestId, transcript, await RecreatingAsync(source, recreate.Replica, ct).ConfigureAwait(false));
            }
            var drawn = await StoredDrawingOfTheModel.DrawnAsync(replication, choice, turn, pane, DrawingTraceSpans.NowMs, ct).ConfigureAwait(false);
            switch (drawn)
            {
                case StoredDrawingDrawn.Planned planned:
                    // A plan means the stored drawings did not answer the turn. The caller carries
                    // on drawing from planned.Miss.
                    return new ReplicaTurn(false, planned.Miss);
                case StoredDrawingDrawn.Stopped stopped:
                    await StopTheTurnAsync(bridge, envelope.RequestId, transcript, stopped.Said).ConfigureAwait(false);
                    return ReplicaTurn.Done;
                case StoredDrawingDrawn.Unwritten unwritten:
                    await AnswerTheUnwrittenSlotAsync(
                            bridge,
                            envelope.RequestId,
                            transcript,
                            unwritten.Slot,
                            modelPath,
                            asked => PendingDrawingConsent.Overwrite.ForRequest(envelope, modelPath, asked, request))
                        .ConfigureAwait(false);
                    return ReplicaTurn.Done;
                case StoredDrawingDrawn.Recreated recreated:
                    // The chat's drawing instructions are not applied to a recreated stored
                    // drawing. When any exist, the person is told so before the answer is shown.
                    if (instructed)
                    {
                        Announce(
                            bridge,
                            envelope.RequestId,
                            transcript,
                            ReplicaChat.IgnoresInstructions());
                    }

                    transcript.Append("assistant", recreated.Answer.Transcript);
                    await SendDrawingResponseAsync(
                        bridge,
                        envelope.RequestId,
                        recreated.Answer,
                        (ReviewSheetOutcome)null).ConfigureAwait(false);
                    return ReplicaTurn.Done;
                default:
                    // Any new outcome type must get a case here. Otherwise the turn fails rather
                    // than going unanswered.
                    throw new InvalidOperationException(
                        $"{drawn.GetType().Name} is not a stored-drawing outcome the turn knows");
            }
        }

        /// <summary>
        /// Whether this turn's wish is to redo the drawing from what it describes.
        /// </summary>
        private static bool AskedToRecreate(BridgeEnvelope envelope, DrawingRequest request) =>
            ReplicaPolicy.AskedToRecreate(request, WordsOfTheRequest(envelope));

        /// <summary>The live conversation turn in the shape the model's stored drawings answer from.</summary>
        private static StoredDrawingTurn StoredDrawingTurnOf(
            BridgeEnvelope envelope,
            DrawingRequest request,
            WhenVellafensDrawingExists whenItsDrawingExists) =>
            new(request?.WithoutThePartChoice(),
                WordsOfTheRequest(envelope),
                DrawingAttachmentReplay.AttachedReferences(envelope.Payload),
                whenItsDrawingExists,
                DrawingOverwriteGrant.For(envelope));

        /// <summary>
        /// The replication the model's stored drawings are served and recreated by, under the active standard.
        /// </summary>
        internal static DrawingReplication ReplicationFor(
            ISldWorks swApp,
            ISolidWorksThreadDispatcher solidWorksThread,
            ActiveDrawingStandardCache standards,
            ReplicaStore store) =>
            ReplicationFor(swApp, solidWorksThread, standards.ResolveStandardAsync, store);

        /// <summary>The replication for one turn, keyed by the standard the turn works under.</summary>
        internal static DrawingReplication ReplicationFor(
            ISldWorks swApp,
            ISolidWorksThreadDispatcher solidWorksThread,
            Func<CancellationToken, Task<CompanyDrawingStandard>> standard,
            ReplicaStore store) =>
            new(swApp, solidWorksThread, standard, store);

        /// <summary>
        /// The replication over one conversation's standard and store, or, without a chat, the one the computer works under.
        /// </summary>
        private DrawingReplication ReplicationOf(ISldWorks swApp, DrawingChatScope chat) => chat != null
            ? ReplicationFor(swApp, SolidWorksThread, _ => Task.FromResult(chat.Standard), new ReplicaStore(chat.ReplicaRoot))
            : ReplicationFor(swApp, SolidWorksThread, ActiveStandard, new ReplicaStore(null));

        /// <summary>
        /// The stored drawings this turn is served and recreated from: the chat's standard first, when the turn has a chat, then
        /// the one the computer works under, which is always here.
        /// </summary>
        private ReplicaSources SourcesOf(ISldWorks swApp, BridgeEnvelope envelope) =>
            new(ChatScopeOf(envelope) is { } chat ? ReplicationOf(swApp, chat) : null,
                ReplicationOf(swApp, chat: null));

        /// <summary>
        /// A null or empty chat id yields no scope, so the turn only uses the computer-wide
        /// standard and store.
        /// </summary>
        private DrawingChatScope ChatScopeOf(BridgeEnvelope envelope) =>
            ChatOf(envelope) is { Length: > 0 } chatId ? _drawingSessions.ScopeOf(chatId) : null;

        /// <summary>What the agent says before it redraws a stored drawing: which reference, and which standard, it draws from.</summary>
        private async Task<LocalizedText> RecreatingAsync(ReplicaSource source, StoredReplica replica, CancellationToken ct)
        {
            // Drawings stored in the chat are named by their reference file only. Computer-wide
            // ones also name the active standard.
            if (source.InChat)
            {
                return StandardUseLine.UsingChatReference(replica.Reference.File);
            }

            var modelPath = replica.Reference.File;
            var active = await ActiveStandardNameAsync(ct).ConfigureAwait(false);
            return StandardUseLine.UsingStoredReference(modelPath, active);
        }

        /// <summary>The name of the standard the computer's own drawings are drawn under, for the line that says which standard
        /// a redrawing takes its lines from.</summary>
        private async Task<string> ActiveStandardNameAsync(CancellationToken ct)
        {
            var active = await ActiveStandard.ResolveStandardAsync(ct).ConfigureAwait(false);
            // Without an active standard, the announcement names "std-default" and no readiness
            // lookup is made.
            return active == null
                ? "std-default"
                : StandardReadiness.NameOf(
                    await Standards().GetReadinessAsync(active.StandardId, ct).ConfigureAwait(false),
                    active.StandardId);
        }

        /// <summary>Sends one line to the person and keeps it in the transcript.</summary>
        private static void Announce(
            IWebViewBridge bridge,
            string requestId,
            DrawingChatTranscript transcript,
            LocalizedText line)
        {
            SendDrawingSaid(bridge, requestId, line);
            transcript.Append("assistant", line.Transcript);
        }

        /// <summary>The active-standard cache, built on first use.</summary>
        private ActiveDrawingStandardCache ActiveStandard =>
            _activeStandardCache ??= new ActiveDrawingStandardCache(
                ct => Standards().GetActiveStandardAsync(ct),
                ct => Standards().GetActiveStandardRowsAsync(ct));

        /// <summary>A fresh client over the tenure, so a sign-out reaches every call the next time it leases.</summary>
        private DrawingStandardClient Standards() => new(_accountTenure.Lease());

        /// <summary>The artifact scope for a standard, under this computer's state owner and a fresh account lease.</summary>
        internal DrawingArtifactScope ScopeOf(string standardId)
            => new(standardId, _stateOwner, _accountTenure.Lease());

        private async Task HandlePickReferenceFilesAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {            var requestId = envelope.RequestId;
            // The account and the lease are captured before the picker opens. The background
            // upload then runs under the identity that was current when the files were picked,
            // even if a sign-out happens while it is still running.
            var account = _stateOwner;
            var lease = _accountTenure.Lease();

            var picked = HostFilePicker.Show(
                SolidWorksThread,
                "Select reference drawings, matching parts, and templates",
                DrawingReferenceKinds.OpenFileDialogFilter("Drawing standard files"),
                multiselect: true);

            var filesArr = new JArray();
            var pickedById = new List<(string id, string path)>();
            foreach (var path in picked)
            {                if (string.IsNullOrWhiteSpace(path)) continue;
                var token = Guid.NewGuid().ToString("N");
                // The random token is the only handle the pane gets for this path.
                // BuildReferencePackage resolves "referenceIds" through this map, and any id it
                // does not find there is skipped without a reply. Entries are never removed in
                // this code.
                _referenceFilePaths[token] = path;
                pickedById.Add((token, path));
                filesArr.Add(AgentProgressWire.ToJObject(new PickedReferenceFilePayload(
                    token,
                    Path.GetFileName(path),
                    (Path.GetExtension(path) ?? string.Empty).TrimStart('.').ToUpperInvariant())));
            }

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "reference-files-picked",
                RequestId = requestId,
                Payload = new JObject { ["files"] = filesArr }
            });

            // The upload is started without being awaited, and only after the pane has been told
            // which files were picked. Any failure inside it is not seen by this turn. No upload
            // starts when nothing was picked or every path was blank.
            if (pickedById.Count > 0)
                _ = Task.Run(() => UploadStandardArtifactsAsync(bridge, pickedById, account, lease));
        }

        private async Task HandleDrawingBrowseTemplateAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {
            var path = HostFilePicker.ShowSingle(
                SolidWorksThread,
                "Select a drawing template",
                DrawingReferenceKinds.OpenFileDialogFilter(
                    "Drawing templates",
                    DrawingReferenceKinds.ExtensionsOfType("drawing_template")
                        .Concat(DrawingReferenceKinds.ExtensionsOfType("sheet_format"))
                        .ToArray()));

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "drawing-browse-template-response",
                RequestId = envelope.RequestId,
                Payload = AgentProgressWire.ToJObject(
                    new DrawingBrowseTemplatePayload(path ?? string.Empty))
            });
        }

        private async Task HandleGetDrawingReadinessAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
        {            await PushDrawingReadinessAsync(bridge, envelope.RequestId);
        }

        private async Task PushDrawingReadinessAsync(IWebViewBridge bridge, string requestId)
        {
            JObject payload;
            // Any failure while resolving the standard or reading its readiness becomes a "not
            // ready" payload, so the pane always gets a drawing-readiness reply instead of a
            // stalled request.
            try
            {
                var readinessId = await ActiveStandard.ResolveStandardIdAsync().ConfigureAwait(false);
                // Without an active standard id nothing is fetched, and the payload reports not
                // ready with a null id.
                var json = readinessId is null
                    ? null
                    : await Standards().GetReadinessJsonAsync(readinessId).ConfigureAwait(false);
                payload = AgentProgressWire.ToJObject(new DrawingReadinessPayload(json != null, readinessId));
                if (json != null)
                    payload["readiness"] = JObject.Parse(json);
            }
            catch (Exception ex)
            {
                Logger.Warn("[Bridge] get-drawing-readiness failed: " + ex.Message);
                payload = AgentProgressWire.ToJObject(new DrawingReadinessPayload(false, null));
            }

            await bridge.SendAsync(new BridgeEnvelope
            {
                Type = "drawing-readiness",
                RequestId = requestId,
                Payload = payload
            });
        }

        /// <summary>The references this turn reads: the picked files, or else the turn's attachments, with those refused.</summary>
        private TurnReferences BuildReferencePackage(BridgeEnvelope envelope)
        {
            var package = new ReferenceDrawingPackage
            {
                StandardId = envelope.Payload?["standardId"]?.ToString(),
                Language = LearnTermsWire.LanguageOf(envelope.Payload)
            };
            var refusals = new List<RefusedReference>();

            if (envelope.Payload?["referenceIds"] is JArray referenceIds)
            {
                foreach (var idToken in referenceIds)
                {
                    var id = idToken?.ToString();
                    // An empty reference is refused rather than silently dropped, so the reply can
                    // say which file was unusable.
                    if (string.IsNullOrWhiteSpace(id) || !_referenceFilePaths.TryGetValue(id, out var localPath)) continue;
                    var refusal = TurnReferences.RefusalOf(localPath, TurnReferences.IsEmpty(localPath));
                    if (refusal != null) refusals.Add(new RefusedReference(localPath, refusal));
                    else package.Files.Add(ReferenceFileOf(Path.GetFileName(localPath), localPath));
                }
            }

            // Attachments are a fallback. They are read only when the picked references produced
            // neither a usable file nor a refusal, so when both are present the picked references
            // win.
            if (package.Files.Count == 0 && refusals.Count == 0
                && envelope.Payload?["attachments"] is JArray)
            {
                var resolved = AttachmentPayloadResolver.Resolve(envelope.Payload, _attachmentChunkReassembler);
                foreach (var file in resolved.Attachments)
                {
                    var name = file.FileName;
                    // File kinds outside the allowed reference kinds are skipped without a
                    // refusal.
                    if (!DrawingReferenceKinds.IsAllowed(name)) continue;
                    var refusal = TurnReferences.RefusalOf(name, string.IsNullOrEmpty(file.Data));
                    if (refusal != null)
                    {
                        refusals.Add(new RefusedReference(name, refusal));
                        continue;
                    }

                    var localPath = SessionAttachmentIntake.MaterializeCadFile(file);
                    // A file that could not be written locally is dropped without a refusal or a
                    // log line.
                    if (localPath == null) continue;
                    Logger.Info($"[Bridge] drawing-chat: materialized reference attachment '{name}'");
                    package.Files.Add(ReferenceFileOf(name, localPath));
                }

                // A kind that is allowed but did not finish arriving fails the whole turn, so that
                // it is not built from a partial set. Missing files of other kinds are ignored,
                // just as their arrived copies are skipped above.
                foreach (var missed in resolved.Missing)
                {
                    if (DrawingReferenceKinds.IsAllowed(missed))
                        throw new InvalidOperationException(
                            $"The attachment '{missed}' did not finish uploading. Attach it again and retry.");
                }
            }

            // Nothing is recorded when the turn carried no references at all.
            if (package.Files.Count > 0 || refusals.Count > 0)
                ReferenceRefusalLog.Record(RefusalStage.Chat, refusals.Select(file => file.Reason));

            return new TurnReferences(package, refusals);
        }

        private static ReferenceFile ReferenceFileOf(string fileName, string localPath)
        {
            return new ReferenceFile
            {
                FileName = fileName,
                LocalPath = localPath,
                FileType = (Path.GetExtension(fileName) ?? string.Empty).TrimStart('.').ToUpperInvariant(),
                PairKey = Path.GetFileNameWithoutExtension(fileName)
            };
        }

        /// <summary>
        /// Uses this chat's attachments: reference drawings are learned for the chat; otherwise the reply about the refused
        /// files is said when it stops the turn, or the attachments are taken as the chat's template. The attachments are then
        /// marked prepared. Returns whether the turn was answered.
        /// </summary>
        private async Task<bool> UsedTheAttachmentsForThisChatAsync(
            BridgeEnvelope envelope,
            IWebViewBridge bridge,
            string chatId,
            TurnAttachmentSetup attachments,
            ISldWorks swApp,
            FeatureTreeExtractor extractor,
            ISynchronizeInvoke uiTarget,
            DrawingChatTranscript transcript,
            bool answersTheTurn,
            DrawingRequest request,
            CancellationToken ct)
        {
            var package = attachments.Storable;
            var roles = DrawingAttachmentRolePolicy.Classify(package);
            var attached = DrawingStandardAttachmentIdentity.AttachedReferences(package);
            var reply = ChatReferenceReply.BeforeLearning(attachments.Refused);

            // Reference drawings take priority. Only without them does a reply that stops the turn
            // win over using the attachments as the chat's template.
            var answered = roles.HasReferenceDrawings
                ? await LearnedForThisChatAsync(
                    envelope, bridge, chatId, package, attached, attachments.Refused, swApp, extractor, uiTarget,
                    transcript, answersTheTurn, request, ct).ConfigureAwait(false)
                : reply.StopsTheTurn
                    ? await SayTheReplyAsync(bridge, envelope.RequestId, transcript, reply, answersTheTurn)
                        .ConfigureAwait(false)
                    : await TemplateForThisChatAsync(
                            bridge, envelope.RequestId, chatId, package, roles, reply, transcript, answersTheTurn)
                        .ConfigureAwait(false);
            // This runs whichever branch answered, including a stop that only reported refusals.
            // The attachments are marked prepared even when nothing was learned or taken as a
            // template.
            DrawingAttachmentReplay.MarkPrepared(envelope.Payload, standardId: null, attached: attached);
            return answered;
        }
    }
}
