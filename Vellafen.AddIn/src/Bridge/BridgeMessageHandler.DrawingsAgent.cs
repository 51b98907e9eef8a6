using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Utils;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Vellafen.ContextPipeline;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Session;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using Xarial.XCad.SolidWorks;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Core.Usage;
using System.ComponentModel;
using System.Net.Http;
using Microsoft.Win32;
using System.Security.Cryptography;
using Vellafen.AddIn.Core.Telemetry;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Hosts the drawings agent's side effects. The loop loads models, drives SolidWorks, asks questions
/// and reports progress only through this; the pipeline's wiring stays here.
/// </summary>
public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
{
    /// <summary>If another mode owns this turn, say so and report true.</summary>
    private async Task<bool> HandedToTheOwningModeAsync(BridgeEnvelope envelope, IWebViewBridge bridge, string chatId, string text, CancellationToken ct)
    {
        var reading = await ReadTheRequestAsync(chatId, PromptSanitizer.SanitizeUserRequest(text, 24000), envelope.Payload, ct).ConfigureAwait(false);
        var documentType = GetActiveDocumentType();
        var inHand = DrawingSource.InHand(documentType, envelope.Payload);
        // A model-change request also counts as having a drawing in hand when a stored drawing
        // already references the turn's target model, so routing does not hand it away just
        // because no drawing is open.
        inHand = inHand || (reading.Work == RequestedWork.ModelChange && await StoredDrawingOfTheTurnAsync(envelope, ct).ConfigureAwait(false) != null);
        var owner = OwningModeElsewhere("drawings", reading, documentType, drawingInHand: inHand);
        if (owner is null) return false;
        await SendDrawingHandoffAsync(bridge, envelope.RequestId, owner).ConfigureAwait(false);
        return true;
    }

    /// <summary>The stored drawing that references the turn's target model, null when there is none.</summary>
    private async Task<string> StoredDrawingOfTheTurnAsync(BridgeEnvelope envelope, CancellationToken ct)
    {
        var swApp = GetSldWorksFromExecutor();
        var reference = swApp == null ? null : TurnTargetModel(envelope, swApp, _contextPipelineManager?.GetUiInvokeTarget());
        return reference is { Length: > 0 } ? await SourcesOf(swApp, envelope).ReferenceFileAsync(reference, ct).ConfigureAwait(false) : null;
    }

    /// <summary>Remember the question in the chat and ask it in the pane.</summary>
    private Task AskTheUserAsync(IWebViewBridge bridge, string requestId, string chatId, DrawingChatTranscript transcript, string question)
    {
        // The question is recorded in the session and transcript before it is sent, so the wait
        // keeps both facts even if the send fails or the turn returns first.
        RememberTheQuestion(chatId, transcript, question);
        return SendDrawingResponseAsync(bridge, requestId, question);
    }

    /// <summary>Remember the question's transcript form and ask it localized in the pane.</summary>
    private Task AskTheUserAsync(IWebViewBridge bridge, string requestId, string chatId, DrawingChatTranscript transcript, LocalizedText question)
    {
        RememberTheQuestion(chatId, transcript, question.Transcript);
        return SendDrawingResponseAsync(bridge, requestId, question);
    }

    /// <summary>The two facts a wait has to keep once its turn returns, the transcript and that the question reached the user.</summary>
    private void RememberTheQuestion(string chatId, DrawingChatTranscript transcript, string question)
    {
        // Marks the chat's session as having asked, which the next turn reads to treat the reply
        // as an answer.
        _drawingSessions.AskedTheUser(chatId, question);
        transcript.Append("assistant", question);
    }

    /// <summary>The visit's model route and usage, the drawing family's license floor for it, and the choice stamped on the envelope.</summary>
    private async Task<UsageLimitInfo> ResolveAndStampDrawingModelAsync(BridgeEnvelope envelope, CancellationToken ct)
    {
        // With no payload there is nothing to stamp, and a null usage result flows on to the gate.
        if (envelope.Payload == null) return null;
        var picked = TurnModelTier.ModelIdFrom(envelope.Payload);
        var info = await GetUsageLimitAsync(UsageReadBudget.ColdReplicaTolerant, ct).ConfigureAwait(false);
        // Cancellation is checked after the usage read so a cancelled turn never stamps a model on
        // the envelope.
        ct.ThrowIfCancellationRequested();
        // The stamped model id overwrites whatever the pane picked; later readers of the payload
        // see the plan-resolved choice.
        envelope.Payload["modelId"] = DrawingModelSelector.Resolve(picked, info?.Plan);
        return info;
    }

    /// <summary>Report the usage that stopped this drawing turn; true when it did. A real cap, an account the backend did not confirm, or the visit's model behind the license.</summary>
    private Task<bool> RefusedDrawingTurnAsync(IWebViewBridge bridge, string requestId, string chatId, UsageLimitInfo info)
    {
        // Exactly one of the three senders runs when the gate refuses; the result is true only
        // then.
        return DrawingTurnGate.RefuseAsync(info,
            sayOverLimit: () => SendLimitReachedAsync(bridge, requestId, chatId, info),
            sayNotEntitled: () => SendModeUpgradeAsync(bridge, requestId, chatId, "drawings"),
            sayUnconfirmed: () => SendAccountUnconfirmedAsync(bridge, requestId, chatId));
    }

    /// <summary>The drawing turn's tier, the generative default where the visit named none.</summary>
    internal static string DrawingModelIdOrDefault(BridgeEnvelope envelope) =>
        DrawingModelSelector.Resolve(TurnModelTier.ModelIdFrom(envelope?.Payload), null);

    /// <summary>The chat's transcript.</summary>
    private DrawingChatTranscript GetDrawingTranscript(string chatId)
    {
        return _drawingSessions.TranscriptFor(chatId);
    }

    /// <summary>The pane's drawing chat state: the draft, the learned standard, a learn run in flight, the active document and the routing facts.</summary>
    private async Task<DrawingChatState> BuildDrawingChatStateAsync(DocumentsInFront inFront, DrawingRoutingEvidence evidence, CancellationToken ct)
    {
        // A learn run counts as in flight only under the current account lease, so a run from
        // another account does not show here.
        var learnInFlight = _learnRuns.Of(_accountTenure.Lease()) != null;
        var (read, standardJson) = await ActiveStandard.ReadAsync(ct).ConfigureAwait(false);
        return new DrawingChatState
        {
            SessionDraft = inFront.Chat.Draft,
            HasLearnedStandard = read,
            LearnRunInFlight = learnInFlight,
            ActiveDocType = inFront.Active.Kind,
            ActiveDocName = inFront.Active.Name,
            StandardSummary = LearnedStandardSummary(standardJson),
            ModelFacts = evidence.ModelFacts,
            DrawingFacts = evidence.DrawingFacts
        };
    }

    /// <summary>The ready line the pane shows for a stored standard, null when it carries none.</summary>
    private static string LearnedStandardSummary(string standardJson) =>
        ActiveDrawingStandardCache.Parse(standardJson) is { } standard && !string.IsNullOrWhiteSpace(standard.MarkdownSummary) ? standard.MarkdownSummary : null;

    /// <summary>Find, place and caption the views against the standard already on hand.</summary>
    private DrawingPlanSubsystem PlanSubsystem(ISldWorks swApp, ISynchronizeInvoke uiTarget, FeatureTreeExtractor extractor, string modelId, DrawingStandardAsking asking)
    {
        // The family defaults always replace whatever defaults the caller's asking carried.
        return new DrawingPlanSubsystem(swApp, uiTarget, extractor, Standards(), _drawingUndo, _bedrockChatClient, modelId)
        {
            Asking = asking with { Defaults = _drawingDefaults.Family },
            Conventions = EditConventionsAsync
        };
    }

    /// <summary>The same subsystem for a drawing that already exists, without a model turn client.</summary>
    private DrawingPlanSubsystem DrawingSubsystem(ISldWorks swApp, ISynchronizeInvoke uiTarget, FeatureTreeExtractor extractor)
    {
        // Built without a model id or chat client, so this subsystem serves existing drawings, not
        // new plans.
        return new DrawingPlanSubsystem(swApp, uiTarget, extractor, Standards(), _drawingUndo)
        {
            Conventions = EditConventionsAsync
        };
    }

    /// <summary>What a new edit on the active window writes into: the learned standard and its dating.</summary>
    private async Task<EditConventions> EditConventionsAsync(CancellationToken ct)
    {
        var standard = await ActiveStandard.ReadObjectAsync(ct).ConfigureAwait(false);
        // The dating always comes from the same standard read, so conventions and dating never
        // disagree.
        return EditConventions.Of(standard) with { Dating = DrawingDating.Under(standard) };
    }

    private IDrawingSubsystem TryCreateDrawingSubsystem(ISldWorks swApp)
    {
        var extractor = _contextPipelineManager?.GetFeatureTreeExtractor();
        // Without a feature tree extractor no drawing subsystem can be built, and callers get
        // null.
        if (extractor == null) return null;

        return DrawingSubsystem(swApp, _contextPipelineManager?.GetUiInvokeTarget(), extractor);
    }

    /// <summary>What the turn's authority is, by what it asked for; the envelope stays the only reader of the wire's payload.</summary>
    private static DrawingsTurnAuthority DrawingsAuthorityOf(BridgeEnvelope envelope) =>
        DrawingWorkNeedsApproval(envelope) ? DrawingsTurnAuthority.ReadsUntilApproved : DrawingsTurnAuthority.Writes;

    /// <summary>Announce a step in the drawing's own words, so the progress rows never parse what the loop says. A step with no pane row throws.</summary>
    private static void SendDrawingsAgentProgress(IWebViewBridge bridge, string requestId, DrawingsTurnProgress progress)
    {
        // Every turn step must map to a pane row; a new step value throws here until it is given
        // one.
        var step = progress.Step switch
        {
            DrawingsTurnStep.Reading => DrawingSteps.ReadingDrawing,
            DrawingsTurnStep.Running => DrawingSteps.RunningOperations(progress.Operations),
            DrawingsTurnStep.Checking => DrawingSteps.CheckingResult,
            _ => throw new ArgumentOutOfRangeException(nameof(progress), progress.Step, "a drawings turn step with no pane row")
        };
        SendDrawingProgress(bridge, requestId, step);
    }

    private static string ChangesReached(int changes)
    {
        // One change reads "1 change reached…", every other count, zero included, reads "changes".
        return $"{changes} {(changes == 1 ? "change" : "changes")} reached the drawing before the turn stopped; check it before asking again.";
    }

    /// <summary>Record and show how many changes reached the drawing before the turn stopped.</summary>
    private static async Task ChangesReachedAsync(IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript, int changes)
    {
        // The transcript keeps the English line while the pane gets the localized key with the
        // count, so both carry the same number.
        transcript.Append("assistant", ChangesReached(changes));
        await SendDrawingStepAsync(bridge, requestId,
                new LocalizedText("drawings.changesReachedDrawing", ChangesReached(changes), LocalizedPayload.Count(changes)))
            .ConfigureAwait(false);
    }

    /// <summary>Say the agent's ending in the chat: an answer, a choice to ask, a stop after changes, or a failure as a local message.</summary>
    private async Task AnswerDrawingsAgentTurnAsync(BridgeEnvelope envelope, IWebViewBridge bridge, DrawingChatTranscript transcript, DrawingsAgentOutcome outcome, int changes, ReviewSheetOutcome review)
    {
        var requestId = envelope.RequestId;
        switch (outcome.Ending)
        {
            case DrawingsAgentEnding.Answered:
                if (outcome.Answer is { } answered)
                {
                    transcript.Append("assistant", answered);
                    AgentTraceContext.Current?.SetResultSummary(answered);
                    await SendDrawingResponseAsync(bridge, requestId, answered, review).ConfigureAwait(false);
                    return;
                }
                // An Answered ending with no answer text falls through to the generic failure
                // below instead of sending an empty reply.
                break;

            case DrawingsAgentEnding.NeedsChoice:
                if (outcome.Choice is { } unanswered)
                {
                    await AskDrawingsChoiceAsync(envelope, bridge, transcript, unanswered).ConfigureAwait(false);
                    return;
                }
                // A NeedsChoice ending without a choice also falls through to the generic failure,
                // so the pane is never left waiting on a question that was not asked.
                break;

            case DrawingsAgentEnding.Cancelled:
                if (changes > 0)
                {
                    await StoppedAfterChangesAsync(bridge, requestId, transcript, changes, null).ConfigureAwait(false);
                }
                // The cancellation is rethrown even after reporting applied changes, so callers
                // still see the turn as cancelled rather than answered.
                throw new OperationCanceledException();

            case DrawingsAgentEnding.ModelFailed:
                if (outcome.ModelFailure is { UsageLimit: { } quota })
                {
                    // A cap can still strike after applied steps, so say what reached the drawing first.
                    if (changes > 0)
                    {
                        await ChangesReachedAsync(bridge, requestId, transcript, changes).ConfigureAwait(false);
                    }
                    // The usage cap surfaces as an exception after the count is recorded; the
                    // caller's limit handling, not this method, tells the user about the cap.
                    throw new UsageLimitException(quota);
                }

                if (outcome.ModelFailure is { } modelFailed)
                {
                    // A failure with no refusal of its own and no failure text falls back to the
                    // "unknown" transport refusal, so a message and host code always exist.
                    var refusal = modelFailed.Refusal ?? TransportFailure.RefusalFor(modelFailed.Failure ?? "unknown");
                    await DrawingsAgentFailedAsync(bridge, requestId, transcript, refusal.HostCode, refusal.Transcript, changes).ConfigureAwait(false);
                    return;
                }
                break;
        }

        // No answer rode out with the endings above; say why so no turn stops silently.
        await DrawingsAgentFailedAsync(bridge, requestId, transcript,
            "drawings.requestFailed",
            DrawingRoutingFailure.Describe(outcome.Rounds.LastOrDefault()?.StopReason),
            changes).ConfigureAwait(false);
    }

    /// <summary>Describe a turn that failed, keeping anything applied.</summary>
    private async Task DrawingsAgentFailedAsync(IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript, string code, string reason, int changes)
    {
        // Once anything reached the drawing, the stop message with the change count replaces the
        // plain error, so the user is told to check the drawing first.
        if (changes > 0)
        {
            await StoppedAfterChangesAsync(bridge, requestId, transcript, changes, reason).ConfigureAwait(false);
            return;
        }
        Logger.Warn("[DrawingsAgent] turn " + requestId + " failed: " + reason);
        transcript.Append("assistant", reason);
        await SendDrawingErrorAsync(bridge, requestId, new LocalizedText(code, reason, LocalizedPayload.Detail(reason))).ConfigureAwait(false);
    }

    /// <summary>Put the count into the transcript before the final message travels.</summary>
    private async Task StoppedAfterChangesAsync(IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript, int changes, string cause)
    {
        var line = ChangesReached(changes);
        // With a cause of "timed out" and 2 changes, the line reads "2 changes reached the drawing
        // before the turn stopped; check it before asking again. timed out".
        var message = cause == null ? line : line + " " + cause;
        Logger.Warn($"[DrawingsAgent] turn {requestId} stopped after {changes} change(s) reached the drawing: {cause ?? "stopped"}");
        transcript.Append("assistant", message);
        var payload = LocalizedPayload.Count(changes);
        // The cause rides as a detail beside the count only when one exists; a bare cancellation
        // sends the count alone.
        if (cause != null) payload["detail"] = cause;
        await SendDrawingErrorAsync(bridge, requestId, new LocalizedText("drawings.changesReachedDrawing", message, payload)).ConfigureAwait(false);
    }

    /// <summary>Ask the closed choice the loop settled on: overwrite a drawing, save the assembly, or pick a standard.</summary>
    private async Task AskDrawingsChoiceAsync(BridgeEnvelope envelope, IWebViewBridge bridge, DrawingChatTranscript transcript, DrawingsTurnChoice choice)
    {
        var requestId = envelope.RequestId;
        switch (choice)
        {
            case DrawingsTurnChoice.ConfirmOverwrite { Resume: var valid, Message: var explanation }:
                // The count of questions already asked in this resume state is passed along with
                // the overwrite question.
                await AskToOverwriteAsync(bridge, requestId, transcript, valid, explanation, valid.Asked.Count).ConfigureAwait(false);
                break;

            case DrawingsTurnChoice.ConfirmAssemblySave { Resume: var valid }:
                await AskToSaveTheAssemblyAsync(bridge, requestId, transcript, valid).ConfigureAwait(false);
                break;

            case DrawingsTurnChoice.PickStandard { Resume: var valid, Message: var explanation }:
                await ParkOnStandardAskAsync(bridge, transcript, valid, explanation).ConfigureAwait(false);
                break;

            default:
                // Any choice type the pane has no prompt for throws instead of leaving the turn
                // unanswered.
                throw new InvalidOperationException(choice.GetType().Name + " is not a choice the pane can ask");
        }
    }

    string IDrawingsAgentBridge.TargetModel(DrawingsAgentCall call) => TurnTargetModel(call.Envelope, call.SwApp, call.UiTarget);

    private IDrawingSubsystem AgentPlanSubsystem(DrawingsAgentCall call) =>
        PlanSubsystem(call.SwApp, call.UiTarget, call.Extractor, call.ModelId, DrawingStandardAsking.OnATurn);

    /// <summary>Plan the drawing for the agent's turn.</summary>
    async Task<DrawingPlanning> IDrawingsAgentBridge.PlanAsync(DrawingsAgentCall call, string modelPath, DrawingRequest request, ReplicaMiss miss, CancellationToken ct)
    {
        // A learn run still in flight finishes first, so the agent plans against the standard it writes.
        await AwaitInFlightLearnAsync(call.Bridge, call.Envelope.RequestId).ConfigureAwait(false);

        var subsystem = AgentPlanSubsystem(call);
        var plan = await subsystem.PlanAsync(modelPath, ProgressTo(call.Bridge, call.Envelope.RequestId), request, ct,
            drawnBy: await SignedInDrawnByAsync().ConfigureAwait(false), chatScope: ChatScopeOf(call.Envelope)).ConfigureAwait(false);

        // Tells the user which standard the plan used, noting a recreate request or a replica
        // miss.
        SayDrawingLines(call.Bridge, call.Envelope.RequestId, GetDrawingTranscript(DrawingTurnChat(call.Envelope)),
            StandardUseLine.For(plan.StandardUse, AskedToRecreate(call.Envelope, request), miss));
        return new DrawingPlanning(subsystem, plan);
    }

    Task<DrawingExecution> IDrawingsAgentBridge.ExecuteAsync(DrawingsAgentCall call, IDrawingSubsystem subsystem, GeneratedSlot.Write slot, DrawingPlan plan, AssemblySaveAnswer assemblySave, string noticePrefix, CancellationToken ct) =>
        ExecutePlanCoreAsync(call.Bridge, call.Envelope.RequestId, subsystem, slot, plan, assemblySave, TurnModelTier.ModelIdFrom(call.Envelope.Payload),
            noticePrefix, GetDrawingTranscript(DrawingTurnChat(call.Envelope)), "agent_create", false, call.Envelope, ct);

    /// <summary>Review the open drawing in place; the answer and its precedents go back to the agent with the outcome.</summary>
    async Task<DrawingReview> IDrawingsAgentBridge.ReviewAsync(DrawingsAgentCall call, string drawingPath, CancellationToken ct)
    {
        var subsystem = DrawingSubsystem(call.SwApp, call.UiTarget, call.Extractor);
        var chat = call.Chat.Target;
        // The chat's own plan and created views go to the review only when the reviewed file is
        // the chat's drawing; any other drawing is reviewed without them.
        var isThisDrawing = DocumentPath.Same(chat.Path, drawingPath);
        var result = await ReviewOpenDrawingAsync(call.Envelope, call.Bridge, call.SwApp, call.Extractor, call.UiTarget, subsystem, drawingPath,
            isThisDrawing ? chat.Plan : null, isThisDrawing ? chat.CreatedViews : null, ct).ConfigureAwait(false);
        return new DrawingReview(DrawingsToolAnswer.Of(DrawingReviewTranscript.Of(Path.GetFileName(drawingPath), result.Answer, result.Precedent)), result.Answer.Outcome);
    }

    /// <summary>The company standard's rules; null when there is no standard, so the agent works from what the drawing shows.</summary>
    async Task<StandardRuleSet> IDrawingsAgentBridge.RulesAsync(CancellationToken ct)
    {
        var standard = await ActiveStandard.ReadObjectAsync(ct).ConfigureAwait(false);
        // Rules come from the standard's id; with no stored standard the agent gets null and works
        // from the drawing alone.
        return standard != null
            ? await Standards().ReadRuleSetAsync(standard.StandardId, ct).ConfigureAwait(false)
            : null;
    }

    /// <summary>Answer a save or close request about the chat's drawing, or say the action was unclear.</summary>
    private async Task AnswerTheDocumentRequestAsync(IWebViewBridge bridge, string requestId, ISldWorks swApp, string chatId, DrawingDocumentAction? action, DrawingChatTranscript transcript)
    {
        // A missing action never touches the document and answers that the request was unclear.
        var result = action is { } intended ? DocumentRequestDone(swApp, chatId, intended) : DrawingDocumentAnswers.ActionUnclear;
        transcript.Append("assistant", result.Transcript);
        await SendDrawingResponseAsync(bridge, requestId, result).ConfigureAwait(false);
    }

    /// <summary>Run the chat drawing's save or close within the bounded window on the SolidWorks thread.</summary>
    private LocalizedText DocumentRequestDone(ISldWorks swApp, string chatId, DrawingDocumentAction action)
    {
        var drawing = ChatDrawingOf(swApp, chatId);
        // Only a chat with a drawing target runs the save or close; otherwise the answer explains
        // the drawing could not be reached from the draft.
        return drawing.Target.Kind != DrawingTargetKind.None
            ? DrawingHostCall.RunWithin(SolidWorksThread, "saving or closing the drawing in front", DocumentRequestBudget,
                () => DrawingDocumentLifecycle.Answer(swApp, drawing.Target, action, new InPlaceSave(DrawingWriterLocation.ForThisAddIn())))
            : DrawingDocumentLifecycle.Unreached(drawing.Draft);
    }
}
