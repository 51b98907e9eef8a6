using System.ComponentModel;
using System.Diagnostics;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Core.Drawings.Review;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Session;
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;

namespace Vellafen.AddIn.Core.Bridge;

public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
{
    /// <summary>The per-call target pick for one in-chat drawing reference — the draft's type, then the
    /// panel the request is aimed at, then what this SolidWorks holds in front. Never the app-global.</summary>
    private DrawingTurnTargets TurnTargets => _turnTargets ??= new DrawingTurnTargets(_drawingSessions, _referenceFilePaths,
        () => _contextPipelineManager?.GetActiveDocHandle());

    /// <summary>This request's target when there is one, else what is in front and already sent.</summary>
    private string? TurnTargetModel(BridgeEnvelope envelope, ISldWorks? swApp, ISynchronizeInvoke? uiTarget) =>
        TurnTargets.Of(envelope.Payload, ChatOf(envelope), swApp, uiTarget);

    /// <summary>Wait out one finishing off-task learn pass and adopt what it wrote. A drawing request
    /// never runs against a standard a concurrent learn is mid-way through writing.</summary>
    private async Task AwaitInFlightLearnAsync(IWebViewBridge bridge, string requestId)
    {
        // The run is looked up under the current account lease, so only a learn pass for this
        // account's tenure reports progress here.
        var running = _learnRuns.Of(_accountTenure.Lease());
        if (running is not null)
        {
            SendDrawingProgress(bridge, requestId, DrawingSteps.FinishingLearningStandard);
            // Later steps of the learn pass are forwarded to the same request, so the chat shows
            // progress while it waits.
            running.Progress.Follow(step => SendDrawingProgress(bridge, requestId, step));
        }
        // When the wait reports true, the cached active standard is invalidated so the next read
        // loads what the finished learn pass wrote rather than a copy taken before it. The wait
        // runs whether or not a run was found for this account, so a pass started under another
        // lease is still waited out.
        if (await _learnRuns.WhenIdleAsync(CancellationToken.None).ConfigureAwait(false)) ActiveStandard.Invalidate();
    }

    /// <summary>Post the chat's overwrite question and park the held turn under the echoed request.</summary>
    private Task AskToOverwriteAsync(IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript,
        PendingDrawingConsent.Overwrite pending, string question, int drawings) =>
        AskForConsentAsync(bridge, requestId, transcript, pending, question,
            heldTurn => DrawingConsentCards.ConfirmOverwriteAsync(bridge, heldTurn, Path.GetFileName(pending.DrawingPath),
                Path.GetFileNameWithoutExtension(pending.ModelPath), question, pending.IsBatch, pending.Asked.Count, drawings));

    /// <summary>Ask whether to save the model that has no file yet, and park the held turn.</summary>
    private Task AskToSaveTheAssemblyAsync(IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript,
        PendingDrawingConsent.AssemblySave pending) =>
        AskForConsentAsync(bridge, requestId, transcript, pending, pending.Question,
            heldTurn => DrawingConsentCards.ConfirmAssemblySaveAsync(bridge, heldTurn, pending));

    /// <summary>Put the question in the transcript and answer it in place. With no request id there is
    /// no card to draw, so the question goes out as a plain response, and nothing is held that no click
    /// could ever find.</summary>
    private async Task AskForConsentAsync(IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript,
        PendingDrawingConsent pending, string question, Func<string, Task> showCard)
    {
        // The question goes into the transcript on both paths, so the chat history reads the same
        // whether it arrived as a card or as plain text.
        transcript.Append("assistant", question);
        // With no request id there is no card to echo it back, so the question goes out as a plain
        // response and nothing is held.
        if (string.IsNullOrEmpty(requestId))
        {
            await SendDrawingResponseAsync(bridge, requestId, question).ConfigureAwait(false);
            return;
        }
        // The consent is held before the card is shown. A card drawn first could be clicked before
        // anything was held under its request id, and that click would find nothing.
        _drawingConsents.Hold(requestId, pending);
        await showCard(requestId).ConfigureAwait(false);
    }

    /// <summary>The same question for a batch: one request, so one plan — so one yes or no — is applied
    /// that many times.</summary>
    private Task AskToOverwriteBatchAsync(IWebViewBridge bridge, string requestId,
        DrawingChatTranscript transcript, PendingDrawingConsent.Overwrite pending, string question, int drawings)
    {
        // The telemetry event is emitted before the question is asked, so it is recorded even if
        // the user never answers.
        DrawingTelemetry.Emit("batch_overwrite_blocked", new { path = pending.ModelPath, modelCount = pending.Asked.Count, drawings });
        return AskToOverwriteAsync(bridge, requestId, transcript, pending, question, drawings);
    }

    /// <summary>Read the readability gates, let the model fix what they name, and read again —
    /// re-read until done, and when the model stops helping, the file is kept finished but not
    /// signed off.</summary>
    private async Task<DrawingQaRefineResult> RefineUntilReadableAsync(
        IWebViewBridge bridge, string requestId,
        IDrawingSubsystem subsystem, string drawingPath, string modelPath, DrawingPlan plan,
        IReadOnlyList<string> createdViews, string requestedModelId, BridgeEnvelope envelope,
        DrawingInstructions instructions, CancellationToken ct)
    {
        // One metered client feeds both the visual reviewer and the refine agent, so the usage in
        // the telemetry report below covers the whole loop.
        var metered = new MeteredTurnClient(_bedrockChatClient);
        Action<LocalizedText> onStep = ProgressTo(bridge, requestId);
        // The standard is resolved first because the learned reference sheet is looked up against
        // it and the plan.
        var standard = await StandardThePlanCameFromAsync(plan, envelope, ct).ConfigureAwait(false);
        var model = DrawingModel.Read(modelPath, plan);
        var referenceSheet = await ReviewReference.LearnedSheetOfAsync(
            Standards(), standard, plan, model?.PartTypeGuess, ct).ConfigureAwait(false);

        // The review subsystem is built by a factory, so a missing SolidWorks instance throws
        // InvalidOperationException when the pass builds it, not here.
        var reviewPass = new ReviewedQaPass(() => new DrawingReviewSubsystem(
            GetSldWorksFromExecutor() ?? throw new InvalidOperationException(DrawingsNeedSolidWorks),
            _contextPipelineManager?.GetUiInvokeTarget(),
            _contextPipelineManager?.GetFeatureTreeExtractor(), subsystem,
            new BedrockDrawingVisualReviewer(metered, DrawingModelIdOrDefault(envelope))),
            new DrawingReviewRequest(drawingPath, plan, createdViews, standard,
                instructions.WithRequest(TextOf(envelope)))
            {
                ReferenceSheetPng = referenceSheet,
            }, onStep);
        var agent = new DrawingRefineAgent(metered,
            DrawingModelSelector.Resolve(requestedModelId), envelope.Payload?["permissionTier"]?.ToString(),
            _webSearchClient, requestTimeout: DrawingRefinePolicy.QaModelRoundTimeout);
        // The snapshot source resolves SolidWorks the same lazy way and throws the same error only
        // when a checkpoint is actually taken.
        var checkpoints = SnapshotQaCheckpoints.For(SolidWorksThread,
            () => GetSldWorksFromExecutor() ?? throw new InvalidOperationException(DrawingsNeedSolidWorks),
            _contextPipelineManager?.GetFeatureTreeExtractor(),
            drawingPath);

        // The clock starts before the loop is built, and its elapsed time feeds the telemetry
        // report.
        var qaClock = Stopwatch.StartNew();
        var loop = new DrawingQaRefineLoop(
            reviewPass,
            (workList, token) => agent.RefineAsync(subsystem, drawingPath, plan, createdViews,
                "auto_refine", instruction: null, token, onStep,
                // The model's own "I cannot verify what I just did — my effort ends here" is the
                // harness's technical limit, not the document's; it belongs in the bottom drawer
                // beside the request and the image, never in the transcript.
                line => SendDrawingLog(bridge, requestId, line),
                model, transcript: null, instructions.Block, workList, referenceSheet),
            new SubsystemQaRepairs(subsystem, drawingPath, plan), checkpoints,
            DrawingRefinePolicy.MaxQaRounds, DrawingRefinePolicy.MaxQaHostRounds, DrawingRefinePolicy.QaWallTime, DrawingRefinePolicy.QaLastLookTime, TimeProvider.System);
        var startMs = DrawingTraceSpans.NowMs();
        // The usage hop stays open until the method returns, so the loop run and the trace span
        // are both attributed to "refine".
        using var refineHop = UsageRequestContext.EnterDrawingHop("refine");
        var refineResult = await loop.RunAsync(ct).ConfigureAwait(false);
        // The span counts as a success only when the loop produced a final result. Otherwise its
        // error text carries the stop reason.
        DrawingTraceSpans.Add("drawing.refine.auto", "mode=auto_refine",
            DrawingQaRefineTelemetry.Report(refineResult, metered, qaClock.ElapsedMilliseconds),
            refineResult.Final is not null, refineResult.Final is null ? $"stopped: {refineResult.Stop}" : null,
            startMs, 2);
        return refineResult;
    }

    private Task<CompanyDrawingStandard> StandardThePlanCameFromAsync(
        DrawingPlan plan, BridgeEnvelope envelope, CancellationToken ct) =>
        DrawingQaStandard.OfAsync(plan, () => ChatScopeOf(envelope), ActiveStandard.ReadObjectAsync,
            fingerprint => plan is null ? null
                : DrawingQaStandard.RecordOf(plan, ChatScopeOf(envelope), ReferenceRecordCache.OnThisMachine, fingerprint),
            ct);

    /// <summary>Best-effort SolidWorks model evidence for the inspection overlay and model context.</summary>
    private DrawingModelEvidence DrawingModel => new(SolidWorksThread, GetSldWorksFromExecutor,
        () => _contextPipelineManager?.GetFeatureTreeExtractor());

    /// <summary>A boolean-ish flag carried on the envelope payload. Accepts a JSON boolean or the
    /// string "true"; anything absent reads as false.</summary>
    internal static bool PayloadFlag(BridgeEnvelope envelope, string name)
    {
        // A missing payload or a missing key both read as false.
        var token = envelope.Payload?[name];
        if (token is null) return false;
        // A JSON boolean is read as its value. Any other token is compared as text, ignoring case,
        // so "True" counts but "1" or "yes" read as false.
        return token.Type == JTokenType.Boolean
            ? token.Value<bool>()
            : string.Equals(token.ToString(), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The chat's own drawing on this document, or <see cref="DocumentsInFront.Unread"/> when
    /// the documents in front cannot be read right now. An unread answer is not an answer: it reads as
    /// no drawing for this request, so the retitle and overwrite guards stand down for the moment —
    /// and must never latch, or one busy SolidWorks would disable them for the whole session.</summary>
    private ChatDrawing ChatDrawingOf(ISldWorks swApp, string chatId) => DocumentsInFrontOf(swApp, chatId).Chat;

    /// <summary>Both halves of the answer, the draft rule applied to each — the one place the rule is.</summary>
    private DocumentsInFront DocumentsInFrontOf(ISldWorks swApp, string chatId)
    {
        // The chat's draft is looked up before the hop to the SolidWorks thread, so only the
        // document read runs there.
        var chatDraft = _drawingSessions.DraftOf(chatId);
        // The read runs on the SolidWorks thread, and any exception from it or from the invoke
        // becomes Unread. Nothing is cached, so the next call asks again and one failed read never
        // sticks for the session.
        try { return SolidWorksThread.Invoke(() => DocumentsInFront.Of(swApp, chatDraft)); }
        catch (Exception e)
        {
            Logger.Warn($"[Bridge] the documents in front and this chat's draft are unreadable " +
                        $"({e.GetType().Name}: {e.Message}); treating both as none.");
            return DocumentsInFront.Unread;
        }
    }

    /// <summary>The release gates — one place builds them, so the span sink cannot differ between a
    /// passing gate and a failing one.</summary>
    private DrawingReleaseGates ReleaseGates => new(
        _bedrockChatClient,
        (name, input, output, success, error, startMs, step) =>
            DrawingTraceSpans.Add(name, input, output, success, error, startMs, step),
        DrawingTraceSpans.NowMs);

    /// <summary>The signed-in account's display name for the drawn-by field, or null when not signed
    /// in, the profile has no name, or the lookup fails. A lookup fault must not fail the generation.</summary>
    private async Task<string?> SignedInDrawnByAsync()
    {
        try
        {
            var profile = await _authService.GetProfileAsync().ConfigureAwait(false);
            return profile is null || string.IsNullOrWhiteSpace(profile.Name) ? null : profile.Name.Trim();
        }
        catch (Exception e)
        {
            Logger.Warn($"[Bridge] drawn-by lookup failed: {e.Message}");
            return null;
        }
    }

    /// <summary>A request to PLAN a drawing — it describes and recommends, it never executes.
    /// <paramref name="request"/> is the request this turn was routed from, and when there is one its
    /// wording alone decides whether the reference drawing may be permission to recreate.</summary>
    private async Task HandleDrawingPlanAsync(
        BridgeEnvelope envelope, IWebViewBridge bridge, ISldWorks swApp,
        FeatureTreeExtractor extractor,
        ISynchronizeInvoke? uiTarget,
        DrawingChatTranscript transcript,
        CancellationToken ct,
        DrawingRequest? request = null)
    {
        var requestId = envelope.RequestId;
        var draw = await ModelToDrawAsync(envelope, bridge, swApp, uiTarget, transcript,
            TurnTargetModel(envelope, swApp, uiTarget)).ConfigureAwait(false);
        // A null result ends the turn here without any further reply from this method.
        if (draw is null) return;
        var modelPath = draw.Path;

        // A result with an empty or blank path still means there is no model to plan against, so
        // the user is told how to supply one.
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            await ReplyWithoutAModelAsync(bridge, requestId, transcript, swApp, uiTarget,
                "Open the part or assembly you want a drawing for, or attach its .SLDPRT or .SLDASM file, then ask again.").ConfigureAwait(false);
            return;
        }

        // The wait comes before the plan subsystem is built, so planning reads the standard after
        // any concurrent learn has finished writing it.
        await AwaitInFlightLearnAsync(bridge, requestId).ConfigureAwait(false);
        var subsystem = PlanSubsystem(swApp, uiTarget, extractor, DrawingModelIdOrDefault(envelope),
            DrawingStandardAnswerWire.AskingOf(envelope.Payload));
        var planStartMs = DrawingTraceSpans.NowMs();
        // The drawn-by lookup never throws; a failed or unsigned-in lookup passes null.
        var result = await subsystem.PlanAsync(modelPath, ProgressTo(bridge, requestId), request, ct,
            await SignedInDrawnByAsync().ConfigureAwait(false), ChatScopeOf(envelope)).ConfigureAwait(false);
        DrawingTraceSpans.Add("drawing.plan", $"model={Path.GetFileName(modelPath)}",
            result.Plan is not null ? $"views={result.Plan.Sheets.Sum(s => s.Views.Count)}, executable={result.ValidationReport?.IsExecutable}" : result.Message ?? "no plan",
            result.Success && result.Plan is not null, result.Success ? null : result.Message, planStartMs, 1);
        // Tracing is seeded only when a plan exists, because the seed is keyed on the plan.
        if (result.Plan is not null) DrawingTraceSpans.Seed(result.Plan, modelPath, DrawingModelIdOrDefault(envelope));

        // The plan needs the user's call before it can be drawn — the same park a generate makes,
        // but no fingerprint: nothing was done that a retitle could have overtaken. The user's
        // yes or no then draws exactly what was described, not a recomputed idea of it.
        if (result is { Outcome: "needs_input", Ask: { } standardAsk })
        {
            await ParkOnStandardAskAsync(bridge, transcript,
                    new PendingDrawingStandardAsk(envelope, standardAsk, modelPath, request, PlanOnly: true),
                    result.Message ?? "")
                .ConfigureAwait(false);
            return;
        }

        // This check comes after the needs_input branch, so a pending standard question is parked
        // rather than reported as a failure.
        if (!result.Success || result.Plan is null)
        {
            Logger.Info($"[Bridge] drawing-chat plan: not produced — {result.Message}");
            await ReplyThatNoPlanWasMadeAsync(bridge, requestId, transcript, result, modelPath).ConfigureAwait(false);
            return;
        }

        SayDrawingLines(bridge, requestId, transcript,
            StandardUseLine.For(result.StandardUse, AskedToRecreate(envelope, request)));
        var validationReport = result.ValidationReport;
        var planMarkdown = result.Markdown ?? "";
        Logger.Info($"[Bridge] drawing-chat plan: {result.Plan.Sheets.Sum(s => s.Views.Count)} view(s), " +
            $"executable={validationReport?.IsExecutable}, model={Path.GetFileName(modelPath)}");

        // The plan and validation report are serialized with System.Text.Json and then parsed into
        // Newtonsoft tokens, because the envelope payload is a JObject.
        await bridge.SendAsync(new BridgeEnvelope
        {
            Type = "drawing-plan",
            RequestId = requestId,
            Payload = new JObject
            {
                ["plan"] = JToken.Parse(System.Text.Json.JsonSerializer.Serialize(result.Plan)),
                ["validation"] = JToken.Parse(System.Text.Json.JsonSerializer.Serialize(validationReport)),
                ["markdown"] = planMarkdown,
                ["modelPath"] = modelPath
            }
        }).ConfigureAwait(false);
    }

    /// <summary>Everything between a generate-shaped verb's gate and its drawing being written —
    /// pick the model, plan, then write the drawing in its slot. It answers the chat itself when it
    /// ends early. <paramref name="modelPath"/> is what the turn named, or "" when nothing was named
    /// and the open document stands in.</summary>
    private async Task HandleDrawingGenerateAsync(
        BridgeEnvelope envelope, IWebViewBridge bridge, ISldWorks swApp,
        FeatureTreeExtractor extractor,
        ISynchronizeInvoke? uiTarget,
        DrawingChatTranscript transcript,
        string modelPath,
        CancellationToken ct,
        DrawingRequest? request = null)
    {
        var requestId = envelope.RequestId;

        // Before anything — not before the SLDPRT save below. The save now runs precisely when "it
        // was asked to be about this model", and an unsigned-in generate lands here after that
        // decision, so a parking ahead of the save would re-ask, park and SAVE on every pass.
        if (await RefusedUntilApprovedAsync(envelope, bridge, transcript, DrawingGenerationWork).ConfigureAwait(false))
            return;
        var draw = await ModelToDrawAsync(envelope, bridge, swApp, uiTarget, transcript, modelPath).ConfigureAwait(false);
        if (draw is null) return;
        modelPath = draw.Path;

        if (string.IsNullOrWhiteSpace(modelPath))
        {
            await ReplyWithoutAModelAsync(bridge, requestId, transcript, swApp, uiTarget,
                "Open the part or assembly you want a drawing for, or attach its .SLDPRT or .SLDASM file, then ask again.").ConfigureAwait(false);
            return;
        }

        // A held path stops the turn before any learn wait or planning starts.
        if (DrawingProtectedPathHold.ForTheDrawingOf(modelPath) is { } held)
        {
            await RefuseForAProtectedPathAsync(bridge, requestId, transcript, held).ConfigureAwait(false);
            return;
        }
        // The same wait as in planning. It comes after the protected-path check, so a refused path
        // never waits on learning.
        await AwaitInFlightLearnAsync(bridge, requestId).ConfigureAwait(false);
        var subsystem = PlanSubsystem(swApp, uiTarget, extractor, DrawingModelIdOrDefault(envelope),
            DrawingStandardAnswerWire.AskingOf(envelope.Payload));
        var replica = await SourcesOf(swApp, envelope).ForAsync(modelPath, ct).ConfigureAwait(false);
        var replicaTurn = await AnsweredWithAReplicaAsync(envelope, bridge, replica, subsystem,
            transcript, modelPath, request, ct).ConfigureAwait(false);
        // When a replica answered the turn, no plan is made. A miss is carried forward instead and
        // named in the standard-use lines below.
        if (replicaTurn.Answered) return;

        var plan = await subsystem.PlanAsync(modelPath, ProgressTo(bridge, requestId), request, ct,
            await SignedInDrawnByAsync().ConfigureAwait(false), ChatScopeOf(envelope)).ConfigureAwait(false);

        // A model the agent was never shown is a standard the user named, not one to guess — and one
        // an honest "don't know" in a sentence cannot serve: the turn below would run anyway. Park an
        // this-drawing-only question; the answer re-fires this whole request, which then survives or
        // not on its own terms. No fingerprint applies: nothing here began to move.
        if (plan is { Outcome: "needs_input", Ask: { } standardAsk })
        {
            await ParkOnStandardAskAsync(bridge, transcript,
                    new PendingDrawingStandardAsk(envelope, standardAsk, modelPath, request, PlanOnly: false),
                    plan.Message ?? "")
                .ConfigureAwait(false);
            return;
        }

        if (!plan.Success || plan.Plan is null)
        {
            Logger.Info($"[Bridge] drawing-generate: plan not produced — {plan.Message}");
            await ReplyThatNoPlanWasMadeAsync(bridge, requestId, transcript, plan, modelPath).ConfigureAwait(false);
            return;
        }

        // A plan can be produced and still not be executable. Its blocking issue messages are
        // joined with "; " into one reply.
        if (plan.ValidationReport is { IsExecutable: false } invalid)
        {
            var blocking = string.Join("; ", invalid.BlockingIssues.Select(i => i.Message));
            var msg = $"I can't generate this drawing yet — {blocking}";
            Logger.Info($"[Bridge] drawing-generate: plan not executable — {blocking}");
            transcript.Append("assistant", msg);
            await SendDrawingResponseAsync(bridge, requestId, msg);
            return;
        }

        Logger.Info($"[Bridge] drawing-generate: {plan.Plan.Sheets.Sum(s => s.Views.Count)} view(s), " +
                    $"model={Path.GetFileName(modelPath)} — executing immediately (no draft step).");

        var asked = AskedToRecreate(envelope, request);
        var lines = StandardUseLine.For(plan.StandardUse, asked, replicaTurn.Miss);
        // A reference the request did not ask to recreate, and which was not deemed the standard,
        // is never even LOOKED at — so no tier could have said a word about it, and saying "my
        // detectors' readings overrule it" would be a false reason. Name that instead, in the same
        // register as every other line of this run.
        if (replicaTurn.Miss is { } miss &&
            !lines.Any(line => line.Code == "drawings.couldNotRecreate"))
            Logger.Info($"[DrawingReplica] '{miss.Reference}' was not recreated ({miss.Reason}), and the " +
                $"drawing follows {plan.StandardUse?.ReferenceName ?? "no reference"}, so no line names the miss");
        SayDrawingLines(bridge, requestId, transcript, lines);
        await GenerateInItsSlotAsync(bridge, requestId, subsystem, modelPath, plan.Plan,
            TurnModelTier.ModelIdFrom(envelope.Payload), plan.LeadingNotice, transcript, "generate_now", envelope, ct).ConfigureAwait(false);
    }
}
