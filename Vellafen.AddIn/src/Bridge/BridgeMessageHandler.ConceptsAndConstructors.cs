using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.Bedrock;
using SwDocument = SolidWorks.Interop.sldworks.ModelDoc2;
using Microsoft.Extensions.Logging;
using Vellafen.Drawings;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Session;
using Vellafen.Shared;
using Vellafen.FeatureEngine;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.AddIn.Core.Governance;
using Vellafen.AddIn.Core.Version;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.AddIn.Utils;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SolidWorks.Interop.sldworks;
using Xarial.XCad.SolidWorks;

namespace Vellafen.AddIn.Core.Bridge;

public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
{
    private UserAccountSettings _accountSettings = new();
    // The model level the active plan runs at. A refresh that brings a blank
    // tier or plan keeps the value the last good read carried.
    private SessionModelLevel _sessionLevel = SessionModelLevel.Unknown;
    private int _apiTargetYearForAgentMacro = SolidWorksApiTargetYearResolver.DefaultYear;
    private readonly AccountTenure _accountTenure = new(() => UserAuthService.CurrentSub);
    private readonly ConceptSetMemory _conceptSets = new();
    internal readonly ConcurrentDictionary<string, byte> _conceptSelectionHandoffs =
        new(StringComparer.Ordinal);
    private readonly ChatTitling _titling = new();
    private readonly PluginUpdateService _pluginUpdateService = new();
    private readonly ChatPersistenceService _chatPersistence = new();
    private readonly AttachmentChunkReassembler _attachmentChunkReassembler = new();
    private readonly Vellafen.AddIn.Core.Drawings.TextSettingCache _companyRules =
        new(new Vellafen.AddIn.Core.Drawings.TextSettingClient(TextSettingWire.CompanyRules));
    private readonly Vellafen.AddIn.Core.Drawings.DrawingInstructionsSetting _drawingInstructions =
        new(new Vellafen.AddIn.Core.Drawings.TextSettingCache(
            new Vellafen.AddIn.Core.Drawings.TextSettingClient(TextSettingWire.DrawingInstructions)));
    private readonly Vellafen.AddIn.Core.Drawings.PickedDrawingDefaults _drawingDefaults =
        Vellafen.AddIn.Core.Drawings.PickedDrawingDefaults.ForThisUser();

    // requestId → cancellation source.
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _requestCancellations
        = new(StringComparer.Ordinal);
    private readonly DrawingChatSessions _drawingSessions = new();
    private readonly UnfinishedBatches _unfinishedBatches = UnfinishedBatches.OfThisSession;
    private readonly AgentDrawingUndo _drawingUndo = new();
    private readonly PendingReferencePlan _referencePlan = new();
    private readonly KeptReferencePick _keptPick = new();
    private readonly PendingDrawingConsents _drawingConsents = new();
    private readonly PendingDrawingStandardAsks _pendingStandardAsks = new();
    private readonly ConcurrentDictionary<string, string> _referenceFilePaths
        = new(StringComparer.Ordinal);
    private readonly StandardLearnRuns _learnRuns = new();
    private readonly ConcurrentDictionary<string, InflightChatRequest> _inflightByRequestId
        = new(StringComparer.Ordinal);

    private readonly PaneCheckpoint _paneCheckpoint = new();

    private async Task<bool> PersistAssistantTurnAsync(
        string chatId,
        string requestId,
        string text,
            string? terminalType = null,
            JObject? terminalPayload = null,
            string? traceId = null,
            bool? verified = null)
        => await WriteAssistantTurnAsync(chatId, requestId,
            HostFindingWire.Carrying(
                TurnOutcome.OfTheTerminal(text, string.Equals(terminalType, "request-cancelled",
                    StringComparison.Ordinal), verified),
                terminalPayload),
            TakeTheRunRecord(chatId, requestId, terminalType, terminalPayload), traceId, verified)
            .ConfigureAwait(false);

    /// <summary>
    /// Writes a gate's chosen option as the assistant turn — the
    /// options list already rendered the question on the screen, and
    /// the answer settles it, so this is the settled exchange with no
    /// terminal carried.
    /// </summary>
    private async Task<bool> RecordGateDecisionAsync(
        string chatId, string requestId, string text, string terminalType, JObject terminalPayload)
    {
        // Only an explicit false counts as moved past. A missing pipeline gives null and still
        // records the decision.
        if (_contextPipelineManager?.AgentSessionManager.GateIsOpenFor(chatId, requestId) == false)
        {
            // The run record is discarded rather than left for a later turn under the same request
            // id to take.
            TurnRecorder.Discard(requestId);
            Logger.Info($"[Chat] chat {chatId} has moved past request {requestId}; its gate decision changes nothing.");
            return false;
        }
        await WriteAssistantTurnAsync(chatId, requestId, TurnOutcome.Decision(text),
            TakeTheRunRecord(chatId, requestId, terminalType, terminalPayload),
            traceId: null, verified: null).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The single writer for terminal-stamped turns. Sends the terminal, then
    /// writes the transcript on the assistant turn of the same exchange.
    /// </summary>
    private async Task SendTerminalAndPersistAsync(
            IWebViewBridge bridge,
            BridgeEnvelope terminal,
            string chatId,
        string text,
        string? traceId = null,
        bool? verified = null)
    {
        // The run record is taken before the terminal leaves.
        var terminalRun = TakeTheRunRecord(chatId, terminal.RequestId, terminal.Type, terminal.Payload);
        await bridge.SendAsync(terminal).ConfigureAwait(false);
        await WriteAssistantTurnAsync(chatId, terminal.RequestId,
            HostFindingWire.Carrying(
                TurnOutcome.OfTheTerminal(text, stopped: false, verified),
                terminal.Payload),
            terminalRun, traceId, verified).ConfigureAwait(false);
    }

    /// <summary>
    /// The transcript-bound run record of terminal-stamped turns, skipped when
    /// the chat cannot be persisted at this point. Discarded instead of left to
    /// be taken by an unrelated turn that later runs under the same request id.
    /// </summary>
    private static JObject? TakeTheRunRecord(
        string chatId, string requestId, string? terminalType, JObject? terminalPayload)
    {
        // When the chat cannot be persisted, the record is dropped here. Otherwise it would linger
        // under the request id.
        if (CanPersistFor(chatId))
        {
            return TurnRecorder.Take(requestId, terminalType, terminalPayload);
        }

        TurnRecorder.Discard(requestId);
        return null;
    }

    /// <summary>
    /// One assistant turn into the chat. Not written when the chat cannot be
    /// persisted at this point.
    /// </summary>
    private async Task<bool> WriteAssistantTurnAsync(
        string chatId,
        string requestId,
        TurnOutcome outcome,
        JObject? run,
        string? traceId,
        bool? verified)
    {
        // An empty write is the stop contract: no bubble, no outbox row.
        if (string.IsNullOrWhiteSpace(outcome.Transcript))
        {
            return false;
        }

        // The session records the outcome even when the chat is not persisted.
        _contextPipelineManager?.AgentSessionManager.RecordOutcome(chatId, requestId, outcome);

        if (!CanPersistFor(chatId))
        {
            return false;
        }

        try
        {
            // A failing append is logged and reported as false; it never fails the turn that
            // produced the reply.
            return await _chatPersistence.AppendMessageAsync(
                chatId, "assistant", outcome.Transcript, attachments: null,
                traceId: traceId, verified: verified, run: run).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Chat] persist assistant turn failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads the live SolidWorks situation for a concept phase. Null when the
    /// probe tools cannot be built — the brief then travels unchanged.
    /// </summary>
    private Dictionary<string, object?>? CaptureLiveSituationForConceptPhase(JObject payload)
    {
        var probeToolsForPhase = ProbeToolsFor(
            SolidWorksApiTargetYearResolver.Resolve(payload, GetSldWorksFromExecutor()),
            webSearchClient: null);
        return probeToolsForPhase?.CaptureLiveSituation();
    }

    private async Task<bool> HandleConceptPhaseAsync(
        IWebViewBridge bridge,
        TurnStart start,
        ConceptProposalOutcome proposal,
        Task<ObjectToBuild?> briefAsks,
        AgentSession? session,
        string modelId,
        string? mode,
        AgentTraceContext? trace,
        CancellationToken ct)
    {
        var chatId = start.ChatId;
        var phaseStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A live situation the session already holds is reused. A fresh probe runs only without
        // one, and may give null.
        var liveSituation = session?.LiveSituation ?? CaptureLiveSituationForConceptPhase(start.Inputs);

        // The deferred user message lands ahead of the assistant's concept
        // turn, exactly as it lands ahead of a build turn — the user's words
        // are part of the record even when the turn leaves no macro behind.
        await TryPersistDeferredUserMessageAsync(start.RequestId, null).ConfigureAwait(false);
        await SendMacroProgressAsync(bridge, start.RequestId, MacroProgressPhase.ConceptsGenerating,
            "Generating design concepts…", null, null, proposal.ConceptCount).ConfigureAwait(false);

        // A set still offered for refinement in this chat goes along with the request.
        _conceptSets.DropExpired();
        var refinable = _contextPipelineManager?.AgentSessionManager.RefinableConceptsOf(chatId, DateTimeOffset.UtcNow);
        var request = ConceptRequestComposer.Compose(proposal.ConceptServiceBrief, proposal.ConceptCount,
            chatId, modelId, liveSituation, await GetCompanyRulesTextAsync(ct).ConfigureAwait(false),
            start.Attachments, refinable?.Concepts, refinable?.Brief, mode);
        // The brief's asks are awaited only after the request is composed, so they can resolve in
        // parallel with composition.
        var asked = await briefAsks.ConfigureAwait(false);

        var landing = new ConceptSetLanding(bridge, start.RequestId, proposal.Brief);
        ConceptsApiClient.ConceptsResult result;
        try
        {
            result = await ConceptsApiClient.GenerateAsync(request, landing, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Stop and supersede are traced apart from a failure.
            ConceptPhaseTrace.Cancelled(trace, proposal.Brief, landing.OnScreen(), phaseStartMs);
            throw;
        }

        if (!result.Success)
        {
            ConceptPhaseTrace.Failed(trace, proposal.Brief, result.Failure, landing.OnScreen(), phaseStartMs);
            await ReportConceptFailureAsync(bridge, start, proposal, chatId, trace, result.Failure)
                .ConfigureAwait(false);
            return false;
        }
        // A stop arriving after a successful response still cancels before any cards land or the
        // gate opens.
        ct.ThrowIfCancellationRequested();

        await landing.LandAsync(result.Concepts).ConfigureAwait(false);
        await OpenConceptGateAsync(bridge, start, proposal, asked,
            chatId, trace, landing.OnScreen(), phaseStartMs).ConfigureAwait(false);
        return true;
    }

    private async Task ReportConceptFailureAsync(
        IWebViewBridge bridge,
        TurnStart start,
        ConceptProposalOutcome proposal,
        string chatId,
        AgentTraceContext? trace,
        ConceptFailure? failure)
    {
        Logger.Warn($"[Concepts] Generation failed ({failure?.Reason}): {failure?.Diagnostic}");

        var unavailable = ImagineConceptPhase.GenerationFailedIn(BridgeTurnAuthority.For(start.Envelope));
        _contextPipelineManager?.AgentSessionManager.NoteConceptPhase(
            chatId, proposal.Brief, ConceptPhaseOutcome.Failed);
        // The propose call is settled as failed before the phase-end frame and the reply, so its
        // tool block closes first.
        await SettleTheProposalAsync(bridge, start.RequestId, proposal, ToolCallStage.Failed,
            new ToolFailure("CONCEPTS_UNAVAILABLE")).ConfigureAwait(false);
        // Phase-end frame before the chat-response.
        await SendMacroProgressAsync(bridge, start.RequestId,
            MacroProgressPhase.GenerationFailed,
            "Design concepts unavailable.",
            unavailable.Transcript, null, null).ConfigureAwait(false);
        var reason = new JObject { ["reason"] = failure?.Reason ?? "failed" };
        var payload = LocalizedPayload.Text(unavailable.HostCode, unavailable.Transcript, reason);
        ModeHandoff.Stamp(payload, unavailable.HandoffMode);
        payload["success"] = false;
        SealEngineerFacingChatPayload(payload);
        // Persisted before the refusal goes out. The run record is therefore taken before the
        // terminal leaves, as in the single terminal writer.
        await PersistAssistantTurnAsync(chatId, start.RequestId, unavailable.Transcript,
            terminalType: "chat-response", terminalPayload: payload, traceId: trace?.TraceId, verified: null)
            .ConfigureAwait(false);
        await SendRefusalAsync(bridge, start.RequestId, unavailable, reason)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Parks the landed set together with the brief's asks and shows the options carousel.
    /// </summary>
    private async Task OpenConceptGateAsync(
        IWebViewBridge bridge,
        TurnStart start,
        ConceptProposalOutcome proposal,
        ObjectToBuild? briefAsks,
        string chatId,
        AgentTraceContext? trace,
        ConceptCardsOnScreen landed,
        long phaseStartMs)
    {
        var withheldRenderIds = new List<string>();
        var concepts = landed.Cards;
        var options = ConceptTurnComposer.BuildConceptOptionsPayload(
            start.RequestId, proposal.Brief, concepts, withheldRenderIds, landed.RendersOnScreen);

        // The settlement task is stored with the set so a gate answer waits
        // for the set's transcript before acting on it.
        var settledTask = SettleConceptSetAsync(start.RequestId, chatId, trace, concepts, withheldRenderIds);
        var parked = _conceptSets.Park(AsParked(start), proposal.Brief, briefAsks, concepts, settledTask);
        // A set that could not be parked is still shown, but it is not offered for refinement.
        if (parked is not null)
        {
            _contextPipelineManager?.AgentSessionManager.OfferForRefinement(parked);
        }

        ConceptPhaseTrace.Presented(trace, proposal.Brief, landed, phaseStartMs);
        _contextPipelineManager?.AgentSessionManager.NoteConceptPhase(
            chatId, proposal.Brief, ConceptPhaseOutcome.Presented);
        // The propose call is settled before the pick UI lands.
        await SettleTheProposalAsync(bridge, start.RequestId, proposal, ToolCallStage.Succeeded)
            .ConfigureAwait(false);

        await bridge.SendAsync(new BridgeEnvelope
        {
            Type = "agent-concept-options",
            RequestId = start.RequestId,
            Payload = options
        }).ConfigureAwait(false);

        // The turn ends here; the parked set waits for the user's pick.
        UnregisterInflightChatRequest(start.RequestId, null);
        Logger.Info($"[Concepts] Presented {landed.Cards.Count} concepts for request {start.RequestId} " +
                    $"({landed.RendersOnScreen.Count} with a render) {landed.LandedMs} ms in; awaiting selection.");
    }

    /// <summary>
    /// Notes the settled cards on the turn record and writes the set's transcript
    /// summary as the assistant turn.
    /// </summary>
    private async Task SettleConceptSetAsync(
        string requestId,
        string chatId,
        AgentTraceContext? trace,
        IReadOnlyList<ConceptsApiClient.ConceptOption> concepts,
        IReadOnlyCollection<string> withheldRenderIds)
    {
        try
        {
            TurnRecorder.NoteConceptsSettled(
                requestId,
                ConceptTurnComposer.BuildCardsWithoutRenders(concepts));
            var transcript = ConceptTurnComposer.BuildConceptTranscriptSummary(concepts, withheldRenderIds);
            await WriteAssistantTurnAsync(chatId, requestId, TurnOutcome.Answer(transcript),
                null, traceId: trace?.TraceId, verified: null).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Error("[Concepts] The set already at the gate could not be settled", ex);
        }
    }

    /// <summary>
    /// Settles the propose tool-call echo on the way out of its phase — a real macro's
    /// call and result would sit alongside it in the same block, so every exit must close
    /// it: pick, refusal, failure, or abandonment.
    /// </summary>
    internal static Task SettleTheProposalAsync(
        IWebViewBridge bridge,
        string requestId,
        ConceptProposalOutcome proposal,
        ToolCallStage stage,
        ToolFailure? failure = null)
    {
        // A proposal without a propose call has no echo on screen, so there is nothing to settle.
        if (proposal.ProposalCall is { } call)
        {
            return bridge.SendAsync(new BridgeEnvelope
            {
                Type = "agent-tool",
                RequestId = requestId,
                Payload = AgentProgressWire.ForToolCall(
                    call with { Call = call.Call.SettledAs(stage, failure, DateTimeOffset.UtcNow) })
            });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The user picked a concept: once the set's transcript is settled, the pick is
    /// built — unless the plan may only propose concepts, in which case the gate stays open.
    /// </summary>
    private async Task HandleSelectConceptAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
        var requestId = envelope.Payload?["requestId"]?.ToString();
        var conceptId = envelope.Payload?["conceptId"]?.ToString();
        if (string.IsNullOrEmpty(requestId))
        {
            return;
        }

        var awaiting = _conceptSets.AwaitingAnAnswer(requestId);
        if (awaiting is null)
        {
            await AnswerStaleConceptGateAsync(requestId, bridge).ConfigureAwait(false);
            return;
        }

        // Waits for the set's transcript summary to be written first, so the build turn lands
        // after it in the chat record. The set is then looked up again because another answer may
        // have taken it during the wait.
        await awaiting.Settled.ConfigureAwait(false);
        var pending = _conceptSets.AwaitingAnAnswer(requestId);
        if (pending is null)
        {
            await AnswerStaleConceptGateAsync(requestId, bridge).ConfigureAwait(false);
            return;
        }

        var concept = pending.Concepts.FirstOrDefault(
            c => string.Equals(c.Id, conceptId, StringComparison.Ordinal));
        if (concept is null)
        {
            Logger.Warn($"[Concepts] select-concept for request {requestId} named unknown concept '{conceptId}' — ending the parked run terminally.");
            // An unknown concept id ends the gate only if this call wins the set; a losing call
            // stays silent so the run is answered once.
            if (_conceptSets.TryTakeTheAnswer(requestId, out _))
            {
                await AnswerStaleConceptGateAsync(requestId, bridge).ConfigureAwait(false);
            }
            return;
        }

        // The plan is checked before the set is taken, so a withheld build leaves the gate open
        // and the set still parked for a later pick after an upgrade. A null usage read does not
        // block the build.
        var usage = await GetUsageLimitAsync(UsageReadBudget.OneAttempt, CancellationToken.None).ConfigureAwait(false);
        if (usage is not null && !usage.AgentAllowed)
        {
            Logger.Info($"[Concepts] Build of '{concept.Title}' withheld for request {requestId} — " +
                        "this plan may propose concepts but not build them. The gate stays open for an upgrade.");
            await SendConceptBuildUpgradeAsync(bridge, requestId, pending.ChatId).ConfigureAwait(false);
            return;
        }

        // Only one answer may take the set. If a concurrent select or dismiss took it first, this
        // pick does nothing.
        if (!_conceptSets.TryTakeTheAnswer(requestId, out _))
        {
            return;
        }

        _conceptSets.RememberThePick(pending, concept);
        // Once a concept is built, the set is no longer offered for refinement in this chat.
        _contextPipelineManager?.AgentSessionManager.ForgetRefinableConcepts(pending.ChatId);
        Logger.Info($"[Concepts] User selected '{concept.Title}' for request {requestId}; re-dispatching build.");
        TurnRecorder.NoteConceptDecision(requestId, concept.Id);
        var buildTurn = ConceptTurnComposer.ComposeSelectedConceptTurn(
            pending.Turn, pending.Brief, pending.BriefAsks, concept);

        // Marks the hand-off so a late gate answer for this request is not answered as stale.
        _conceptSelectionHandoffs[requestId] = 0;
        try
        {
            await RunGenerateMacroTurnAsync(buildTurn, bridge).ConfigureAwait(false);
        }
        finally
        {
            _conceptSelectionHandoffs.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// Answers a gate response that found no parked set, unless its request is still
    /// running or being handed off to a build.
    /// </summary>
    internal async Task AnswerStaleConceptGateAsync(string requestId, IWebViewBridge bridge)
    {
        // A request still running, or one being handed to a build, is not stale. Answering it
        // would put a spurious terminal reply in front of the real one.
        if (_inflightByRequestId.ContainsKey(requestId) || _conceptSelectionHandoffs.ContainsKey(requestId))
        {
            return;
        }

        Logger.Warn($"[Concepts] Gate response for request {requestId} had no pending stash — answering terminally.");
        var payload = LocalizedPayload.Text(
            ConceptsNoLongerAvailable.HostCode, ConceptsNoLongerAvailable.Transcript, null);
        SealEngineerFacingChatPayload(payload);
        await bridge.SendAsync(new BridgeEnvelope
        {
            Type = "chat-response",
            RequestId = requestId,
            Payload = payload
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The user dismissed the offered concepts: the gate is answered, and the set stays
    /// parked for refinement.
    /// </summary>
    private async Task HandleDismissConceptsAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
        var requestId = envelope.Payload?["requestId"]?.ToString();
        if (string.IsNullOrEmpty(requestId))
        {
            return;
        }

        // Like a pick, a dismiss waits for the set's transcript so the dismissal lands after it. A
        // set that is already gone skips the wait and is decided by the take below.
        var awaiting = _conceptSets.AwaitingAnAnswer(requestId);
        if (awaiting is not null)
        {
            await awaiting.Settled.ConfigureAwait(false);
        }

        // Dismiss takes the set the same way a pick does. When a pick has already taken it, the
        // dismiss is answered as stale, unless the hand-off marker suppresses that reply.
        if (!_conceptSets.TryTakeTheAnswer(requestId, out var pending))
        {
            await AnswerStaleConceptGateAsync(requestId, bridge).ConfigureAwait(false);
            return;
        }

        Logger.Info($"[Concepts] User dismissed concepts for request {requestId}; the set stays parked for refinement.");
        var dismissed = ImagineConceptPhase.DismissedIn(BridgeTurnAuthority.For(pending.Turn.Envelope));
        var payload = LocalizedPayload.Text(dismissed.HostCode, dismissed.Transcript, null);
        ModeHandoff.Stamp(payload, dismissed.HandoffMode);
        SealEngineerFacingChatPayload(payload);

        var chatId = pending.ChatId;
        TurnRecorder.NoteConceptDecision(requestId, null);
        // The dismissal is noted on the session only when the decision was actually recorded. If
        // the chat has moved past this request, the phase outcome stays as it was, though the
        // reply is still sent.
        if (await RecordGateDecisionAsync(chatId, requestId, dismissed.Transcript, "chat-response", payload)
                .ConfigureAwait(false))
        {
            _contextPipelineManager?.AgentSessionManager.NoteConceptPhase(
                chatId, pending.Brief, ConceptPhaseOutcome.Dismissed);
        }

        await bridge.SendAsync(new BridgeEnvelope
        {
            Type = "chat-response",
            RequestId = requestId,
            Payload = payload
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The SolidWorks probe tools for one turn, or null while the context pipeline,
    /// its UI invoke target, its feature tree extractor or SolidWorks itself is missing.
    /// </summary>
    private SolidWorksProbeTools? ProbeToolsFor(int apiTargetYear, WebSearchClient? webSearchClient)
    {
        var uiInvokeTarget = _contextPipelineManager?.GetUiInvokeTarget();
        var featureTreeExtractor = _contextPipelineManager?.GetFeatureTreeExtractor();
        var swApp = GetSldWorksFromExecutor();
        // All four are required, so any one missing gives null. The concept brief then travels
        // without live situation data.
        if (_contextPipelineManager == null || uiInvokeTarget == null || featureTreeExtractor is null || swApp is null)
        {
            return null;
        }

        return new SolidWorksProbeTools(swApp, uiInvokeTarget, featureTreeExtractor, null, _knowledgeBase,
            webSearchClient, apiTargetYear, _contextPipelineManager.SelectionSnapshot);
    }

    internal void RememberAccountSettings(UserAccountSettings? settings)
    {
        // A null read keeps the previous settings instead of clearing them.
        if (settings != null)
        {
            _accountSettings = settings;
        }
    }

    internal void RememberSessionLevel(string? tierToken, string? plan)
    {
        // Each part is kept separately. For example, a refresh with tier "pro" and a blank plan
        // keeps the old plan and takes the new tier.
        _sessionLevel = new SessionModelLevel(
            string.IsNullOrWhiteSpace(tierToken) ? _sessionLevel.TierToken : tierToken,
            string.IsNullOrWhiteSpace(plan) ? _sessionLevel.Plan : plan);
    }

    /// <summary>
    /// A side hop passes no explicit model, so the choice rests on the remembered session level.
    /// </summary>
    internal string ModelForASideHop()
        => TurnModelSelector.Resolve(null, _sessionLevel);

    private async Task<string> GetCompanyRulesTextAsync(CancellationToken ct)
        => ModelingUnitsDirective.Compose((await _companyRules.GetAsync(ct).ConfigureAwait(false)).Text);

    public BridgeMessageHandler(IModelTurnClient bedrockChatClient)
        : this(bedrockChatClient, null, ProtectedPathTurnGate.Unarmed(), null)
    {
    }

    internal BridgeMessageHandler(IModelTurnClient bedrockChatClient, IUsageLimitSource usage)
        : this(bedrockChatClient, null, ProtectedPathTurnGate.Unarmed(), null, usage)
    {
    }

    public BridgeMessageHandler(
        IModelTurnClient bedrockChatClient,
        WebSearchClient? webSearchClient,
        ProtectedPathTurnGate protectedPaths,
        IHostUpdateGate? hostUpdateGate = null)
        : this(bedrockChatClient, webSearchClient, protectedPaths, hostUpdateGate, new UsageLimitClient())
    {
    }

    private BridgeMessageHandler(
        IModelTurnClient bedrockChatClient,
        WebSearchClient? webSearchClient,
        ProtectedPathTurnGate protectedPaths,
        IHostUpdateGate? hostUpdateGate,
        IUsageLimitSource usage)
    {
        _usageLimitClient = usage;
        _bedrockChatClient = bedrockChatClient;
        _authService = new UserAuthService();
        _webSearchClient = webSearchClient;
        // The other constructors pass a gate from ProtectedPathTurnGate.Unarmed() instead of null;
        // the approval turns below depend on it.
        _protectedPaths = protectedPaths ?? throw new ArgumentNullException(nameof(protectedPaths));
        _hostUpdateGate = hostUpdateGate;
        _approvalTurns = new PendingApprovalTurns(_protectedPaths);
    }

    /// <summary>
    /// Attaches the macro executor once; later calls are ignored.
    /// </summary>
    public void AttachSolidWorks(MacroExecutor macroExecutor)
    {
        ArgumentNullException.ThrowIfNull(macroExecutor);
        // Only the first non-null executor is kept and initialised. Concurrent or repeated
        // attaches return before the macro services are set up a second time.
        if (Interlocked.CompareExchange(ref _macroExecutor, macroExecutor, null) != null)
        {
            return;
        }

        InitializeMacroServices(macroExecutor);
    }
}
