/*
 * Finds, activates and checks the SolidWorks document that a macro must run against, names
 * document types, and relays drawing-instruction and indexing-status messages to the WebView
 * bridge. It also runs one drawing chat turn from start to finish. A turn ensures its chat and
 * records the user's words, then does one of three things: resumes an unfinished batch, hands off
 * to the agent engine, or routes the prompt through the intent router and dispatches on the
 * intent. The SolidWorks app comes from the macro executor, and the feature-tree extractor and UI
 * target come from the context pipeline manager; drawing work stops early when any of these is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Vellafen.FeatureEngine.Context;

using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Handles all WebView2 bridge messages and routes them to the appropriate services.
/// Central message processing logic for the Vellafen AddIn.
/// </summary>
public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
{
    /// <summary>
    /// Tries the cheapest route to the target first, then falls back. For a component of an open
    /// assembly it activates the loaded component model. Next it activates an already-open document
    /// with the referenced path, and last it opens that path. Every candidate must pass
    /// TryConfirmActivatedTarget before it is returned. A target that needs no activation simply
    /// uses the current active document.
    /// </summary>
    private static TargetDocumentActivationResult ActivateExecutionTargetDocument(SolidWorks.Interop.sldworks.SldWorks swApp, MacroExecutionTarget target)
    {
        // Without the application nothing can be activated, so the caller gets a failure result
        // instead of an exception.
        if (swApp == null)
            return TargetDocumentActivationResult.Fail("SolidWorks application is not available.");

        SolidWorks.Interop.sldworks.IModelDoc2 document;
        TargetDocumentActivationResult result;
        if (target.RequiresTargetDocumentActivation)
        {
            // Component activation is only tried when the parent is an assembly and the target
            // names the component by id or by name; otherwise the lookup goes by path alone.
            if (target.ParentDocument != null && IsAssemblyDoc(target.ParentDocument)
                && (!string.IsNullOrWhiteSpace(target.ComponentPid) || !string.IsNullOrWhiteSpace(target.ComponentName)))
            {
                document = LiveDocumentResolver.TryActivateLoadedComponentModelDocument(
                    swApp, target.ParentDocument, target.ComponentPid, target.ComponentName, target.ReferencedDocumentPath, null);
                // A component model that activates but fails confirmation is not returned; control
                // falls through to the path-based lookup.
                if (document != null && TryConfirmActivatedTarget(swApp, target, document, out result))
                    return result;
            }

            document = LiveDocumentResolver.FindOpenDocumentByPath(swApp, target.ReferencedDocumentPath);
            if (document != null)
            {
                // If activation returns null, the found document is kept and still checked by
                // confirmation.
                document = LiveDocumentResolver.TryActivateDocument(swApp, document, null) ?? document;
                if (TryConfirmActivatedTarget(swApp, target, document, out result))
                    return result;
            }

            // Reached when no open document matched, or when the one found failed confirmation; an
            // open failure ends the attempt with the resolver's message for that path.
            var opened = LiveDocumentResolver.OpenOrActivateDocument(swApp, target.ReferencedDocumentPath, null);
            document = opened.Document;
            if (document == null)
                return TargetDocumentActivationResult.Fail(opened.FailureMessage(target.ReferencedDocumentPath));
        }
        else
        {
            // Without component activation, whatever document is active is taken as the target;
            // with none active there is nothing to run against.
            document = swApp.ActiveDoc as SolidWorks.Interop.sldworks.IModelDoc2;
            if (document == null)
                return TargetDocumentActivationResult.Fail("No active execution target document is available.");
        }

        // Every branch activates again before this common confirmation, so a document that was
        // opened but not brought forward still gets one more chance.
        document = LiveDocumentResolver.TryActivateDocument(swApp, document, null) ?? document;
        if (TryConfirmActivatedTarget(swApp, target, document, out result))
            return result;

        // The extra attempts by path are only made for component targets that carry a referenced
        // path; active-document targets fail straight away.
        if (target.RequiresTargetDocumentActivation && !string.IsNullOrWhiteSpace(target.ReferencedDocumentPath))
        {
            if (TryActivateTargetPath(swApp, target, target.ReferencedDocumentPath, ref document, out result))
                return result;
            if (TryOpenTargetPath(swApp, target, target.ReferencedDocumentPath, ref document, out result))
                return result;
        }

        return TargetDocumentActivationResult.Fail(BuildTargetActivationFailureMessage(target));
    }

    /// <summary>
    /// The message names the expected component path only when activation was required; otherwise
    /// that path plays no part.
    /// </summary>
    private static string BuildTargetActivationFailureMessage(MacroExecutionTarget target)
    {
        if (!target.RequiresTargetDocumentActivation)
            return "Target document activation failed. Expected the active document to match the resolved execution target.";
        return "Target document activation failed. Expected active component document: " + target.ReferencedDocumentPath;
    }

    /// <summary>
    /// Decides in up to three checks whether the active document is the expected one. A definite
    /// "different" from the document comparison fails at once. An undecided comparison falls back
    /// to path equivalence. A component target must, in addition, be active as a part document.
    /// </summary>
    private static bool IsExpectedExecutionDocumentActive(
        MacroExecutionTarget target,
        SolidWorks.Interop.sldworks.IModelDoc2 expectedTargetDocument,
        SolidWorks.Interop.sldworks.IModelDoc2 activeDocument)
    {
        if (expectedTargetDocument == null || activeDocument == null)
            return false;

        // AreSameDocument is tri-state: false means different, true means same, and null means it
        // could not tell, which leads to the path check below.
        var sameDocument = RunDocumentBinding.AreSameDocument(expectedTargetDocument, activeDocument);
        if (sameDocument == false)
            return false;

        if (!sameDocument.HasValue)
        {
            var expectedPath = SafeGetDocumentPath(expectedTargetDocument);
            var activePath = SafeGetDocumentPath(activeDocument);
            // A missing path on either side cannot prove equivalence, so an undecided comparison
            // without paths counts as not active.
            if (string.IsNullOrWhiteSpace(expectedPath) || string.IsNullOrWhiteSpace(activePath))
                return false;
            if (!AreEquivalentDocumentPaths(expectedPath, activePath))
                return false;
        }

        // A component target must end up as an active part document (SW doc type 1).
        if (target.RequiresTargetDocumentActivation
            && ComInteropHelpers.SwDocumentType(activeDocument).GetValueOrDefault() != 1)
            return false;

        return true;
    }

    private static bool AreEquivalentDocumentPaths(string leftPath, string rightPath) =>
        LiveDocumentResolver.PathsAreEquivalent(leftPath, rightPath);

    /// <summary>
    /// Resolves the component in three stages: by persistent id and name, then by scanning
    /// components for a matching referenced path, then, only when allowed, by the current
    /// selection. Returns null when every stage fails.
    /// </summary>
    private static ResolvedAssemblyComponent TryResolvePreferredComponentTarget(
        SolidWorks.Interop.sldworks.IModelDoc2 assemblyDoc,
        AgentActionTarget actionTarget,
        bool allowSelectionFallback)
    {
        var resolved = LiveDocumentResolver.ResolveComponent(assemblyDoc, actionTarget?.ComponentPid, actionTarget?.ComponentName, true);
        if (resolved != null)
            return resolved;

        if (!string.IsNullOrWhiteSpace(actionTarget?.ReferencedDocumentPath)
            && (assemblyDoc as SolidWorks.Interop.sldworks.IAssemblyDoc)?.GetComponents(false) is object[] components)
        {
            foreach (var item in components)
            {
                // Paths are compared as strings, ordinal and case-insensitive; a match is then
                // resolved again by its Name2, so the result has the same form as a name lookup.
                if (item is SolidWorks.Interop.sldworks.IComponent2 component
                    && string.Equals(LiveDocumentResolver.GetReferencedDocumentPath(component), actionTarget.ReferencedDocumentPath, StringComparison.OrdinalIgnoreCase))
                {
                    var byPath = LiveDocumentResolver.ResolveComponent(assemblyDoc, null, component.Name2, true);
                    // If the name lookup fails for this match, the scan goes on to later
                    // components with the same path.
                    if (byPath != null)
                        return byPath;
                }
            }
        }

        // When the caller disallows the selection fallback, a target that was named but not found
        // is never replaced by whatever happens to be selected.
        if (!allowSelectionFallback)
            return null;
        return LiveDocumentResolver.ResolveSelectedComponent(assemblyDoc);
    }

    private static string SafeGetDocumentTitle(SolidWorks.Interop.sldworks.IModelDoc2 document) =>
        LiveDocumentResolver.DocumentTitle(document);

    private static string SafeGetDocumentPath(SolidWorks.Interop.sldworks.IModelDoc2 document) =>
        LiveDocumentResolver.DocumentPath(document);

    private static string GuessDocumentTypeName(string filePath)
    {
        // The type is inferred from the file path alone; for example, a path the resolver judges
        // as type 2 gives "Assembly", and no guess gives "Unknown".
        var docType = LiveDocumentResolver.GuessSwDocumentType(filePath);
        if (!docType.HasValue)
            return "Unknown";
        // SW doc type: 1=Part, 2=Assembly, 3=Drawing
        return docType.Value switch
        {
            1 => "Part",
            2 => "Assembly",
            3 => "Drawing",
            _ => "Unknown",
        };
    }

    /// <summary>Gets the SolidWorks COM object from the macro executor, or null if not yet initialized.</summary>
    private SolidWorks.Interop.sldworks.SldWorks GetSldWorksFromExecutor() => _macroExecutor?.SolidWorksApp;

    /// <summary>Gets the current active document type via the SW thread.</summary>
    private string GetActiveDocumentType()
    {
        // Returns "Unknown" when the executor or app is missing, when the type code is not part,
        // assembly or drawing, or when any exception is thrown. It returns "None" only when no
        // document is active.
        try
        {
            if (_macroExecutor == null) return "Unknown";
            var swApp = _macroExecutor.SolidWorksApp;
            if (swApp == null) return "Unknown";
            // COM access is marshalled onto the SolidWorks thread; GetType here is the SolidWorks
            // document type call, returning an int code, not the .NET method.
            var docType = SolidWorksThread.Invoke(() =>
                (swApp.ActiveDoc as SolidWorks.Interop.sldworks.IModelDoc2)?.GetType());
            if (docType == null) return "None";
            // SW doc type: 1=Part, 2=Assembly, 3=Drawing
            return docType == (int)swDocumentTypes_e.swDocPART ? "Part" : docType == (int)swDocumentTypes_e.swDocASSEMBLY ? "Assembly" : docType == (int)swDocumentTypes_e.swDocDRAWING ? "Drawing" : "Unknown";
        }
        catch (Exception ex)
        {
            Utils.Logger.Error("Failed to get active document type", ex);
            return "Unknown";
        }
    }

    public void SetContextPipelineManager(ContextPipelineManager manager)
    {
        // Null is accepted and logged, which turns off indexing status and leaves the drawing work
        // without an extractor.
        _contextPipelineManager = manager;
        Utils.Logger.Info($"ContextPipelineManager set in BridgeMessageHandler (manager is null: {manager == null})");
    }

    private Task SendIndexingStatusWhenPipelineReadyAsync(IWebViewBridge bridge)
    {
        // Before the manager is set, no status is sent and the caller gets an already-completed
        // task.
        if (_contextPipelineManager == null)
        {
            Utils.Logger.Info("ContextPipelineManager is null, not sending indexing status");
            return Task.CompletedTask;
        }

        // The status name and message are read together at send time, so the UI sees the pipeline
        // state as it is at that moment.
        return bridge.SendAsync(new BridgeEnvelope
        {
            Type = "indexing-status",
            Payload = JObject.FromObject(new
            {
                status = ContextPipelineManager.StatusName(_contextPipelineManager.CurrentStatus),
                message = _contextPipelineManager.StatusMessage,
            }),
        });
    }

    private async Task HandleDrawingInstructionsLoadAsync(IWebViewBridge bridge, BridgeEnvelope envelope)
    {
        // Loading is not cancellable; the reply echoes the request id so the UI can match it to
        // its request.
        var loaded = await _drawingInstructions.LoadedAsync(envelope.RequestId, CancellationToken.None).ConfigureAwait(false);
        await bridge.SendAsync(loaded).ConfigureAwait(false);
    }

    private async Task HandleDrawingInstructionsSaveAsync(IWebViewBridge bridge, BridgeEnvelope envelope)
    {
        // A missing payload or "text" field saves an empty string instead of failing.
        var saved = await _drawingInstructions.SavedAsync(envelope.RequestId, envelope.Payload?["text"]?.ToString() ?? string.Empty).ConfigureAwait(false);
        await bridge.SendAsync(saved).ConfigureAwait(false);
    }

    /// <summary>
    /// A blank chat id asks for instructions with a null chat instruction, so no session lookup is
    /// made for it.
    /// </summary>
    private Task<DrawingInstructions> DrawingInstructionsForAsync(string chatId, CancellationToken ct) =>
        _drawingInstructions.ForChatAsync(string.IsNullOrWhiteSpace(chatId) ? null : _drawingSessions.InstructionOf(chatId), ct);

    /// <summary>
    /// The approval rule depends only on the payload's permissionTier string, read as null when
    /// absent.
    /// </summary>
    private static bool DrawingWorkNeedsApproval(BridgeEnvelope envelope) =>
        TurnExecutionPolicy.Drawings.RequiresApproval(envelope.Payload?["permissionTier"]?.ToString());

    private void RememberPartPickList(BridgeEnvelope envelope, IReadOnlyList<string> offeredParts) =>
        _drawingSessions.RememberPartPickList(DrawingTurnChat(envelope), offeredParts);

    /// <summary>
    /// The drawing turn writes its ensured chat id into the payload, so reaching here without one
    /// is an invariant break, and it throws.
    /// </summary>
    private static string DrawingTurnChat(BridgeEnvelope envelope)
    {
        var chatId = ChatOf(envelope);
        if (string.IsNullOrEmpty(chatId))
            throw new InvalidOperationException("A drawing turn runs in the chat its entry ensured.");
        return chatId;
    }

    /// <summary>
    /// Reuses the last offered part list only when every entry is still among the walk's unique
    /// part paths, compared case-insensitively. For example, a last list {A, B} against walk parts
    /// {A, B, C} returns {A, B}, while against {A, C} it returns null. A missing or empty list also
    /// returns null.
    /// </summary>
    private IReadOnlyList<string> PartPickBasisFor(BridgeEnvelope envelope, Vellafen.Drawings.Execution.AssemblyComponentWalker.WalkResult walk)
    {
        var lastPickList = _drawingSessions.LastPartPickList(DrawingTurnChat(envelope));
        if (lastPickList == null || lastPickList.Count <= 0)
            return null;

        var partPaths = new HashSet<string>(walk.UniquePartPaths, StringComparer.OrdinalIgnoreCase);
        return lastPickList.All(partPaths.Contains) ? lastPickList : null;
    }

    /// <summary>
    /// The turn runs inside RunDrawingTurnAsync, which receives the prompt text and the failure
    /// handler along with the turn body.
    /// </summary>
    private Task HandleDrawingChatAsync(BridgeEnvelope envelope, IWebViewBridge bridge) =>
        RunDrawingTurnAsync(bridge, envelope, TextOf(envelope), DrawingRequestFailure,
            ct => DrawingChatTurnAsync(envelope, bridge, ct));

    /// <summary>
    /// The order of steps matters here. The model and limit are resolved before the chat exists;
    /// the user's words are recorded before any refusal, so a refused turn is still kept. An
    /// unfinished batch is resumed before any routing. Every dispatch ends the turn with a return.
    /// </summary>
    private async Task DrawingChatTurnAsync(BridgeEnvelope envelope, IWebViewBridge bridge, CancellationToken ct)
    {
        var requestId = envelope.RequestId;
        TurnRecorder.Begin(requestId, "drawings");
        var preTurnLimit = await ResolveAndStampDrawingModelAsync(envelope, ct).ConfigureAwait(false);
        // The chat may be created here; everything after uses this id instead of the one the
        // payload arrived with.
        var turnChatId = await EnsureChatForTurnAsync(ChatOf(envelope), TextOf(envelope), requestId, bridge).ConfigureAwait(false);

        // Usage recorded anywhere in the turn, including nested hops, is attributed to this chat.
        using (UsageRequestContext.EnterChat(turnChatId))
        {
            // The ensured id is written back so helpers that read the chat from the envelope, such
            // as DrawingTurnChat, find it.
            if (envelope.Payload != null)
                envelope.Payload["chatId"] = turnChatId;

            var drawingPromptText = TextOf(envelope) ?? "";
            var transcript = GetDrawingTranscript(turnChatId);
            // The user's words join the transcript before routing, so the router and the handlers
            // below see them as the latest message.
            var request = transcript.Append("user", drawingPromptText);
            _drawingSessions.BindTurnToChat(requestId, turnChatId);
            ChatDocumentAssociations.Associate(turnChatId, _contextPipelineManager?.GetActiveDocHandle());

            // Blank prompts are not persisted, and neither are prompts in chats that CanPersistFor
            // rejects; the transcript above still holds them.
            if (!string.IsNullOrWhiteSpace(drawingPromptText) && CanPersistFor(turnChatId))
                await _chatPersistence.AppendMessageAsync(turnChatId, "user", drawingPromptText, null, null, null, null).ConfigureAwait(false);

            // The refusal check uses the limit resolved before the turn, and comes after
            // recording, so the user's message stays visible.
            if (await RefusedDrawingTurnAsync(bridge, requestId, turnChatId, preTurnLimit))
                return;

            var continued = _unfinishedBatches.Resume(envelope.Payload, _drawingSessions, turnChatId);
            // An open question is only taken when no batch resumes, so a resumed batch leaves any
            // pending question in place.
            var answered = continued == null ? _drawingSessions.TakeOpenQuestion(turnChatId) : null;
            // The request's words come from the resumed batch when there is one; otherwise the
            // session derives them, knowing whether this turn answers an open question.
            HoldTheWordsOfTheRequest(envelope, continued?.Words ?? _drawingSessions.WordsOfTheRequest(turnChatId, drawingPromptText, answered != null));

            // A turn that answers an open drawing question stays in Drawings; only a fresh,
            // non-resumed turn may be handed to another mode.
            if (answered != null)
            {
                Utils.Logger.Info("[Bridge] drawing-chat: the turn answers \"" + answered.Split('\n', 2, StringSplitOptions.None)[0].Trim() + "\", so Drawings routes it");
            }
            else if (continued == null
                && await HandedToTheOwningModeAsync(envelope, bridge, turnChatId, drawingPromptText, ct).ConfigureAwait(false))
            {
                return;
            }

            var swApp = GetSldWorksFromExecutor();
            var extractor = _contextPipelineManager?.GetFeatureTreeExtractor();
            var uiTarget = _contextPipelineManager?.GetUiInvokeTarget();
            // Drawing work needs the app, the extractor and the chat client together; any missing
            // one ends the turn with a localized error.
            if (swApp == null || extractor == null || _bedrockChatClient == null)
            {
                await SendDrawingErrorAsync(bridge, requestId, new LocalizedText("drawings.solidWorksRequired", DrawingsNeedSolidWorks, (JObject)null));
                return;
            }

            // A resumed batch skips setup and routing, and continues with its stored assembly,
            // request and selection.
            if (continued != null)
            {
                await HandleDrawingGenerateBatchAsync(envelope, bridge, swApp, extractor, uiTarget, transcript, continued.Assembly, ct, continued.Request, continued.Selection).ConfigureAwait(false);
                return;
            }

            TurnTargets.Remember(envelope.Payload, turnChatId, swApp, uiTarget);
            // Missing parts are reported against the turn's target model before any reference
            // package is built.
            TellTheMissingParts(bridge, envelope, swApp, TurnTargetModel(envelope, swApp, uiTarget), transcript);
            var references = BuildReferencePackage(envelope);

            // Both are disposed when the turn ends, whichever branch returns.
            using var attachedDrawings = AttachedDrawings.HeldFrom(references.Package);
            using var attachments = TurnAttachmentSetup.Of(references, attachedDrawings);

            // A blank prompt means the turn only sets up attachments. With the agent engine, setup
            // also runs now; the routed engine defers it until the intent is known.
            var continueAfterSetup = !string.IsNullOrWhiteSpace(drawingPromptText);
            if (!continueAfterSetup || Vellafen.Drawings.Agent.DrawingsEnginePolicy.Current() == Vellafen.Drawings.Agent.DrawingsEngine.Agent)
            {
                // A false result means setup ended the turn.
                if (!await SetUpTurnAttachmentsAsync(null, envelope, bridge, turnChatId, transcript, swApp, extractor, uiTarget, attachments, continueAfterSetup, ct).ConfigureAwait(false))
                    return;
                // A blank prompt that set something up stops here; a blank prompt with nothing to
                // set up goes on.
                if (!continueAfterSetup && attachments.AnyToSetUp)
                    return;
            }

            // The agent engine takes the whole turn with no pre-parsed request; the router below
            // is used only by the other engine.
            if (Vellafen.Drawings.Agent.DrawingsEnginePolicy.Current() == Vellafen.Drawings.Agent.DrawingsEngine.Agent)
            {
                await RunDrawingsAgentTurnAsync(envelope, bridge, _bedrockChatClient, swApp, extractor, uiTarget, turnChatId, transcript, Vellafen.Drawings.Contracts.DrawingRequest.None, ct).ConfigureAwait(false);
                return;
            }

            // The documents in front of the chat feed both the routing evidence and the chat
            // state, so the router and the handlers see the same drawing target.
            var inFront = DocumentsInFrontOf(swApp, turnChatId);
            var evidence = await new DrawingRoutingEvidenceReader(DrawingModel.Read, TryCreateDrawingSubsystem(swApp))
                .ReadAsync(inFront, ct).ConfigureAwait(false);
            var state = await BuildDrawingChatStateAsync(inFront, evidence, ct).ConfigureAwait(false);
            state.Instructions = (await DrawingInstructionsForAsync(turnChatId, ct).ConfigureAwait(false)).Block;
            state.ChatReferences = attachments.NamedWith(_drawingSessions.ScopeOf(turnChatId)?.ReferenceNames);
            state.StoredDrawing = await StoredDrawingOfTheTurnAsync(envelope, ct).ConfigureAwait(false);

            var router = new DrawingIntentRouter(_bedrockChatClient, DrawingModelSelector.ForIntentRouting(DrawingModelIdOrDefault(envelope)));
            var tokens = new DrawingTokenStream(bridge, requestId);

            using (UsageRequestContext.EnterDrawingHop("route"))
            {
                // Tokens stream to the UI only when no attachments await setup; otherwise the
                // streamed reply would precede the setup output.
                var routed = await router.RouteStreamingAsync(
                    drawingPromptText,
                    state,
                    transcript.RenderForPrompt(),
                    evidence.ModelPicture,
                    attachments.AnyToSetUp ? null : new Action<string>(tokens.Send),
                    ct).ConfigureAwait(false);
                // The decision is read against the held words of the request plus the chat's
                // instructions, not just this turn's prompt.
                var decision = routed.HeardIn(WordsOfTheRequest(envelope) + Environment.NewLine + state.Instructions);
                Utils.Logger.Info($"[Bridge] drawing-chat: intent={decision.Intent} fromModel={decision.FromModel} " +
                                  $"conf={decision.Confidence:0.##} text=\"{drawingPromptText}\"");

                // Setup runs after routing unless the intent reviews the attached drawings, which
                // are used as they are; a failed setup ends the turn.
                if (!attachedDrawings.AreReviewedIn(decision.Intent)
                    && !await SetUpTurnAttachmentsAsync(decision.Request, envelope, bridge, turnChatId, transcript, swApp, extractor, uiTarget, attachments, continueAfterSetup, ct).ConfigureAwait(false))
                    return;

                var chatInstruction = decision.ChatInstruction;
                // An instruction the router heard is stored on the chat, so later turns pick it up
                // through DrawingInstructionsForAsync.
                if (chatInstruction != null)
                    _drawingSessions.RememberInstruction(turnChatId, chatInstruction);

                switch (decision.Intent)
                {
                    case DrawingChatIntent.Greeting:
                    {
                        // The router's reply wins; the fixed greeting is only used when the router
                        // gives none.
                        var reply = decision.AssistantReply ?? "Hi! I'm VELLAFEN's drawing assistant. Open a part or assembly and ask me to generate a drawing, attach reference drawings (.SLDDRW or PDF) to learn your company standard, or ask me to adjust a drawing I've generated.";
                        transcript.Append("assistant", reply);
                        await SendDrawingResponseAsync(bridge, requestId, reply, (Vellafen.Drawings.Contracts.ReviewSheetOutcome)null);
                        return;
                    }
                    case DrawingChatIntent.Question:
                    {
                        // Without a router answer, the fallback is built from the active
                        // document's type and name.
                        var reply = decision.AssistantReply ?? DrawingAnswerFallback.ForState(state.ActiveDocType, state.ActiveDocName);
                        transcript.Append("assistant", reply);
                        await SendDrawingResponseAsync(bridge, requestId, reply, (Vellafen.Drawings.Contracts.ReviewSheetOutcome)null);
                        return;
                    }
                    case DrawingChatIntent.Clarify:
                    {
                        var question = decision.ClarificationQuestion ?? "What would you like on the drawing — the standard view set, or specific views/sheet size?";
                        // Part picking is only offered when the router asks for it and an assembly
                        // is active; otherwise the plain clarification question is asked.
                        if (decision.NeedsPartPick && Vellafen.Shared.VellafenDocTypes.Is(state.ActiveDocType, "Assembly"))
                        {
                            await HandleAssemblyPartPickClarifyAsync(envelope, bridge, swApp, uiTarget, transcript, decision.AssemblyScope, ct).ConfigureAwait(false);
                            return;
                        }
                        await AskTheUserAsync(bridge, requestId, turnChatId, transcript, question).ConfigureAwait(false);
                        return;
                    }
                    case DrawingChatIntent.ModelEdit:
                        // Model edits belong to another mode, so the turn sends a handoff instead
                        // of drawing anything.
                        await SendDrawingHandoffAsync(bridge, requestId, ModeOwnership.OwnerOf(RequestedWork.ModelChange)).ConfigureAwait(false);
                        return;
                    case DrawingChatIntent.StandardDetails:
                        await SendStandardDetailsAsync(bridge, requestId, transcript, ct).ConfigureAwait(false);
                        return;
                    case DrawingChatIntent.Modify:
                    {
                        var chatDrawing = inFront.Chat;
                        var drawingTarget = chatDrawing.Target;
                        // Refinement needs a found drawing; a session draft is refined as
                        // "user_refine", any other found drawing as "open_drawing_edit".
                        if (drawingTarget.Kind == DrawingTargetKind.Found)
                        {
                            await HandleDrawingRefineAsync(envelope, bridge, swApp, extractor, uiTarget, drawingPromptText,
                                drawingTarget.Path, drawingTarget.Plan, drawingTarget.CreatedViews, chatDrawing.ModelPath,
                                drawingTarget.IsSessionDraft ? "user_refine" : "open_drawing_edit", transcript, ct).ConfigureAwait(false);
                            return;
                        }
                        await ReplyToDrawingTurnAsync(bridge, requestId, transcript, DrawingTargetReplies.Untargeted(DrawingTurn.Edit, chatDrawing)).ConfigureAwait(false);
                        return;
                    }
                    case DrawingChatIntent.Document:
                        await AnswerTheDocumentRequestAsync(bridge, requestId, swApp, turnChatId, decision.DocumentAction, transcript).ConfigureAwait(false);
                        return;
                    case DrawingChatIntent.Review:
                    {
                        // Attached drawings are reviewed ahead of any drawing in front of the
                        // chat.
                        if (attachedDrawings.AreReviewedIn(decision.Intent))
                        {
                            await HandleAttachedDrawingReviewAsync(envelope, bridge, swApp, extractor, uiTarget, attachedDrawings, transcript, ct).ConfigureAwait(false);
                            return;
                        }
                        var chatDrawing = inFront.Chat;
                        var drawingTarget = chatDrawing.Target;
                        if (drawingTarget.Kind == DrawingTargetKind.Found)
                        {
                            await HandleDrawingReviewAsync(envelope, bridge, swApp, extractor, uiTarget, drawingTarget.Path, drawingTarget.Plan, drawingTarget.CreatedViews, transcript, ct).ConfigureAwait(false);
                            return;
                        }
                        await ReplyToDrawingTurnAsync(bridge, requestId, transcript, DrawingTargetReplies.Untargeted(DrawingTurn.Review, chatDrawing)).ConfigureAwait(false);
                        return;
                    }
                    case DrawingChatIntent.Learn:
                        await HandleLearnIntentWithoutFilesAsync(bridge, requestId, transcript).ConfigureAwait(false);
                        return;
                    case DrawingChatIntent.Reconstruct:
                        await HandleDrawingReconstructAsync(envelope, bridge, swApp, uiTarget, inFront.Chat, transcript, ct).ConfigureAwait(false);
                        return;
                    case DrawingChatIntent.PlanOnly:
                        await HandleDrawingPlanAsync(envelope, bridge, swApp, extractor, uiTarget, transcript, ct, decision.Request).ConfigureAwait(false);
                        return;
                    case DrawingChatIntent.FolderBatch:
                        await HandleDrawingGenerateFolderBatchAsync(envelope, bridge, swApp, extractor, uiTarget, transcript, ct, decision.FolderBatch, decision.Request).ConfigureAwait(false);
                        return;
                    case DrawingChatIntent.GenerateBatch:
                    {
                        var namedParts = TurnTargets.ForNamedParts(envelope.Payload, turnChatId, swApp, uiTarget, decision.AssemblyScope);
                        // Named parts in an assembly that is not open cannot be walked, so the
                        // user is told which assembly to open.
                        if (namedParts is Vellafen.Drawings.Planning.NamedPartsTarget.OpenTheAssembly closedAssembly)
                        {
                            await ReplyToDrawingTurnAsync(bridge, requestId, transcript, DrawingTargetReplies.NamedPartsAssemblyClosed(closedAssembly.AssemblyPath)).ConfigureAwait(false);
                            return;
                        }
                        var modelToDraw = namedParts.ModelToDraw;
                        // When a batch over an assembly would draw every part without the request
                        // choosing them, the scope is asked first.
                        if (AssemblyScopeGate.Asks(decision, DrawingDocumentKind.IsAssembly(modelToDraw), drawingPromptText, answered != null))
                        {
                            Utils.Logger.Info("[Bridge] drawing-chat: the batch would draw every part, but the request never chose the parts, so the scope is asked");
                            await AskTheUserAsync(bridge, requestId, turnChatId, transcript, AssemblyScopeGate.Asked).ConfigureAwait(false);
                            return;
                        }
                        await HandleDrawingGenerateBatchAsync(envelope, bridge, swApp, extractor, uiTarget, transcript, modelToDraw, ct, decision.Request, decision.AssemblyScope).ConfigureAwait(false);
                        return;
                    }
                    default:
                        // Any other intent generates a single drawing of the turn's target model
                        // with the router's parsed request.
                        await HandleDrawingGenerateAsync(envelope, bridge, swApp, extractor, uiTarget, transcript, TurnTargetModel(envelope, swApp, uiTarget), ct, decision.Request).ConfigureAwait(false);
                        return;
                }
            }
        }
    }
}
