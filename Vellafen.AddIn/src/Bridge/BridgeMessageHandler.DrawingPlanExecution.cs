/*
 * Takes a plan whose target slot is already resolved and drives it to a finished drawing turn. The
 * subsystem generates and places the views. If a drawing file came out, the code reviews it,
 * refines it, saves it, assesses release readiness and builds a DrawingOutcome, optionally through
 * release gates and a critique. Every stage feeds one GeneratedDrawingAnswer and emits telemetry
 * plus trace spans numbered 1 to 3. At the end the turn is answered or stopped only when the
 * caller asked for that, and the DrawingExecution is returned in every case.
 */
using System.Threading.Channels;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Session;
using System.Text.Json;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.Drawings;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline;
namespace Vellafen.AddIn.Core.Bridge;

public sealed partial class BridgeMessageHandler
    : IAgentMacroExecutor, IDrawingsAgentBridge
{
    /// <summary>
    ///     Draws a plan into the slot its turn resolved. A turn the drawing answers gets the
    ///     worded reply (or the stop) here; an agent round or a batch item only gets the execution
    ///     back and words the turn itself.
    /// </summary>
    private Task<DrawingExecution> ExecutePlanCoreAsync(
        IWebViewBridge bridge,
        string requestId,
        IDrawingSubsystem subsystem,
        GeneratedSlot.Write slot,
        DrawingPlan plan,
        AssemblySaveAnswer assemblySave,
        string requestedModelId,
        string? noticePrefix,
        DrawingChatTranscript transcript,
        string telemetryRun,
        bool answersTheTurn,
        BridgeEnvelope envelope,
        CancellationToken ct) =>
        GenerateAfterResolveAsync(bridge, requestId, envelope, transcript, slot, subsystem, plan, assemblySave,
            telemetryRun, requestedModelId, noticePrefix, answersTheTurn, ct);

    /// <summary>
    ///     Everything after the model resolves: place the views, review and
    ///     save the drawing, judge its release state and answer the turn.
    /// </summary>
    private async Task<DrawingExecution> GenerateAfterResolveAsync(
        IWebViewBridge bridge,
        string requestId,
        BridgeEnvelope envelope,
        DrawingChatTranscript transcript,
        GeneratedSlot.Write slot,
        IDrawingSubsystem subsystem,
        DrawingPlan plan,
        AssemblySaveAnswer assemblySave,
        string telemetryRun,
        string requestedModelId,
        string? noticePrefix,
        bool sendResponse,
        CancellationToken ct)
    {
        // The model path is read from the resolved slot target, and every later telemetry, trace
        // and model read uses it.
        var requestedPath = slot.Target.ModelPath;
        // BeginRun comes before any Emit so that the plan and every later event are attributed to
        // this run.
        DrawingTelemetry.BeginRun(telemetryRun, requestedPath);
        DrawingTelemetry.Emit("execute_plan",
            new { modelPath = requestedPath, plan });
        // Trace spans are seeded with the plan before the first DrawingTraceSpans.Add below
        // records step 1.
        DrawingTraceSpans.Seed(plan, requestedPath, requestedModelId);
        SendDrawingProgress(bridge, requestId, DrawingSteps.PlacingViews);
        // Null sheets or null view lists count as zero; for example, sheets with 3 views, 2 views
        // and null Views give 5 planned views.
        var plannedViews = plan.Sheets?.Sum(s => s.Views?.Count ?? 0) ?? 0;
        var placingStarted = DrawingTraceSpans.NowMs();
        // GenerateAsync reports progress to the same request, and its result drives everything
        // below: success, path, views, outcome, held slot and passed-over models.
        var result = await subsystem.GenerateAsync(
                slot.Target, plan, assemblySave,
                ProgressTo(bridge, requestId), ct)
            .ConfigureAwait(false);
        // This is step 1 of the trace. The saved name shows "-" when no path came back, and a
        // failure with no message is recorded as "generation failed".
        DrawingTraceSpans.Add(
            "drawing.generate",
            $"model={Path.GetFileName(requestedPath ?? "")}, plannedViews={plannedViews}",
            $"success={result.Success}, created={result.CreatedViews.Count}, "
                + $"saved={(string.IsNullOrWhiteSpace(result.DrawingPath) ? "-" : Path.GetFileName(result.DrawingPath))}, "
                + $"skippedRequired={result.SkippedRequired.Count}, warnings={result.Warnings.Count}",
            result.Success, result.Success ? null : result.Message ?? "generation failed", placingStarted,
            stepIndex: 1);
        Logger.Info($"[Bridge] {telemetryRun}: success={result.Success}, path={result.DrawingPath}, "
            + $"created={result.CreatedViews.Count}, skippedRequired={result.SkippedRequired.Count}, "
            + $"warnings={result.Warnings.Count}");
        // modelsLeftOpen adds the models the slot passed over to those generation passed over, for
        // example 1 + 2 = 3.
        DrawingTelemetry.Emit("save",
            new
            {
                success = result.Success,
                path = string.IsNullOrWhiteSpace(result.DrawingPath)
                    ? null
                    : Path.GetFileName(result.DrawingPath),
                createdNewAssembly = slot.Target.Replacing is not null,
                supersededAssembly = result.Replaced is not null,
                modelsLeftOpen = slot.PassedOver.Count + result.PassedOver.Count,
                viewsPlaced = result.CreatedViews.Count,
                warnings = result.Warnings.Count
            });

        // The answer is built as paragraphs, in the order they should read.
        var answer = new GeneratedDrawingAnswer(result);

        // When generation reports a model change, its model path is registered against this
        // request id.
        if (result.ModelChange is {} holdover)
            PartsSaved.Told(requestId, holdover.ModelPath);

        // Each line about existing drawings goes to the live log now and is also kept as a notice
        // in the final answer.
        foreach (var line in GeneratedSlotReplies.ExistingDrawings(
                     slot, result.PassedOver, result.Replaced, result.DrawingPath))
        {
            SendDrawingLog(bridge, requestId, line);
            answer.Notice(line);
        }

        // outcome stays null unless the review path below produces one or the generation result
        // supplies one.
        DrawingOutcome? outcome = null;
        // This holds the outcome as it stood once the measuring checks finished, so the catch
        // block can keep their result if a later step throws.
        DrawingOutcome? measuringOutcome = null;
        // This is set only after the checks read a final layout. The catch block treats null as
        // "no checks ran", and ReleaseChecks uses the value as its evidence.
        DrawingLayoutSnapshot? artifactLayoutEvidence = null;
        // The review runs only when generation succeeded and returned a non-blank drawing path;
        // otherwise control goes straight to the release checks with no evidence.
        if (result.Success && result.DrawingPath is { } drawingPath
                           && !string.IsNullOrWhiteSpace(drawingPath))
        {
            // The created views are copied into one list, so the session draft, the refine pass
            // and the assessment all work from the same set.
            var createdViews = result.CreatedViews.ToList();
            // The draft is remembered under the request id before any review step, and that
            // happens outside the try block.
            _drawingSessions.RememberDraftOfTurn(requestId,
                new SessionDraft(drawingPath, requestedPath, plan, createdViews));
            // Showing the drawing sits outside the try, so an exception from it is not turned into
            // an "unverified" outcome.
            await subsystem.ShowDrawingAsync(drawingPath, ct).ConfigureAwait(false);

            try
            {
                SendDrawingProgress(bridge, requestId, DrawingSteps.CheckingLayout);

                // Read the conversation once, so everything downstream (and the
                // refine pass) works from the same task statement.
                var artifactRequest = await DrawingInstructionsForAsync(
                        ChatOf(envelope), ct)
                    .ConfigureAwait(false);

                // The instructions pass gets the drawing, plan, views, model geometry and rendered
                // transcript, and it may return a notice for the answer.
                var preparationNotice = await DrawingInstructionsPass.SaidAfterAsync(
                        artifactRequest,
                        DrawingInstructionsPass.Refining(
                            _bedrockChatClient,
                            _webSearchClient,
                            requestedModelId,
                            envelope.Payload?["permissionTier"]?.ToString(),
                            new DrawingInstructionsSheet(
                                subsystem,
                                drawingPath,
                                plan,
                                createdViews,
                                DrawingModel.Read(requestedPath, plan),
                                transcript.RenderForPrompt(),
                                ProgressTo(bridge, requestId),
                                line => SendDrawingLog(bridge, requestId, line))),
                        ct)
                    .ConfigureAwait(false);
                if (preparationNotice is not null)
                    answer.Notice(preparationNotice);

                // The refinement result supplies EditsApplied, the surviving Final review
                // (snapshot, document, visual review, measurements), a report and diagnostics used
                // further down.
                var refinement = await RefineUntilReadableAsync(
                        bridge, requestId, subsystem,
                        drawingPath, requestedPath, plan,
                        createdViews, requestedModelId,
                        envelope, artifactRequest, ct)
                    .ConfigureAwait(false);
                // Saving after refinement is what puts the refine edits on disk.
                var save = await subsystem.SaveAsync(drawingPath, ct)
                    .ConfigureAwait(false);
                if (!save.Saved)
                {
                    Logger.Warn("[Bridge] drawing-refine (auto): post-refine save did not land — "
                                + save.Reason);
                    // The not-saved notice always goes to the live log, but it joins the answer
                    // only when at least one edit was applied.
                    var notice = DrawingSteps.EditsNotSaved(save.Reason);
                    SendDrawingLog(bridge, requestId, notice);
                    // The edits are live in memory but not on disk, so the
                    // answer says so when any were applied.
                    if (refinement.EditsApplied > 0)
                        answer.Notice(notice);
                }
                else if (refinement.EditsApplied > 0)
                {
                    Logger.Info($"[Bridge] drawing-refine (auto): saved {refinement.EditsApplied} edit(s) to {save.Path}");
                }

                // Save notices are logged and added as remarks whether or not the save landed.
                LogDrawingDiagnostics(save.Notices);
                foreach (var note in save.Notices) answer.Remark(note);

                var assessmentStarted = DrawingTraceSpans.NowMs();
                // The layout from the refinement's final review is reused; the layout is read
                // fresh from the drawing only when refinement left no final review.
                var finalLayout = refinement.Final?.Snapshot
                                  ?? await subsystem.ReadLayoutAsync(
                                          drawingPath, plan,
                                          createdViews,
                                          ct)
                                      .ConfigureAwait(false);

                var modelGeometry = DrawingModel.Read(requestedPath, plan);
                var standard = await StandardThePlanCameFromAsync(
                        plan, envelope, ct)
                    .ConfigureAwait(false);
                // The assessment combines the final layout, plan, model geometry and the standard
                // the plan came from, plus the drawn document when refinement kept one.
                var assessment = DrawingReleaseAssessment.Evaluate(
                    finalLayout, plan, modelGeometry, standard,
                    drawn: refinement.Final?.Document);
                var planReport = assessment.PlanReport;
                var layoutReport = assessment.LayoutReport;
                var qualityReport = assessment.QualityReport;
                var expectations = DrawingExpectations.Compile(plan, modelGeometry);
                // Expectations compiled from the plan and geometry are checked here. Each one ends
                // up met, unmet or unmeasured, and the log line reports all three counts.
                var unmet = DrawingExpectations.Evaluate(expectations,
                    planReport, finalLayout, modelGeometry?.Geometry);
                var sources = DrawingSources.Of(
                    plan,
                    finalLayout,
                    assessment.Judgement,
                    result.DimensionSupply);
                Logger.Info(
                    $"[Bridge] drawing-qa: {planReport.Summarize()} | {layoutReport.Summarize()} | "
                    + $"expectations {unmet.MetCount} met / {unmet.Unmet.Count} unmet"
                    + $" / {unmet.Unmeasured.Count} unmeasured");
                answer.Checked(sources, refinement.Report);

                // What the review actually measured.
                artifactLayoutEvidence = finalLayout;

                // The trace summary leaves out the unmeasured count that the log line above
                // includes.
                var assessmentSummary =
                    planReport.Summarize() + " | " + layoutReport.Summarize()
                    + " | expectations " + unmet.MetCount
                        + " met / " + unmet.Unmet.Count + " unmet";
                // This is step 3 of the trace; the error text "drawing is not release-ready" is
                // set only when the assessment says the drawing is not ready.
                DrawingTraceSpans.Add(
                    "drawing.qa",
                    $"views={createdViews.Count}",
                    assessmentSummary,
                    assessment.ReleaseReady,
                    assessment.ReleaseReady ? null : "drawing is not release-ready",
                    assessmentStarted,
                    stepIndex: 3);

                outcome = DrawingOutcomeBuilder.FromAssessment(
                    assessment, finalLayout, unmet,
                    refinement.Diagnostics);
                // When a final review survived, its visual review is attached as a copy whose
                // Added list is empty.
                if (refinement.Final is { } survivingReview)
                    outcome = DrawingOutcomeBuilder.WithVisualReview(outcome, survivingReview.Visual with
                    {
                        Added = Array.Empty<VisualRevision>()
                    });
                DrawingDocumentModel? gateDocument = null;
                // Both branches set measuringOutcome before any step that might follow, so a later
                // failure can fall back to it.
                if (DrawingReleaseGates.RunOnGeneration())
                {
                    // The gates run with settle: false on the drawing as saved above, and they
                    // return a gated outcome, a summary and the document they measured.
                    var (gatedOutcome, gateSummary, gatedDocument) = await ReleaseGates.ApplyReleaseGatesAsync(
                            subsystem, drawingPath, outcome, ct,
                            program: plan.Program,
                            settle: false,
                            modelGeometry)
                        .ConfigureAwait(false);
                    gateDocument = gatedDocument;
                    outcome = DrawingOutcomeBuilder.WithProgramMarkers(gatedOutcome, plan.Program?.Markers);
                    // measuringOutcome is taken before the critique, so critic findings never
                    // reach the fallback outcome used by the catch block.
                    measuringOutcome = outcome;
                    Logger.Info("[Bridge] drawing release gates: "
                                + gateSummary);

                    // Structural review of the document the gates measured.
                    var critique = await ReleaseGates.CritiqueAsync(
                            subsystem, drawingPath, gatedDocument,
                            DrawingModelIdOrDefault(envelope), ct)
                        .ConfigureAwait(false);
                    // The critique can return nothing. When it returns a value, its first item
                    // holds the critics merged into the outcome and its second item holds the text
                    // that is logged.
                    if (critique is { } crit)
                    {
                        outcome = DrawingOutcomeBuilder.WithCritics(outcome, crit.Item1);
                        Logger.Info("[Bridge] drawing critique: " + crit.Item2);
                    }
                }
                else
                {
                    outcome = DrawingOutcomeBuilder.WithProgramMarkers(outcome, plan.Program?.Markers);
                    // Without gates, dimensions that point at nothing are checked against the
                    // refinement's measurements, which may be null when no final review exists.
                    var measured = refinement.Final?.Measured;
                    outcome = DrawingOutcomeBuilder.WithDimensionsThatPointAtNothing(outcome, measured);
                    measuringOutcome = outcome;
                }
                var sheetPrecedent = ReferencePrecedent.Following(
                    plan, finalLayout);
                // gateDocument is null when the gates did not run, so ViewsOnPaper then has only
                // the final layout to work from.
                var views = ViewsOnPaper.Of(gateDocument, finalLayout);
                outcome = DrawingOutcomeBuilder.FollowingTheReference(outcome, sheetPrecedent, views);
                // The reference precedent is applied to measuringOutcome as well, keeping it in
                // step with outcome apart from any critics.
                if (measuringOutcome != (DrawingOutcome?)null)
                    measuringOutcome = DrawingOutcomeBuilder
                        .FollowingTheReference(measuringOutcome, sheetPrecedent, views);
                // The layout quality score is recorded only when a trace context is current.
                AgentTraceContext.Current?.SetScore(
                    "drawing-layout",
                    qualityReport.Composite,
                    qualityReport.Summarize());
                DrawingTelemetry.Emit("qa",
                    new
                    {
                        plan = planReport,
                        layout = layoutReport,
                        quality = qualityReport,
                        expectationsMet = unmet.MetCount,
                        expectationsUnmet = unmet.UnmetLines(),
                        sources,
                        finalLayout
                    });
            }
            catch (Exception qaEx) when (!DrawingTurnStop.Describes(qaEx))
            {
                // The placement still stands and the caller gets the message.
                Logger.Error($"[Bridge] drawing-refine (auto) failed: {qaEx}");
                // Exceptions that DrawingTurnStop.Describes match are excluded by the filter, so
                // they leave the method uncaught.
                var phrase = UserFacingFailure.Describe(qaEx);
                // The answer is marked unchecked only when no final layout had been measured.
                if (artifactLayoutEvidence is null)
                    answer.Unchecked(phrase);
                // A tail failure after the checks ran must not erase their
                // result: the outcome keeps the checks and adds the tail
                // marker. Only when no checks ran at all does the outcome
                // itself become the "unverified" record.
                if (measuringOutcome != (DrawingOutcome?)null)
                    outcome = DrawingOutcomeBuilder.WithProcessMarker(
                        measuringOutcome, "process.tail_failed",
                        $"The release checks ran, but a later step failed ({phrase}); their result stands.");
                else
                    outcome = DrawingOutcomeBuilder.Unverified(phrase);
                // The error is recorded under the step 2 "auto_refine" trace span whichever stage
                // inside the try actually threw.
                DrawingTelemetry.Emit("refine_error",
                    new { type = qaEx.GetType().Name, message = qaEx.Message });
                DrawingTraceSpans.Add(
                    "drawing.refine.auto", "mode=auto_refine", null,
                    false, qaEx.Message, DrawingTraceSpans.NowMs(), stepIndex: 2);
            }
        }

        // Release checks still open are sent as warnings, with null evidence when no review ran.
        foreach (var line in ReleaseChecks.StillOpenOn(
                     result, artifactLayoutEvidence, plan))
        {
            SendDrawingWarning(bridge, requestId,
                DrawingCaveatsSaid.ReleaseCheck(line));
        }

        // "Succeeded without evidence" and "never checked" are the same
        // release state, so the gap is filled here.
        if (result.Success && outcome is null)
            outcome = DrawingOutcomeBuilder.Unverified(
                "no drawing file was saved");

        // A program-run outcome from generation either becomes the outcome when none exists, as
        // after a failed generation, or is merged into the existing one.
        if (result.Outcome is { } generateOutcome)
        {
            var use = outcome is null
                ? generateOutcome
                : DrawingOutcomeBuilder.WithProgramRun(outcome, generateOutcome);
            outcome = use;
        }
        // A null outcome here means generation failed and supplied no outcome, so the answer
        // carries no judgement.
        if (outcome is not null)
        {
            DrawingTelemetry.Emit("outcome", outcome);
            answer.Judged(outcome);
        }
        var response = new DrawingAnswer(answer.Said(noticePrefix),
                result.AssemblyNote);
        AgentTraceContext.Current?.SetResultSummary(response.Transcript);
        // Stop is set only when generation held a slot open; the stop branch below falls back to
        // the worded response otherwise.
        var execution = new DrawingExecution(result.Success, result.DrawingPath,
            response.Transcript, outcome)
        {
            Stop = result.HeldOpen is { } heldSlot
                ? DrawingSteps.HeldOpen(heldSlot)
                : null,
            AssemblyNote = result.AssemblyNote,
            Notices = answer.Notices.ToList(),
            NotAsPlanned = answer.NotAsPlanned,
            SkippedRequired = result.SkippedRequired,
            Check = answer.Check
        };
        // On success the reply is appended to the transcript before it is sent. A failed execution
        // is ended through StopTheTurnAsync instead of a drawing response.
        if (sendResponse && execution.Success)
        {
            transcript.Append("assistant", response.Transcript);
            await SendDrawingResponseAsync(bridge, requestId, response);
        }
        else if (sendResponse)
        {
            await StopTheTurnAsync(
                bridge, requestId, transcript,
                execution.Stop ?? response.Worded).ConfigureAwait(false);
        }

        // The execution is returned even when this method already answered, so agent rounds and
        // batch items can word the turn themselves.
        return execution;
    }
}
