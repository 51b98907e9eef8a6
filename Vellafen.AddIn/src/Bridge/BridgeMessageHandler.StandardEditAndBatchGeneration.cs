/*
 * Handles three chat requests: editing a drawing standard's references, creating a named standard,
 * and generating drawings for each part of an assembly. Standard edits and creation reply through
 * the bridge with a result or a no-plan payload that carries a reason code, and reference planning
 * runs only inside signed-in work for the standard's scope. Batch generation is a chain of gates:
 * approval, model resolution, an assembly check, a protected-path check and a component walk. A
 * batch start then decides whether to answer, ask to overwrite, or draft the queue. An early
 * return at any gate ends the request, so later steps run only on a model that passed every
 * earlier gate.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// Handles incoming messages from the chat interface (React WebView).
    /// Processes requests like listing models, switching models, etc.
    /// </summary>
    public sealed partial class BridgeMessageHandler : DynamicContext.IAgentMacroExecutor, IDrawingsAgentBridge
    {
        private async Task HandleDrawingStandardEditAsync(IWebViewBridge? bridge, BridgeEnvelope envelope)
        {
            // A missing payload, a missing key or a blank id all become an empty id, so each of
            // them gets the standard_not_selected reply.
            var standardId = envelope.Payload?["standardId"]?.ToString()?.Trim() ?? "";
            if (standardId.Length == 0)
            {
                // This reply passes false and a reason code, while a cancelled picker below passes
                // true and no reason, so the view can tell the two cases apart.
                await DrawingStandardWire.SendPlanAsync(bridge, envelope.RequestId,
                    DrawingStandardWire.NoPlanPayload(standardId, false, "standard_not_selected")).ConfigureAwait(false);
                return;
            }

            // Multiselect lets drawings, their models and templates be picked together in one
            // dialog, and the filter is built from StandardReferencePick.Extensions.
            var paths = ShowSettingsFilePicker("Select drawings with their parts or assemblies, and templates",
                DrawingReferenceKinds.OpenFileDialogFilter("Drawings, their models, and templates", StandardReferencePick.Extensions),
                multiselect: true);

            // An empty selection is treated as a cancel, not as an error.
            if (paths.Length == 0)
            {
                await DrawingStandardWire.SendPlanAsync(bridge, envelope.RequestId,
                    DrawingStandardWire.NoPlanPayload(standardId, true, null)).ConfigureAwait(false);
                return;
            }

            bool keep = envelope.Payload?["keepPicked"]?.Value<bool>() ?? false;
            // keepPicked defaults to false when absent, and the pick held in _keptPick is joined
            // with these paths for this standard, with PickedFiles.OnDisk passed along.
            var picked = _keptPick.JoinedTo(standardId, paths, keep, PickedFiles.OnDisk);

            var scope = ScopeOf(standardId);
            // Planning is handed to SignedInWork for the standard's scope, and the second delegate
            // sends the sign-in refusal.
            await SignedInWork.RunAsync(scope,
                $"reading the references picked for '{standardId}'",
                () => PlanStandardReferencesAsync(bridge, envelope.RequestId, scope, picked),
                () => RefuseSignInAsync(bridge, envelope)).ConfigureAwait(false);
        }

        private Task SendNamedStandardAsync(IWebViewBridge? bridge, BridgeEnvelope envelope)
        {
            var name = (envelope.Payload?["name"]?.ToString() ?? "").Trim();
            // The name is trimmed before the limit check, so surrounding spaces do not count
            // toward the limit.
            if (!DrawingStandardNameLimits.Fits(name))
            {
                return SendStandardResultAsync(bridge, envelope.RequestId, "create",
                    false, null, null, "invalid_name");
            }

            // activate defaults to true when the payload omits it, unlike keepPicked above, which
            // defaults to false.
            var activate = envelope.Payload?["activate"]?.Value<bool>() ?? true;
            return HandleStandardCreateAsync(bridge, envelope.RequestId, name, activate);
        }

        private async Task HandleStandardCreateAsync(IWebViewBridge? bridge, string? requestId, string name, bool activate)
        {
            var created = await Standards().CreateNamedStandardAsync(name, activate: activate).ConfigureAwait(false);

            // The outcome is matched against two types. If it is neither, both reference and
            // refusal stay null and the reply reports a failure with no reason.
            var reference = (created as StandardCreation.Created)?.StandardId;
            StandardRefusal? refusal = (created as StandardCreation.Refused)?.Refusal;

            // The cached active standard is invalidated only after a successful create.
            if (reference is not null)
                ActiveStandard.Invalidate();
            SettingsOperationLog.Record("standard_create", reference is not null);
            await SendStandardResultAsync(bridge, requestId, "create", reference is not null,
                reference, name, refusal?.Reason, refusal?.Limit);
        }

        private async Task BatchDrawingGenerationWork(
            IWebViewBridge? bridge,
            BridgeEnvelope envelope,
            ISldWorks? swApp,
            FeatureTreeExtractor extractor,
            ISynchronizeInvoke? uiTarget,
            Vellafen.Drawings.Session.DrawingChatTranscript transcript,
            string? modelPath,
            CancellationToken ct,
            Vellafen.Drawings.Contracts.DrawingRequest? request,
            Vellafen.Drawings.Planning.AssemblyBatchSelection? scope = null)
        {
            var requestId = envelope.RequestId;

            // The approval gate runs first, so a refusal reads nothing about the model.
            if (await RefusedUntilApprovedAsync(
                    envelope, bridge, transcript, BatchGenerationWork).ConfigureAwait(false))
                return;

            var current = await ModelToDrawAsync(envelope, bridge, swApp, uiTarget,
                transcript, modelPath).ConfigureAwait(false);
            if (current is null)
                return;
            // The caller's modelPath is only an input to the lookup above, and from here on the
            // resolved model's path is used.
            modelPath = current.Path;

            // A resolved model with a blank path still gets the reply asking the user to open an
            // assembly.
            if (string.IsNullOrWhiteSpace(modelPath))
            {
                await ReplyWithoutAModelAsync(bridge, requestId, transcript, swApp, uiTarget,
                    "Open the assembly you want drawings for (or attach its .SLDASM file), " +
                    "then ask again.").ConfigureAwait(false);
                return;
            }

            if (!DrawingDocumentKind.IsAssembly(modelPath))
            {
                // Asked to draw "each part" of a part makes no sense as a batch;
                // the single-part path says what a part is good for.
                Logger.Info("[Bridge] drawing-generate-batch: target is a part — single generate fallback.");
                await HandleDrawingGenerateAsync(envelope, bridge, swApp, extractor, uiTarget,
                    transcript, modelPath, ct, request).ConfigureAwait(false);
                return;
            }

            // A protected folder must refuse before the assembly is read.
            var hold = DrawingProtectedPathHold.WhenTheRulesCouldNotBeRead(
                ProtectedPathGuard.EvaluatePath(modelPath), modelPath);
            if (hold.HasValue)
            {
                await RefuseForAProtectedPathAsync(bridge, requestId, transcript, hold.Value).ConfigureAwait(false);
                return;
            }

            // Any in-flight learn is awaited before the subsystem is planned and the assembly is
            // walked.
            await AwaitInFlightLearnAsync(bridge, requestId).ConfigureAwait(false);

            var subsystem = PlanSubsystem(swApp, uiTarget, extractor,
                DrawingModelIdOrDefault(envelope), DrawingStandardAnswerWire.AskingOf(envelope.Payload));

            // With no scope given, the batch covers all parts through AllParts(true).
            var batchScope = scope ?? Vellafen.Drawings.Planning.AssemblyBatchSelection.AllParts(true);
            SendDrawingProgress(bridge, requestId, DrawingSteps.ReadingComponents(Path.GetFileName(modelPath)));
            // The last argument is true only when the scope lists at least one part type.
            var found = Vellafen.Drawings.Execution.AssemblyComponentWalker.Walk(
                swApp, modelPath, batchScope.PartTypes.Count > 0);
            Logger.Info($"[Bridge] drawing-generate-batch: found {found.Summarize()}");
            SendDrawingProgress(bridge, requestId, DrawingSteps.FoundParts(found.UniquePartPaths.Count));
            LogDrawingDiagnostics(found.Diagnostics);

            // The pick basis is computed once and is used both for scoping and for recording the
            // unfinished batch below.
            var pickBasis = PartPickBasisFor(envelope, found);
            var prepared = AssemblyBatchScope.Of(modelPath, found, batchScope, pickBasis);

            // Warnings about unread types or components are sent before the refusal check, so they
            // reach the chat even when the batch is refused.
            if (prepared.TypesUnread is { } typesUnread)
                SayAsAWarning(bridge, requestId, transcript, typesUnread);
            if (prepared.ComponentsNotRead is { } componentsNotRead)
                SayAsAWarning(bridge, requestId, transcript, componentsNotRead);

            if (prepared.Refusal is { } refusal)
            {
                await ReplyToDrawingTurnAsync(bridge, requestId, transcript, refusal)
                    .ConfigureAwait(false);
                return;
            }

            var sources = SourcesOf(swApp, envelope);
            // For a path ending in Gearbox.SLDASM, model becomes "Gearbox".
            var model = System.IO.Path.GetFileNameWithoutExtension(modelPath);
            // The stored turn is built with WhenVellafensDrawingExists.Ask as its policy for
            // drawings that already exist.
            var stored = StoredDrawingTurnOf(envelope, request, WhenVellafensDrawingExists.Ask);

            var starting = await new Vellafen.AddIn.Core.Drawings.BatchStart(subsystem, sources,
                new ReplicaTurnPane(bridge, requestId, subsystem, _drawingSessions))
                .OfAsync(model, BatchToDraw.Every(prepared.Queue, prepared.ScopeNotes, prepared.Found),
                    batchScope, stored, PayloadFlag(envelope, "keepExisting"), ct).ConfigureAwait(false);

            switch (starting)
            {
                case BatchStarting.Answered answer:
                    await AnswerBatchAsync(bridge, requestId, transcript,
                        AssemblyBatchNotes.Around(answer.Answer, prepared.Notices, prepared.ScopeNotes))
                        .ConfigureAwait(false);
                    break;

                case BatchStarting.Asks ask:
                    // The pending consent records the caller's scope, not batchScope, so a null
                    // scope stays null there.
                    await AskToOverwriteBatchAsync(bridge, requestId, transcript,
                        PendingDrawingConsent.Overwrite.ForBatch(envelope, modelPath,
                            ask.Overwrites.Existing, request, scope),
                        ask.Overwrites.Question,
                        ask.Overwrites.Planned).ConfigureAwait(false);
                    break;

                case BatchStarting.Draws drawn:
                    // prepared.Start() runs only on this path, just before drafting. The answered
                    // and asking outcomes never start it.
                    prepared.Start();

                    var frame = new BatchFrame(model, prepared.Notices, drawn.Drawn.ScopeNotes, "assembly_batch", null)
                    {
                        Found = drawn.Drawn.Found
                    };
                    // The queue and Found come from the drawn result rather than from prepared.
                    // The last flag given to _unfinishedBatches.Started is true only when the
                    // envelope has no chat scope and the stored turn has no attachments.
                    await DraftTheBatchAsync(envelope, bridge, subsystem, sources, transcript,
                        request,
                        new BatchInProgress(new PartTypeBatch(drawn.Drawn.Queue), frame)
                        {
                            UnfinishedId = _unfinishedBatches.Started(modelPath, batchScope, request,
                                WordsOfTheRequest(envelope), pickBasis,
                                ChatScopeOf(envelope) == null && stored.Attached.Count == 0)
                        },
                        null,
                        ct).ConfigureAwait(false);
                    break;

                // Any other BatchStarting type fails loudly instead of being silently ignored.
                default:
                    throw new InvalidOperationException(
                        $"{starting.GetType().Name} is not a way a batch starts");
            }
        }
    }
}
