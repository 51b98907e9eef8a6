using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Session;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge
{
  public sealed partial class BridgeMessageHandler : IAgentMacroExecutor, IDrawingsAgentBridge
  {
    /// <summary>
    /// Settings → Standards → references added from the held picking plan: the plan's commit for the
    /// user's answers is uploaded, learned, swapped and settled (and made a new standard of, when one
    /// was asked for) through <see cref="StandardPickCommit"/>; refusals the user may still add anyway
    /// keep the plan held for that answer.
    /// </summary>
    private async Task HandleSettingsStandardCommitReferencesAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
      var request = ReferenceCommitRequest.Of(envelope.Payload);
      // The plan is taken, not read, so a second commit with the same plan id finds nothing and
      // answers action_failed; a null request skips the lookup entirely.
      var held = request is null ? null : _referencePlan.Take(request.PlanId, ScopeOf(request.StandardId));
      var commit = request is null ? null : held?.CommitFor(request);
      if (commit is null)
      {
        SettingsOperationLog.Record(CommitReferencesOperation, false);
        await SendLearnResultAsync(bridge, envelope.RequestId, false, cancelled: false, error: "action_failed", files: new JArray()).ConfigureAwait(false);
        return;
      }

      var plan = held!.Plan;
      await SignedInWork.RunAsync(plan.Scope,
        "adding references to '" + plan.Scope.StandardId + "'",
        async () =>
        {
          var scope = plan.Scope;
          var writes = new HostStandardPickWrites(
            lease => new DrawingStandardClient(lease),
            plan.Typing,
            (into, status) => PushPickStatusAsync(bridge, into, held.AttachmentIds, status),
            (into, uploads) => LearnPickAsync(bridge, into, uploads, held.AttachmentIds, request!.Terms),
            (standards, standardId) => standards.DeleteStandardAsync(standardId, scope.Lease.Ended));
          var committed = await new StandardPickCommit(writes).RunAsync(scope, commit).ConfigureAwait(false);
          _referencePlan.HoldToAddAnyway(held, committed);
          await AnswerCommittedAsync(bridge, envelope.RequestId, committed, CommitReferencesOperation).ConfigureAwait(false);
        },
        () => AnswerStoppedAddAsync(bridge, envelope.RequestId)).ConfigureAwait(false);
    }

    /// <summary>
    /// This is the answer when signed-in work stops: cancelled true, no error, no files.
    /// </summary>
    private static Task AnswerStoppedAddAsync(IWebViewBridge bridge, string requestId)
      => SendLearnResultAsync(bridge, requestId, false, cancelled: true, error: null, files: new JArray());

    private async Task HandleSettingsStandardRetryReferenceAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
      // A missing standardId becomes an empty string rather than null, so ScopeOf always receives
      // a string.
      var scope = ScopeOf((envelope.Payload?["standardId"]?.ToString() ?? "").Trim());
      using var copies = await StoredReferenceCopies.FetchAsync(new DrawingStandardClient(scope.Lease), scope.StandardId,
        envelope.Payload?["artifactId"]?.ToString(), DrawingStandardWire.SaysLearning(bridge, scope)).ConfigureAwait(false);
      var refusal = copies.Refusal;
      // A refusal while fetching the stored copies ends the retry before any sign-in work or
      // learning starts.
      if (refusal is not null)
      {
        SettingsOperationLog.Record(RetryReferenceOperation, false);
        await SendLearnResultAsync(bridge, envelope.RequestId, false, cancelled: false, error: refusal, files: new JArray()).ConfigureAwait(false);
        return;
      }

      await SignedInWork.RunAsync(scope, "learning a reference of '" + scope.StandardId + "' again", async () =>
      {
        // A retry starts with a fresh, empty id map; AttachmentIdOf fills it with new ids as paths
        // are met.
        var learn = await LearnPickAsync(bridge, scope, copies.Uploads, attachmentIds: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
          terms: LearnTermsWire.Of(envelope.Payload)).ConfigureAwait(false);
        // Unlike the commit path, a retry settles the reference type again after learning, because
        // the stored copies already have a type the new learn may change.
        var committed = await new ReferenceTypeSettling(StandardFileWrites()).SettledAsync(scope,
          new CommittedPick(copies.Uploads, Array.Empty<RefusedReference>(), learn)).ConfigureAwait(false);
        await AnswerCommittedAsync(bridge, envelope.RequestId, new[] { committed }, RetryReferenceOperation).ConfigureAwait(false);
      }, () => AnswerStoppedAddAsync(bridge, envelope.RequestId)).ConfigureAwait(false);
    }

    private async Task<PickLearn> LearnPickAsync(IWebViewBridge bridge, DrawingArtifactScope scope,
      IReadOnlyList<DrawingArtifactUpload> uploads, Dictionary<string, string> attachmentIds,
      LearnTerms terms)
    {
      var stored = StoredOf(uploads, attachmentIds);
      var attached = DrawingStandardAttachmentIdentity.AttachedReferences(stored.Select(reference => reference.Path).ToList());
      // If none of the stored files is attached, learning is skipped and NotAttempted is returned
      // rather than Failed.
      if (attached.Count == 0)
        return PickLearn.NotAttempted;

      // WHY: Learning opens the files in SolidWorks, which saves Model.SLDPRT on close unnoticed -
      // the one failure the model-may-have-changed notice promises never to happen.
      var learning = Guid.NewGuid().ToString("N");
      // The marker is remembered before learning and forgotten in finally, so ModifiedSince on
      // either the success or the failure path reports only saves made during this run.
      PartsSaved.Remember(learning);
      try
      {
        var learned = DrawingReferenceLearnOutcome.Of(
          await AutoLearnAsync(bridge, stored, scope, terms).ConfigureAwait(false), attached);
        return new PickLearn(learned, DrawingReferenceAddPolicy.LearnStateOf(learned))
        {
          LeftModified = PartsSaved.ModifiedSince(learning)
        };
      }
      catch (OperationCanceledException) when (scope.Lease.Ended.IsCancellationRequested)
      {
        throw; // WHY: learning runs off the user's ask — the lease ending ends it, quietly
      }
      catch (Exception ex)
      {
        // WHY: Settings operations have no ActiveTurn, so nothing else records this — without this
        // line a meaningless catch left no trace of the 2026-07-24 15:12 Failed result.
        Logger.Error($"[Settings] reference learning failed: {ex.Message}");
        // Any failure other than the lease ending becomes a Failed state instead of an exception,
        // so one bad pair does not stop the loop over the remaining pairs.
        return PickLearn.NotAttempted with
        {
          State = DrawingReferenceLearnState.Failed,
          LeftModified = PartsSaved.ModifiedSince(learning)
        };
      }
      finally
      {
        PartsSaved.Forget(learning);
      }
    }

    /// <summary>Sends the Settings → Standards result for committed references — the one
    /// place all add paths (the no-plan dialog flow and the held-plan flow) report through,
    /// so the Edit-tab verdict and its reason wording cannot drift between them. Out of the
    /// body: it carries a 25-line payload literal that buried the session logic.</summary>
    private async Task AnswerCommittedAsync(IWebViewBridge bridge, string requestId,
      IReadOnlyList<CommittedPick> committed, string operation)
    {
      // The verdict is folded over every pick, so Success and the counts describe the whole batch
      // rather than its last pair.
      var verdict = DrawingReferenceAddVerdict.Of(committed.Select(pick => pick.Verdict));
      SettingsOperationLog.Record(operation, verdict.Success);
      // WHY this line: pre-hold every learned pair in one batch — learning never types, and
      // the agent used to spend a round trip per pair guessing the first answer (2026-07-28).
      var typing = TypeSettling.Hold(committed);
      await SendLearnResultAsync(bridge, requestId, verdict.Success,
        cancelled: false,
        error: verdict.Error,
        files: new JArray(committed.SelectMany(pick => pick.Rows.Select(upload => upload.ToPayload(pick.Learn.Outcome)))),
        savedCount: verdict.SavedCount, failedCount: verdict.FailedCount, notLearnableCount: verdict.NotLearnableCount,
        // WHY: the Edit tab must say "learned from this reference" — the OK file, not the
        // pre-learned mass total, is what justifies the claim.
        learnedCount: verdict.LearnedCount, typing: typing).ConfigureAwait(false);
    }

    private static Task PushPickStatusAsync(IWebViewBridge bridge, DrawingArtifactScope scope,
      Dictionary<string, string> attachmentIds, PickFileStatus status)
      => DrawingStandardWire.PushStatusAsync(bridge, scope, AttachmentIdOf(attachmentIds, status.Path),
        Path.GetFileName(status.Path), status.Status, status.Reason, status.Limit, status.NamesakePath);

    private async Task<IReadOnlyList<DrawingArtifactUpload>> UploadPickAsync(IWebViewBridge bridge, DrawingArtifactScope scope,
      IReadOnlyList<string> paths, Dictionary<string, string> attachmentIds)
    {
      // WHY: This palette message queue is separate from the /execute queue, so a request here
      // could interleave with drawing generation on the same SolidWorks UI thread.
      // The same process keeps the real SolidWorks model open too; never open a second instance.
      var swApp = GetSldWorksFromExecutor();
      var pick = StandardReferencePick.Of(paths, DrawingModelReferences.Reader(swApp, SolidWorksThread), PickedFiles.OnDisk);
      // When the pick has nothing to upload, no client request is built and an empty list is
      // returned.
      if (pick.UploadsNothing)
        return Array.Empty<DrawingArtifactUpload>(); // WHY: No file to upload — one the loop could never finish — has had the request built.
      return await StandardPickUpload.Into(new DrawingStandardClient(scope.Lease), scope, status => PushPickStatusAsync(bridge, scope, attachmentIds, status))
        // WHY: This ends after the pick has been inspected because the picked pairs are still open.
        .RunAsync(pick, () => AttachedReferenceTyping.ClassifyPairs(pick.Pairs, swApp, SolidWorksThread), scope.Lease.Ended).ConfigureAwait(false);
    }

    private static List<StoredReference> StoredOf(IEnumerable<DrawingArtifactUpload> uploads,
      Dictionary<string, string> attachmentIds)
      => uploads.Select(upload => upload.StoredAs(AttachmentIdOf(attachmentIds, upload.Path))).OfType<StoredReference>().ToList();

    /// <summary>
    /// This adds to the caller's map: a path seen for the first time gets a new 32-hex-digit id,
    /// and later lookups of that path return the same id.
    /// </summary>
    private static string AttachmentIdOf(Dictionary<string, string> attachmentIds, string path)
      => attachmentIds.TryGetValue(path, out var id) ? id : attachmentIds[path] = Guid.NewGuid().ToString("N");

    /// <summary>
    /// WHY this handler lives in C# rather than the WebView (2026-07-27): a single HTML file input
    /// only ever carried one file path out, so the standard's template could be replaced but never
    /// added to — learning pools and advanced questions went unreachable. The native picker
    /// returns real host paths, which is what the backend's artifact upload takes.
    /// </summary>
    private async Task HandleSettingsTemplateUploadAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
      var standardId = (envelope.Payload?["standardId"]?.ToString() ?? "").Trim();
      var filter = DrawingReferenceKinds.OpenFileDialogFilter("Drawing templates", DrawingReferenceKinds.ExtensionsOfType("drawing_template"));
      var files = ShowSettingsFilePicker("Select a drawing template", filter, multiselect: false);
      // A cancelled picker reports cancelled and success true with no error; a missing standard
      // reports standard_not_selected. When both happen, cancelled wins the success flag.
      if (standardId.Length == 0 || files.Length == 0)
      {
        await SendTemplateResultAsync(bridge, envelope.RequestId, files.Length == 0, standardId, cancelled: files.Length == 0,
          error: standardId.Length == 0 ? "standard_not_selected" : null);
        return;
      }
      var path = files[0];
      var standards = Standards();
      // WHY per-scope (2026-08-20): the whole method used to live in one lease scope and ride the
      // decision delay every dialog opens with — see SignedInWork.BeforeLongRun, and the
      // 2026-08-20 freeze: the upload died mid-pick while the other files' results were pushed onto
      // the page afterwards.
      var uploaded = await standards.UploadArtifactAsync(standardId, Path.GetFileName(path), path).ConfigureAwait(false);
      if (!uploaded.Ok)
      {
        SettingsOperationLog.Record("template_upload", false);
        await SendTemplateResultAsync(bridge, envelope.RequestId, false, standardId, error: uploaded.FailureReason);
        return;
      }
      var artifact = uploaded.Saved;
      // WHY (2026-08-20): only a template is activated — the endpoint refuses any other artifact
      // type with a 400, and activating one beside a failed type check left the standard
      // contradicting itself (an active artifact badged rejected).
      var activated = artifact.ArtifactType == "drawing_template"
        && await standards.SetActiveTemplateAsync(standardId, artifact.ArtifactId, "artifact").ConfigureAwait(false);
      // The cached active standard is dropped only when something changed, so a failed activation
      // keeps the cache.
      if (activated)
        ActiveStandard.Invalidate();
      SettingsOperationLog.Record("template_upload", activated);
      await SendTemplateResultAsync(bridge, envelope.RequestId, activated, standardId, artifact.ArtifactId,
        error: activated ? null : "template_not_activated");
    }

    private async Task HandleSettingsArtifactDeleteAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
      var standardId = (envelope.Payload?["standardId"]?.ToString() ?? "").Trim();
      var artifactId = (envelope.Payload?["artifactId"]?.ToString() ?? "").Trim();
      // Empty ids short-circuit before the client is built, so they fail as action_failed without
      // a server call.
      var deleted = standardId.Length > 0 && artifactId.Length > 0
        && await new StandardFiles(StandardFileWrites()).RemovedAsync(ScopeOf(standardId), artifactId).ConfigureAwait(false);
      if (deleted)
        ActiveStandard.Invalidate();
      SettingsOperationLog.Record("artifact_delete", deleted);
      await bridge.SendAsync(new BridgeEnvelope
      {
        Type = "settings-artifact-result",
        RequestId = envelope.RequestId,
        Payload = new JObject
        {
          ["success"] = deleted,
          ["standardId"] = standardId,
          ["artifactId"] = artifactId,
          ["error"] = deleted ? null : "action_failed"
        }
      });
    }

    private static HostStandardFileWrites StandardFileWrites() => new(lease => new DrawingStandardClient(lease));

    private string[] ShowSettingsFilePicker(string title, string filter, bool multiselect)
      => HostFilePicker.Show(SolidWorksThread, title, filter, multiselect);

    private static Task SendStandardResultAsync(IWebViewBridge bridge, string requestId, string action, bool success, string standardId = null,
      string displayName = null, string error = null, int? limit = null)
      => bridge.SendAsync(new BridgeEnvelope
      {
        Type = "settings-standard-result",
        RequestId = requestId,
        Payload = new JObject
        {
          ["action"] = action,
          ["success"] = success,
          ["standardId"] = standardId,
          ["displayName"] = displayName,
          ["error"] = error,
          ["limit"] = limit
        }
      });

    private static Task SendLearnResultAsync(IWebViewBridge bridge, string requestId, bool success, bool cancelled,
      string error, JArray files, int savedCount = 0, int failedCount = 0, int notLearnableCount = 0, int learnedCount = 0,
      ReferenceTypingPayload typing = null)
      => bridge.SendAsync(new BridgeEnvelope
      {
        Type = "settings-standard-learn-result",
        RequestId = requestId,
        Payload = new JObject
        {
          ["success"] = success,
          ["cancelled"] = cancelled,
          ["error"] = error,
          ["files"] = files,
          ["savedCount"] = savedCount,
          ["failedCount"] = failedCount,
          ["notLearnableCount"] = notLearnableCount,
          ["learnedCount"] = learnedCount,
          ["typing"] = typing is null ? null : AgentProgressWire.ToJObject(typing)
        }
      });

    private static Task SendTemplateResultAsync(IWebViewBridge bridge, string requestId, bool success, string standardId,
      string artifactId = null, string choice = null, bool cancelled = false, string error = null)
      => bridge.SendAsync(new BridgeEnvelope
      {
        Type = "settings-template-result",
        RequestId = requestId,
        Payload = new JObject
        {
          ["success"] = success,
          ["standardId"] = standardId,
          ["artifactId"] = artifactId,
          ["choice"] = choice,
          ["cancelled"] = cancelled,
          ["error"] = error
        }
      });

    private async Task HandleDrawingExecuteAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
      var requestId = envelope.RequestId;
      var chatId = await EnsureChatForTurnAsync(ChatOf(envelope), null, requestId, bridge).ConfigureAwait(false);
      // The payload may be absent; it is created here so the chat id can be written into it before
      // the turn reads it.
      envelope.Payload ??= new JObject();
      envelope.Payload["chatId"] = chatId;
      // The chat scope is disposed when the handler returns, which is after the whole drawing turn
      // has finished.
      using var _chatScope = UsageRequestContext.EnterChat(chatId);
      await RunDrawingTurnAsync(bridge, envelope, ExecuteTraceInput, DrawingGenerationFailure,
        ct => DrawingExecuteTurnAsync(envelope, bridge, chatId, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs in the chat's slot (through <see cref="RunDrawingTurnAsync"/>) — together with the reply
    /// it gets from the held chat's reply, every request from the manual-execute path is what the
    /// 2026-09-04 companion race was: a drawing still generating while a new turn opened over it.
    /// </summary>
    private async Task DrawingExecuteTurnAsync(BridgeEnvelope envelope, IWebViewBridge bridge, string chatId, CancellationToken ct)
    {
      var requestId = envelope.RequestId;
      _drawingSessions.BindTurnToChat(requestId, chatId);
      var swApp = GetSldWorksFromExecutor();
      var extractor = _contextPipelineManager?.GetFeatureTreeExtractor();
      var uiTarget = _contextPipelineManager?.GetUiInvokeTarget();
      if (swApp is null || extractor is null)
      {
        await SendDrawingErrorAsync(bridge, requestId, new LocalizedText("drawings.solidWorksRequired", DrawingsNeedSolidWorks));
        return;
      }

      // Manual Plan->Execute path: resolve the stage model up front so refusal and per-attempt
      // cache stamp happen before exports — same contract as drawings-plan. Awaited on the
      // dispatcher (async Task burden — see RunOnDispatcherAsync); no Task.Run legs.
      var modelRefusal = await ResolveAndStampDrawingModelAsync(envelope, ct).ConfigureAwait(false);
      // The model is resolved and stamped before the plan is even read, so a refused model stops
      // the turn without any export work.
      if (await RefusedDrawingTurnAsync(bridge, requestId, chatId, modelRefusal))
        return;
      // The turns of the chat this reply is for, however much earlier they were: building is the
      // one step whose source is a logged card, not the inputs the request carries.
      var transcript = GetDrawingTranscript(chatId);
      var modelPath = envelope.Payload?["modelPath"]?.ToString();
      TellTheMissingParts(bridge, envelope, swApp, modelPath, transcript);

      DrawingPlan plan = null;
      var planToken = envelope.Payload?["plan"];
      // Only a JSON object is read as a plan. A string, array or null token and malformed JSON all
      // leave plan null and give the same "could not be read" reply.
      if (planToken is not null && planToken.Type == JTokenType.Object)
      {
        try
        {
          // The plan is read with System.Text.Json using case-insensitive names, not Newtonsoft,
          // even though the payload arrived as a JToken.
          plan = System.Text.Json.JsonSerializer.Deserialize<DrawingPlan>(planToken.ToString(), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (System.Text.Json.JsonException) { plan = null; }
      }
      if (plan is null)
      {
        await SendDrawingErrorAsync(bridge, requestId,
          new LocalizedText("drawings.generationFailed", "The approved drawing plan could not be read — ask for a fresh plan and approve it again."));
        return;
      }

      // QA checks are reconciled before the log line counts them, so the count logged is the count
      // that is generated.
      Vellafen.Drawings.Planning.ApprovedPlanNormalizer.ReconcileQaChecks(plan);
      Logger.Info($"[Bridge] drawing-execute: model={Path.GetFileName(modelPath ?? "")}, {plan.Sheets.Sum(s => s.Views.Count)} planned view(s), {plan.QaChecks.Count} QA check(s)");

      var subsystem = DrawingSubsystem(swApp, uiTarget, extractor);
      await GenerateInItsSlotAsync(bridge, requestId, subsystem, modelPath, plan,
        TurnModelTier.ModelIdFrom(envelope.Payload), null, transcript, "execute", envelope, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The one generate path: the manual execute button, a pending consent retried (an overwrite),
    /// a pending assembly save (the drawing the consent held, now with the member parts), and a
    /// Skybuddy job (a web job, which has no thread of its own to walk). Holds nothing while it
    /// waits: the reply comes back here only once the user has answered the question asked
    /// underneath it (<see cref="DrawingRequestAnswered"/>).
    /// </summary>
    private async Task GenerateInItsSlotAsync(
      IWebViewBridge bridge,
      string requestId,
      IDrawingSubsystem subsystem,
      string modelPath,
      DrawingPlan plan,
      string requestedModelId,
      string noticePrefix,
      DrawingChatTranscript transcript,
      string telemetryRun,
      BridgeEnvelope envelope,
      CancellationToken ct)
    {
      // A blank model path is answered as a gone model before any slot lookup, since SlotFor is
      // keyed by the path.
      if (string.IsNullOrWhiteSpace(modelPath))
      {
        await StopTheTurnAsync(bridge, requestId, transcript,
          new LocalizedText("drawings.generationFailed", DrawingPlanSubsystem.ModelGone(modelPath))).ConfigureAwait(false);
        return;
      }

      // The fingerprints are how a namesake drive-2 part is told apart.
      var slot = subsystem.SlotFor(modelPath, WhenVellafensDrawingExists.Ask, DrawingOverwriteGrant.For(envelope), plan.Meta?.SourceReferenceFingerprints, null);
      // Only a Write slot goes on to generate. Asks, Full and Held are answered and the turn ends
      // without drawing.
      if (slot is not GeneratedSlot.Write write)
      {
        await AnswerTheUnwrittenSlotAsync(bridge, requestId, transcript, slot, modelPath,
          asked => PendingDrawingConsent.Overwrite.ForPlan(envelope, modelPath, asked, plan, noticePrefix, requestedModelId, telemetryRun)).ConfigureAwait(false);
        return; // the answer wearing it went out before the dialog did
      }

      // WHY one step, not a member check here and the missing list in the retry: the parts this
      // message carries are decided twice, in two places, on two different fields, and a run
      // follows one branch — "saves 0/N" with no member names, two requests for what had to be one
      // (2026-08-07, and the 07-13 assignment that was never reported at all).
      var step = (await subsystem.AssemblySaveNeedAsync(modelPath, plan, ct).ConfigureAwait(false))
        .Given(TurnMissingParts.Of(envelope))
        .AnsweredBy(AssemblySaveAnswers.For(envelope));

      switch (step)
      {
        case AssemblySaveStep.Draw draw:
          // The user has already answered — generate now.
          await ExecutePlanCoreAsync(bridge, requestId, subsystem, write, plan,
            draw.Answer, requestedModelId, noticePrefix, transcript, telemetryRun, true, envelope, ct).ConfigureAwait(false);
          break;

        case AssemblySaveStep.Stop stop:
          await StopTheTurnAsync(bridge, requestId, transcript, DrawingSteps.AssemblyNotDrawn(stop.Why)).ConfigureAwait(false);
          break;

        case AssemblySaveStep.Ask ask:
          await AskToSaveTheAssemblyAsync(bridge, requestId, transcript,
            PendingDrawingConsent.AssemblySave.ForPlan(envelope, modelPath, ask, plan, noticePrefix, requestedModelId, telemetryRun)).ConfigureAwait(false);
          break;

        default:
          // An unknown step type throws rather than falling through, so a new step kind cannot
          // silently generate nothing.
          throw new InvalidOperationException($"an assembly-save step of {step.GetType().Name}");
      }
    }

    /// <summary>
    /// Tells the user about an unwritten drawing, asking for what the slot says. One home for the
    /// cases both turn kinds met — the manual execute button and a Skybuddy job parked in
    /// <c>drawings.progress</c> were told different things for the same saved drawing.
    /// </summary>
    private async Task AnswerTheUnwrittenSlotAsync(
      IWebViewBridge bridge,
      string requestId,
      DrawingChatTranscript transcript,
      GeneratedSlot slot,
      string modelPath,
      Func<ProvenDrawing, PendingDrawingConsent.Overwrite> pendingOverwrite)
    {
      switch (slot)
      {
        case GeneratedSlot.Asks asks:
          DrawingTelemetry.Emit("save_overwrite_blocked", new { model = modelPath, existing = Path.GetFileName(asks.Drawing.Path) });
          await AskToOverwriteAsync(bridge, requestId, transcript,
            pendingOverwrite(asks.Drawing), GeneratedSlotReplies.Asks(asks.Drawing, modelPath), 1).ConfigureAwait(false);
          break;

        case GeneratedSlot.Full:
          await StopTheTurnAsync(bridge, requestId, transcript, GeneratedSlotReplies.Full(modelPath)).ConfigureAwait(false);
          break;

        case GeneratedSlot.Held held:
          await StopTheTurnAsync(bridge, requestId, transcript, DrawingSteps.HeldOpen(held.Drawing)).ConfigureAwait(false);
          break;

        default:
          throw new InvalidOperationException($"a slot asked about was resolved to {slot.GetType().Name}");
      }
    }

    /// <summary>
    /// States what the user was told into the chat log first: the reply is sent straight away, and
    /// that reply is all the agent later reads of this turn — so what a message only displayed is
    /// an outcome the next turn cannot reason from or recover.
    /// </summary>
    private async Task StopTheTurnAsync(IWebViewBridge bridge, string requestId, DrawingChatTranscript transcript, LocalizedText said)
    {
      // The transcript is the agent's on questions (a turn that hears only 'cancel' guesses what
      // "them" means), but a Skybuddy job's questions come up one at a time and the handler
      // remembers each answer: log a householder's answers and a later prompt would replay them as
      // the member's messages. A job's system summary drops scraps; replaying one would be wrong.
      transcript?.Append("assistant", said.Transcript);
      // The transcript is null-checked while the send is not, so a turn without a transcript still
      // gets its reply.
      await SendDrawingErrorAsync(bridge, requestId, said).ConfigureAwait(false);
    }
  }
}
