using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.AddIn.Core.Usage;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Agent;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The drawing turns' own frame (one cancellable run per request; a usage cap said as the limit reply, any other
/// failure in the turn's words),
/// the standards routes that only forward to their siblings, and the learning helpers the settings
/// handlers call.
/// </summary>
public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
{
    /// <summary>What the trace of a manual execute is opened with: the request carries no words of its own.</summary>
    private const string ExecuteTraceInput = "drawing-execute";

    // ------------------------------------------------------------------
    // Drawing turns
    // ------------------------------------------------------------------

    /// <summary>
    /// Runs one drawing turn under its request's cancellation: a stop asked for the request ends it quietly,
    /// any other failure is said to the pane under the turn's failure code, and the registration is
    /// always released.
    /// </summary>
    private async Task RunDrawingTurnAsync(
        IWebViewBridge bridge,
        BridgeEnvelope envelope,
        string traceInput,
        DrawingTurnFailure failure,
        Func<CancellationToken, Task> work)
    {
        var requestId = envelope.RequestId;
        var owned = RegisterRequestCancellation(requestId, out var ct);
        using var trace = AgentTraceContext.Enter(ChatOf(envelope), "drawings", traceInput);
        Logger.Info($"[Bridge] drawing turn {requestId} started ({envelope.Type}): \"{traceInput}\"");
        try
        {
            await work(ct).ConfigureAwait(false);
        }
        catch (UsageLimitException ex)
        {
            // A cap reached partway through is said as the limit reply, not as a failed drawing.
            await SendLimitReachedAsync(bridge, requestId, ChatOf(envelope), ex.Info).ConfigureAwait(false);
        }
        catch (Exception ex) when (DrawingTurnStop.Describes(ex) || ct.IsCancellationRequested)
        {
            Logger.Info($"[Bridge] drawing turn {requestId} stopped: {ex.Message}");
        }
        catch (Exception ex)
        {
            Logger.Error($"[Bridge] drawing turn {requestId} failed: {ex}");
            await SendDrawingErrorAsync(bridge, requestId,
                new LocalizedText(failure.Code, failure.Title + ": " + UserFacingFailure.Describe(ex))).ConfigureAwait(false);
        }
        finally
        {
            UnregisterRequestCancellation(requestId, owned);
        }
    }

    /// <summary>
    /// Sets up this turn's attachments (learned for the chat, or taken as its template) before the turn
    /// goes on. Answers whether the turn goes on: false once the setup has answered it.
    /// </summary>
    private Task<bool> SetUpTurnAttachmentsAsync(
        DrawingRequest request,
        BridgeEnvelope envelope,
        IWebViewBridge bridge,
        string chatId,
        DrawingChatTranscript transcript,
        ISldWorks swApp,
        FeatureTreeExtractor extractor,
        ISynchronizeInvoke uiTarget,
        TurnAttachmentSetup attachments,
        bool continueAfterSetup,
        CancellationToken ct)
    {
        var scope = new DrawingTurnScope
        {
            envelope = envelope,
            bridge = bridge,
            turnChatId = chatId,
            transcript = transcript,
            swApp = swApp,
            extractor = extractor,
            uiTarget = uiTarget,
            attachments = attachments,
            continueAfterSetup = continueAfterSetup,
            ct = ct
        };
        return SetUpAttachmentsIfAnyAsync(request, ref scope);
    }

    /// <summary>What one drawing turn's attachment setup works with.</summary>
    private struct DrawingTurnScope
    {
        public BridgeEnvelope envelope;
        public IWebViewBridge bridge;
        public string turnChatId;
        public DrawingChatTranscript transcript;
        public ISldWorks swApp;
        public FeatureTreeExtractor extractor;
        public ISynchronizeInvoke uiTarget;
        public TurnAttachmentSetup attachments;
        public bool continueAfterSetup;
        public CancellationToken ct;
    }

    /// <summary>Drawings of an assembly's parts (or of one part when the target is a part), with the batch's own consent steps.</summary>
    private Task HandleDrawingGenerateBatchAsync(
        BridgeEnvelope envelope,
        IWebViewBridge bridge,
        ISldWorks swApp,
        FeatureTreeExtractor extractor,
        ISynchronizeInvoke uiTarget,
        DrawingChatTranscript transcript,
        string modelPath,
        CancellationToken ct,
        DrawingRequest request,
        AssemblyBatchSelection scope = null) =>
        BatchDrawingGenerationWork(bridge, envelope, swApp, extractor, uiTarget, transcript, modelPath, ct, request, scope);

    /// <summary>
    /// The agent engine (<c>VELLAFEN_DRAWINGS_ENGINE=Agent</c>): the drawings agent loop runs the turn with its
    /// tools on the SolidWorks thread, and its ending is said in the chat.
    /// </summary>
    private async Task RunDrawingsAgentTurnAsync(
        BridgeEnvelope envelope,
        IWebViewBridge bridge,
        IModelTurnClient chatClient,
        ISldWorks swApp,
        FeatureTreeExtractor extractor,
        ISynchronizeInvoke uiTarget,
        string chatId,
        DrawingChatTranscript transcript,
        DrawingRequest request,
        CancellationToken ct)
    {
        var requestId = envelope.RequestId;
        var modelId = DrawingModelIdOrDefault(envelope);
        var chat = ChatDrawingOf(swApp, chatId);
        var call = new DrawingsAgentCall(envelope, bridge, swApp, extractor, uiTarget, chat, modelId);
        var skills = new DrawingsAgentSkills(this, call);
        var catalog = DrawingOpCatalog.Default;
        using var host = DrawingsTurnHost.Open(new DrawingsTurnSetup(
            DrawingsSolidWorks.Over(SolidWorksThread, () => swApp, extractor),
            skills,
            skills,
            _drawingSessions.GroupsOf(chatId),
            DrawingsAgentOffer.For(catalog, WrapperResolver.LoadEmbeddedManifest()),
            catalog,
            progress => SendDrawingsAgentProgress(bridge, requestId, progress),
            notice => Announce(bridge, requestId, transcript, notice),
            refusal => Announce(bridge, requestId, transcript, refusal),
            (from, to) => Logger.Info($"[DrawingsAgent] the drawing moved from '{from}' to '{to}'."))
        {
            DrawingPath = chat.Target.Path,
            ModelPath = chat.ModelPath ?? TurnTargetModel(envelope, swApp, uiTarget),
            NoDrawing = "No drawing is open. Open a drawing, or ask me to make one of the open part or assembly.",
            Defaults = _drawingDefaults.Family
        });

        var tokens = new DrawingTokenStream(bridge, requestId);
        var pane = new DrawingsAgentPane(tokens.Send,
            (name, input, output, success, error, startMs, stepIndex) =>
                AgentTraceContext.Current?.AddSpan(name, input, output, success, error, startMs,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), stepIndex, "drawings"),
            () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var turn = new DrawingsAgentTurn(modelId, WordsOfTheRequest(envelope), DrawingsAuthorityOf(envelope))
        {
            Conversation = transcript.RenderForPrompt(),
            ActiveDocType = chat.Target.Kind.ToString(),
            ActiveDocName = Path.GetFileName(chat.Target.Path),
        };
        var outcome = await new DrawingsAgentLoop(chatClient, new BedrockToolRoundTransport())
            .RunAsync(turn, host, pane, ct).ConfigureAwait(false);
        var changes = outcome.Rounds.Sum(round => round.Calls.Count(c => c.ChangedDrawing));
        await AnswerDrawingsAgentTurnAsync(envelope, bridge, transcript, outcome, changes, null).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    // Standards settings routes whose work their siblings do
    // ------------------------------------------------------------------

    private Task HandleSettingsStandardCreateAsync(BridgeEnvelope envelope, IWebViewBridge bridge) =>
        SendNamedStandardAsync(bridge, envelope);

    private Task HandleSettingsTemplateSelectAsync(BridgeEnvelope envelope, IWebViewBridge bridge) =>
        HandleTemplateSelectAsync(bridge, envelope);

    /// <summary>Reads the files the pane names for a standard and answers the plan of what adding them would do.</summary>
    private async Task HandleSettingsStandardSurveyReferencesAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
        var standardId = (envelope.Payload?["standardId"]?.ToString() ?? "").Trim();
        var paths = (envelope.Payload?["paths"] as JArray)?.Select(token => token?.ToString())
            .Where(path => !string.IsNullOrWhiteSpace(path)).ToList() ?? new List<string>();
        // Nothing named is answered as a cancelled pick, so the pane never waits on this request.
        if (paths.Count == 0)
        {
            await DrawingStandardWire.SendPlanAsync(bridge, envelope.RequestId,
                DrawingStandardWire.NoPlanPayload(standardId, true, null)).ConfigureAwait(false);
            return;
        }

        var scope = ScopeOf(standardId);
        await SignedInWork.RunAsync(scope,
            $"reading the references named for '{standardId}'",
            () => SurveyAndAnswerAsync(bridge, envelope.RequestId, scope, paths, envelope.Payload?["partType"]?.ToString()),
            () => RefuseSignInAsync(bridge, envelope)).ConfigureAwait(false);
    }

    /// <summary>The plan for references picked from the Edit tab's dialog, under the standard the pick was kept for.</summary>
    private Task PlanStandardReferencesAsync(IWebViewBridge bridge, string requestId, DrawingArtifactScope scope,
        IReadOnlyList<string> picked) =>
        SurveyAndAnswerAsync(bridge, requestId, scope, picked, null);

    private async Task SurveyAndAnswerAsync(IWebViewBridge bridge, string requestId, DrawingArtifactScope scope,
        IReadOnlyList<string> paths, string declaredPartType)
    {
        var plan = await SurveyAsync(bridge, scope, paths, declaredPartType).ConfigureAwait(false);
        await DrawingStandardWire.SendPlanAsync(bridge, requestId, plan == null
            ? DrawingStandardWire.NoPlanPayload(scope.StandardId, false, "action_failed")
            : DrawingStandardWire.PlanPayload(plan)).ConfigureAwait(false);
    }

    /// <summary>The engineer signed out while the references were read: nothing is planned, and the pane is told why.</summary>
    private Task RefuseSignInAsync(IWebViewBridge bridge, BridgeEnvelope envelope) =>
        DrawingStandardWire.SendPlanAsync(bridge, envelope.RequestId,
            DrawingStandardWire.NoPlanPayload(envelope.Payload?["standardId"]?.ToString(), true, "signed_out"));

    // ------------------------------------------------------------------
    // Learning helpers
    // ------------------------------------------------------------------

    /// <summary>What the standard holds now, listed under the scope's lease.</summary>
    private Task<IReadOnlyList<ListedArtifact>> HeldReferencesAsync(DrawingArtifactScope scope) =>
        new DrawingStandardClient(scope.Lease).ListArtifactsAsync(scope.StandardId, scope.Lease.Ended);

    /// <summary>
    /// Runs a write into the standard's files before the answer goes out. A failed write is told to the
    /// pane as the standard's status and logged; the answer still goes out, so the page never waits.
    /// </summary>
    private async Task WriteStandardFileAsync(DrawingArtifactScope scope, Func<Task> write, string requestId, IWebViewBridge bridge)
    {
        try
        {
            await write().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (scope.Lease.Ended.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Settings] the files of standard '{scope.StandardId}' were not written for {requestId}: {ex.Message}");
            await DrawingStandardWire.PushStatusAsync(bridge, scope, Guid.NewGuid().ToString("N"), scope.StandardId,
                "failed", "standard_write_failed").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Uploads the files picked from the chat into the active standard, in the background, under the account
    /// and lease that were current at the pick; each file's status is pushed under the id the pane holds.
    /// </summary>
    private async Task UploadStandardArtifactsAsync(IWebViewBridge bridge, IReadOnlyList<(string id, string path)> pickedById,
        string account, AccountLease lease)
    {
        try
        {
            var standards = new DrawingStandardClient(lease);
            var active = await standards.GetActiveStandardAsync(lease.Ended).ConfigureAwait(false);
            var standardId = ActiveDrawingStandardCache.Parse(active?.Json)?.StandardId;
            // Without an active standard there is nothing to upload into; the picked files stay in the chat.
            if (string.IsNullOrWhiteSpace(standardId))
            {
                Logger.Info("[Bridge] picked references not uploaded: no active drawing standard.");
                return;
            }

            // The pane already holds an id for each picked file; every status is pushed under it.
            var attachmentIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (id, path) in pickedById) attachmentIds[path] = id;
            var uploads = await UploadPickAsync(bridge, new DrawingArtifactScope(standardId, account, lease),
                pickedById.Select(picked => picked.path).ToList(), attachmentIds).ConfigureAwait(false);
            Logger.Info($"[Bridge] {uploads.Count} picked reference file(s) went up to standard '{standardId}'.");
            ActiveStandard.Invalidate();
        }
        catch (OperationCanceledException) when (lease.Ended.IsCancellationRequested)
        {
            SignedInWork.LogStopped("uploading the picked references");
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Bridge] picked references not uploaded: {ex.Message}");
        }
    }

    /// <summary>Distils an attached document into text by the instruction (the standards-distillation hop).</summary>
    private Task<string> DistilAsync(FileAttachment document, string format, string instruction) =>
        StandardsDistillAsync(format, document, instruction);
}
