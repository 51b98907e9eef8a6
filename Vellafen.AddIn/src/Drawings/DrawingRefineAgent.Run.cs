using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Qa;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

public sealed partial class DrawingRefineAgent
{
    public async Task<RefineOutcome> RunAsync(
        IDrawingSubsystem subsystem, string drawingPath, DrawingPlan? plan,
        IReadOnlyList<string>? createdViews, ModelContextSummary? model,
        ModelContextSummary? subject, string mode,
        string userInstruction, string? conversation,
        Action<LocalizedText>? onLog, Action<LocalizedText>? onStep, CancellationToken ct,
        string? instructions = null, ReadabilityWorkList? workList = null,
        byte[]? referenceSheetPng = null)
    {
        if (subsystem == null) throw new ArgumentNullException(nameof(subsystem));
        // The cache pin is released when this method returns, on every path including exceptions.
        using var _ = RemotePromptCache.PinForRun();

        var outcome = new RefineOutcome(onLog);

        // Safety first — deterministic, no LLM, because the model cannot
        // see what a collision hides and never did: tidiness is only worth
        // having once the sheet stops fighting itself.
        onStep?.Invoke(DrawingSteps.InspectingLayout);
        // This first reading is the baseline for every report; all outcome fields start equal to
        // it so an early return still reports a consistent sheet.
        var start = await subsystem.ReadLayoutAsync(drawingPath, plan, createdViews, ct)
            .ConfigureAwait(false);
        outcome.InitialSheet = start.Sheet.Name;
        outcome.InitialIssues = start.Issues.ToList();
        outcome.FinalSnapshot = start;
        outcome.RemainingIssues = start.Issues.ToList();

        DrawingTelemetry.Emit("refine_start", new
        {
            mode,
            instruction = userInstruction,
            snapshot = start
        });

        // A pass the user asked for has no readability work list; any other
        // pass works only on the readability items that are workable.
        var userRequested = IsUserRequested(mode);
        // On the user's pass readWork is null, which skips both early exits below and leaves the
        // model without a work list.
        var readWork = userRequested ? null
            : (workList ?? ReadabilityWorkList.Of(start)).Workable;

        // An empty work list ends the pass before the model is involved; AgentRan stays false,
        // which the telemetry reports.
        if (readWork is { IsEmpty: true })
        {
            outcome.Diagnostics.Add(NothingToTidy);
            DrawingTelemetry.Emit("refine_done", new
            {
                agentRan = false,
                diagnostics = outcome.Diagnostics,
                issues = start.Issues
            });
            return outcome;
        }

        outcome.AgentRan = true;
        Logger.Info($"[DrawingRefine] start mode={mode}, issues={start.Issues.Count}: " +
                    string.Join(" | ", start.Issues.Take(6)
                        .Select(i => $"{i.Severity}:{i.Code}")));

        // WHAT a repair is scoped to. A pass the USER asked for works on
        // the whole sheet: the sentence handed over for an open item is
        // their instruction by now, not the breach that moved it, so where
        // the model chooses to act is the user's and its work is reported
        // against the sheet as well.
        outcome.Tidy = RefineTidyScope.For(userRequested, outcome.InitialIssues);
        var tidy = outcome.Tidy;

        // Deterministic spacing repair BEFORE the model sees anything:
        // every edit here is provably safe and one model round away from
        // already having happened. Fixing it first means the model
        // inspects the sheet that actually left the editor.
        var afterTidy = await RepairDeterministicallyAsync(subsystem, drawingPath, plan, createdViews, start,
            mode, tidy, outcome, onStep, ct).ConfigureAwait(false);

        // The same question, on the sheet the spacing repair left behind:
        // when nothing workable is left the model is not brought in at all.
        outcome.FinalSnapshot = afterTidy;
        outcome.RemainingIssues = afterTidy.Issues.ToList();
        // After is applied to the work list so only items still open on the repaired sheet remain.
        var left = readWork?.After(afterTidy).Workable;
        if (left is { IsEmpty: true })
        {
            outcome.Diagnostics.Add("deterministic spacing cleared every readability item " +
                                    "— no model round needed");
            DrawingTelemetry.Emit("refine_done", new
            {
                agentRan = true,
                diagnostics = outcome.Diagnostics,
                issues = afterTidy.Issues
            });
            return outcome;
        }
        // A zero or negative round setting can only stop an unrequested pass here; the user's pass
        // uses its own round budget.
        if (left != null && _autoModelRounds <= 0)
        {
            // The policy allows no model loop at all (the deployment set
            // VELLAFEN_DRAWINGS_REFINE_MODEL_ROUNDS=0): the spacing repair
            // did its job, and what is left stays open for review rather
            // than being sent to a round that will never run.
            outcome.Diagnostics.Add(
                $"deterministic spacing left {left.Items.Count} readability item(s) open — " +
                $"model repair rounds are off ({"VELLAFEN_DRAWINGS_REFINE_MODEL_ROUNDS"}={_autoModelRounds}), " +
                "so they stay open for review");
            DrawingTelemetry.Emit("refine_done", new
            {
                agentRan = true,
                modelRounds = 0,
                diagnostics = outcome.Diagnostics,
                issues = afterTidy.Issues
            });
            return outcome;
        }
        if (left != null)
        {
            outcome.Diagnostics.Add(
                $"deterministic spacing left {left.Items.Count} readability item(s) open — " +
                "handing the sheet to the model to repair");
        }

        // What the model WROTE in earlier turns is context, not the job:
        // every request carries it, so a stale directive ("make all notes
        // blue") would otherwise act again here. Only a pass the user asked
        // for in this request wants it.
        var firstUser = BuildFirstUserMessage(afterTidy, plan, userInstruction,
            left == null ? ModelAnswerFacts.Render(model) : null,
            userRequested ? conversation : null,
            instructions, left);

        // The picture is for spatial situations — overlap, a view with no
        // room, a crowded edge — which is where the reading's own warnings
        // say the least. It is spent once, on the first request.
        var firstParts = new List<ModelPart> { new() { Text = firstUser } };
        try
        {
            var png = await subsystem.CaptureSheetPngAsync(drawingPath, ct).ConfigureAwait(false);
            // An empty or missing capture leaves the request text-only, with no image guidance.
            if (png is { Length: > 0 })
            {
                firstParts.Add(BedrockImageGuard.PngForVision(png, "refine sheet png"));

                // The picture is what decides whether the sheet has room
                // for resizing the views; the guidance says so when the
                // pass may relayout.
                var sizable = !userRequested && LegibleViews.MayRelayout(plan);
                // The guidance is appended to the text part, not to the image part, even though
                // the variable is named for the image.
                var oneImage = firstParts[0];
                oneImage.Text += "\n" + SheetImageGuidance(sizable);

                // The reference sheet, when standards are being learned: a
                // differently-dimensioned model's sheet. Its own numbers and
                // labels are its model's — the guidance says so plainly.
                if (sizable && BedrockImageGuard.PngWithinVisionEdge(
                        referenceSheetPng, "refine reference sheet png") is { } referencePart)
                {
                    firstParts.Add(referencePart);
                    firstParts[0].Text +=
                        "\nThe second image is the drawing the standard was learned from, of " +
                        "ANOTHER model. Compare how much of its sheet its views use and how they " +
                        "are spaced with the current sheet, and propose the scale and moves that " +
                        "bring the current layout closer to it. Its content belongs to its own " +
                        "model: never copy a dimension, note or view from it.";
                }
            }
        }
        catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
        {
            Logger.Warn($"[DrawingRefine] sheet image capture skipped: {ex.Message}");
        }
        var messages = new List<ModelMessage>
        {
            new() { Role = ModelRole.User, Parts = firstParts }
        };

        var successfulEditKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int roundsWithoutProgress = 0;
        bool roundsWereUnchanged = false;
        // Retry suppression: without it a model loop that keeps re-issuing
        // the same refused arguments burns every round for no signal.
        var repeats = new RefineRepeats(Budget?.ReadOnlyRoundsInARow ?? 3);
        string? haltReason = null;
        var previous = afterTidy;

        int? scoreBaseline = TryScore(afterTidy, plan, model);
        int unchangedRounds = 0;
        string lastUnchangedSignature = IssueSetSignature(afterTidy.Issues);
        bool sheetChanged = false;
        var finalKnown = true;

        var loadout = new ToolLoadout(mode,
            _permissionTier, Withheld,
            plan?.Meta.DrawingType ?? model?.PartTypeGuess);
        // The user's pass defaults to 8 rounds; an unrequested pass uses the deployment setting,
        // which may be zero.
        var budget = userRequested ? (Budget?.Rounds ?? MaxRounds) : _autoModelRounds;

        for (int round = 0; round < budget; round++)
        {
            ct.ThrowIfCancellationRequested();
            onStep?.Invoke(DrawingSteps.RefiningLayout(round + 1));

            var roundTools = loadout.Tools;
            (ModelTurnResponse? turn, string? failure) =
                await RunRoundAsync(messages, mode, roundTools, round + 1, onStep, outcome, ct)
                    .ConfigureAwait(false);
            if (turn is null)
            {
                haltReason = failure ?? "the model returned no response";
                // ??= keeps a halt kind a deeper step may already have set for this failure.
                outcome.Halt ??= new RefineHalt(RefineHaltKind.ModelUnreachable);
                break;
            }

            var responseParts = turn.Message?.Parts ?? new List<ModelPart>();
            var calls = responseParts.Select(b => b.ToolCall)
                .OfType<ModelToolCall>().ToList();
            var roundText = string.Concat(responseParts
                .Where(b => !string.IsNullOrEmpty(b.Text)).Select(b => b.Text));

            // The model stopped at its reply ceiling, so whatever it was
            // composing is unusable: attachments cut off mid-JSON fail
            // validation, and failed edits are the rejections the report
            // counts.
            var truncation = DrawingRoutingFailure.IsTruncated(turn.StopReason)
                ? $"round {round + 1} stopped at the {MaxTokens}-token reply ceiling with its " +
                  "answer unfinished. " + DrawingRoutingFailure.Describe(turn.StopReason)
                : null;

            if (calls.Count == 0)
            {
                if (truncation != null)
                {
                    Logger.Warn($"[DrawingRefine] round {round + 1} truncated " +
                                $"(stop={turn.StopReason}) before any tool call");
                    haltReason = truncation;
                    // A truncated answer with no tool calls cannot be used at all, so the pass
                    // stops rather than spending another round on the same ceiling.
                    outcome.Halt = new RefineHalt(RefineHaltKind.AnswerCutOff);
                    break;
                }

                // A reply with text but no calls is taken as the model's summary; whitespace-only
                // text leaves any earlier summary in place.
                if (!string.IsNullOrWhiteSpace(roundText))
                    outcome.AgentSummary = roundText.Trim();
                haltReason = "model finished without a tool call";
                break;
            }

            // With tool calls present, the truncation is only recorded; the calls run, and it can
            // still defer finish_refine below.
            if (truncation != null)
            {
                Logger.Warn($"[DrawingRefine] round {round + 1} truncated " +
                            $"(stop={turn.StopReason}) after {calls.Count} tool call(s)");
                outcome.Diagnostics.Add(truncation);
            }

            // The assistant turn is appended before its results so the tool results that follow
            // answer calls already in the history.
            messages.Add(new ModelMessage { Role = ModelRole.Assistant, Parts = responseParts });

            var toolResults = new List<ModelPart>();
            var roundLayout = new RoundLayout();
            int editsApplied = 0;
            int editCallsThisRound = 0;
            int requestsRefusedThisRound = 0;
            int loopsThisRound = 0;
            bool protocolProblem = false;
            bool loadedTools = false;

            // A round either edits, or it is only looking — and only a round
            // that only looks counts toward the read-only ending.
            var triesAnEdit = calls.Any(TriesAnEdit);
            // A round that both reads and edits counts as an edit round, never as read-only.
            var onlyReading = !triesAnEdit && calls.Any(ReadsTheDrawing);
            string? finishId = null;

            try
            {
                foreach (var call in calls)
                {
                    if (string.Equals(call.Name, FinishToolName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Summary only. It is held until the end so any edit
                        // that failed THIS round can be told first.
                        outcome.AgentSummary = ReadFinishSummary(call);
                        // finish_refine is not answered here; its result is added after every
                        // other call, once the round's failures are known.
                        finishId = call.ToolCallId;
                        continue;
                    }

                    var readToken = ReadsTheDrawing(call) ? ReadSignature(call) : null;
                    // Only identical reads are refused; the repeat memory decides when a read
                    // token counts as repeated.
                    if (readToken != null && repeats.Repeats(readToken))
                    {
                        outcome.Diagnostics.Add($"refused a repeated identical read ({readToken})");
                        toolResults.Add(ToolResult(call.ToolCallId, RepeatedReadJson));
                        continue;
                    }

                    // Read-only drawing tools are safe to run during a layout
                    // pass: they never mutate SolidWorks.
                    if (readToken is not null &&
                        string.Equals(call.Name, LookUpToolName, StringComparison.OrdinalIgnoreCase))
                    {
                        var token = readToken;
                        // Within one message a second identical look_up reuses the first answer
                        // instead of searching again.
                        var repeatedIn = repeats.AlreadyTriedThisRound(token);
                        if (repeatedIn is not null)
                        {
                            // A look-up sent twice in one message is answered
                            // from its first try.
                            outcome.Diagnostics
                                .Add($"answered a look_up sent twice in one message from its first try ({token})");
                            toolResults.Add(ToolResult(call.ToolCallId, repeatedIn));
                            continue;
                        }

                        var answer = await LookUpAsync(call, outcome, ct).ConfigureAwait(false);
                        // A look_up that did not search is remembered with its answer, so it can
                        // be retried instead of being refused as repeated.
                        if (answer.Searched) repeats.Answered(token);
                        else repeats.Unanswered(token, answer.Json);
                        toolResults.Add(ToolResult(call.ToolCallId, answer.Json));
                        continue;
                    }

                    if (roundTools.HoldsBack(call.Name))
                    {
                        // A tool the pass holds back: it is loaded for the
                        // next round, and this call is answered as not
                        // executed, since its arguments were never checked
                        // against its schema.
                        loadedTools |= loadout.LoadHeldBack().Count > 0;
                        requestsRefusedThisRound++;
                        outcome.Diagnostics.Add(
                            $"round {round + 1} called {call.Name} before it was in the " +
                            "tool list — loaded the held-back tools for the next round");
                        toolResults.Add(ToolResult(call.ToolCallId,
                            JsonSerializer.Serialize(
                                DrawingEditResult.Fail(
                                    $"not executed: {call.Name} was not in your tool list this " +
                                    "round, so its arguments were never checked against its " +
                                    "schema. It is loaded now — resend this call next round."),
                                JsonOpts)));
                        continue;
                    }

                    if (!roundTools.Offers(call.Name))
                    {
                        // Neither the pass's held-back tools nor anything from
                        // outside it: this pass must not grow into a
                        // constraint- or feature-authoring run.
                        var notOffered = DrawingEditResult.Refuse(
                            $"{call.Name} is not one of the tools this pass offers, " +
                            "so it was not run — use only the tools you were given");
                        outcome.NotApplied(
                            $"{call.Name}: {notOffered.Message}",
                            DrawingEditWords.NotApplied(
                                new DrawingEditRequest { Tool = call.Name }, previous));
                        Logger.Warn($"[DrawingRefine] round {round + 1} refused {call.Name}: the pass never offered it");
                        toolResults.Add(ToolResult(call.ToolCallId,
                            JsonSerializer.Serialize(notOffered, JsonOpts)));
                        continue;
                    }

                    if (string.Equals(call.Name, LoadToolsToolName, StringComparison.OrdinalIgnoreCase))
                    {
                        // No drawing access and no judged outcome: the round's
                        // calls are what the next round is built on.
                        var loaded = loadout.LoadHeldBack();
                        if (loaded.Count > 0)
                        {
                            loadedTools = true;
                            outcome.Diagnostics.Add(
                                $"round {round + 1} loaded {string.Join(", ", loaded)} on request");
                        }
                        toolResults.Add(ToolResult(call.ToolCallId, LoadedJson(loaded)));
                        continue;
                    }

                    // The cap applies only to calls that reach this point; finish_refine, reads,
                    // look_ups, refusals of unoffered tools and load_tools never count toward it.
                    if (editCallsThisRound >= MaxEditCallsPerRound)
                    {
                        // The cap is not a judged mistake, only a batching
                        // limit.
                        requestsRefusedThisRound++;
                        outcome.Diagnostics.Add($"{call.Name} was not executed: round {round + 1} had already made " +
                                                $"its {MaxEditCallsPerRound} edit calls");
                        toolResults.Add(ToolResult(call.ToolCallId,
                            JsonSerializer.Serialize(
                                DrawingEditResult.Fail(
                                    $"not executed: a round runs at most {MaxEditCallsPerRound} edit calls and " +
                                    "this one was full. Resend this call next round if it is still needed."),
                                JsonOpts)));
                        continue;
                    }

                    // The count rises before parsing, so a call whose arguments cannot be read
                    // still uses one of the round's edit slots.
                    editCallsThisRound++;

                    var parsed = ParseEditRequest(call, mode, outcome);
                    if (parsed.Request == null)
                    {
                        // Unreadable arguments are a protocol problem, so a finish_refine in the
                        // same round is deferred.
                        protocolProblem = true;
                        toolResults.Add(ToolResult(call.ToolCallId,
                            JsonSerializer.Serialize(DrawingEditResult.Fail(
                                    $"could not read the arguments for {call.Name} — " +
                                    "resend them as a JSON object matching the tool schema " +
                                    "(center/position as [x, y], scale as a decimal)"),
                                JsonOpts)));
                        continue;
                    }
                    var request = parsed.Request;
                    var signature = EditSignature(request);

                    // Re-issuing the EXACT edit that already ran cannot do
                    // anything new — budgeted exploratory calls can, which is
                    // what readability work (resizing one note) is made of.
                    if (!RepeatIsMeaningful(request) && successfulEditKeys.Contains(signature))
                    {
                        loopsThisRound++;
                        outcome.Diagnostics.Add($"refused a repeated identical edit ({signature})");
                        toolResults.Add(ToolResult(call.ToolCallId,
                            "{\"success\":false,\"rejected\":true,\"changed\":false,\"message\":\"this exact edit was already executed and changed nothing — try a different repair, or finish_refine\"}"));
                        continue;
                    }

                    // The readability work list's withholdings are enforced
                    // HERE, not merely shown in the prompt.
                    if (left != null)
                    {
                        var refusal = DrawingReadability.Refusal(request, previous, left);
                        if (refusal != null)
                        {
                            var result = DrawingEditResult.Refuse(refusal);
                            outcome.NotApplied(
                                $"{request.Tool}({EditTarget(request)}): {result.Message}",
                                DrawingEditWords.NotApplied(request, previous));
                            toolResults.Add(ToolResult(call.ToolCallId,
                                JsonSerializer.Serialize(result, JsonOpts)));
                            continue;
                        }
                    }

                    // Before it runs, not after: a title-block value nobody
                    // asked for is refused while it is still only a request.
                    if (TitleBlockValueAsk.Refusal(request, userInstruction, previous) is { } unasked)
                    {
                        outcome.Diagnostics.Add($"{request.Tool}({EditTarget(request)}): {unasked}");
                        Logger.Info($"[DrawingRefine] round {round + 1} {request.Tool}({EditTarget(request)}) refused: " +
                                    "the request did not ask for that title-block value");
                        toolResults.Add(ToolResult(call.ToolCallId,
                            JsonSerializer.Serialize(
                                DrawingEditResult.Refuse(unasked), JsonOpts)));
                        continue;
                    }

                    DrawingEditResult edit;
                    try
                    {
                        // The relayout flag is the inverse of userRequested: only a pass nobody
                        // asked for may relayout.
                        edit = await ExecuteAsync(subsystem, drawingPath, plan, request, !userRequested, previous,
                            roundLayout, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
                    {
                        // One bad edit must stay one failed edit, and the
                        // handover measures whatever is actually on the sheet.
                        edit = new DrawingEditResult
                        {
                            Success = false,
                            Changed = true,
                            Message = $"edit threw: {ex.GetType().Name}: {ex.Message}"
                        };
                        outcome.Diagnostics.Add(
                            $"{request.Tool}({EditTarget(request)}) threw: {ex.GetType().Name}: {ex.Message}");
                        Logger.Warn($"[DrawingRefine] round {round + 1} {request.Tool}({EditTarget(request)}) " +
                                    $"threw: {ex.GetType().Name}: {ex.Message}");
                    }

                    if (edit.Changed)
                    {
                        // Any change means the last reading no longer describes the sheet; it
                        // becomes known again only after a successful post-round read.
                        finalKnown = false;
                        // A changed sheet makes earlier identical reads worth answering again, so
                        // the repeat memory is told.
                        repeats.SheetChanged();
                    }

                    // The key is recorded even when the edit changed nothing, so an edit that
                    // succeeded without effect is refused if sent again.
                    if (edit.Success)
                        successfulEditKeys.Add(signature);

                    // A read that succeeded satisfies what the repeat refusal
                    // was asking for: its answer is on the sheet. A refused one
                    // stays retryable.
                    if (edit.Success && readToken != null) repeats.Answered(readToken);

                    // Unreadable fields only explain a failure; on success the hint would mislead,
                    // so it is added only when the edit failed.
                    if (!edit.Success && parsed.UnreadableFields.Count > 0)
                        edit = WithArgumentHint(edit, parsed.UnreadableFieldsMessage);

                    var appliedText = $"{request.Tool}({EditTarget(request)}): {edit.Message}" +
                                      (string.IsNullOrWhiteSpace(request.Reason) ? "" : $" — {request.Reason}");
                    var logOutcome = edit.Success ? "ok" : edit.Rejected ? "refused" : "failed";
                    Logger.Info($"[DrawingRefine] round {round + 1} {request.Tool}({EditTarget(request)}) " +
                                $"{logOutcome}: {TextTruncation.EllipsizeSingleLine(edit.Message, EditMessageLogChars)} | reason: {TextTruncation.EllipsizeSingleLine(request.Reason, EditMessageLogChars)}");

                    if (edit.Success && !edit.Changed)
                    {
                        // Succeeded but did nothing: name the call and its
                        // reason. Nothing landed, so no edits_applied entry
                        // and no counter.
                        outcome.Diagnostics.Add(appliedText + " — no change to the drawing");
                    }
                    else if (edit.Success)
                    {
                        outcome.ModelApplied(appliedText,
                            new RefinementEdit(request, edit, previous));
                        editsApplied++;

                        // A rename is carried into the tidy scope, so the
                        // items it tracks follow the view's new name.
                        if (string.Equals(request.Tool, "rename_drawing_view",
                                StringComparison.OrdinalIgnoreCase) && request is { } r)
                        {
                            // Both the old and new names are required; a rename missing either
                            // leaves the tidy scope as it was.
                            if (r.ViewName is { } oldName && r.NewName is { } newName)
                                tidy.Renamed(oldName, newName);
                        }
                    }
                    else
                    {
                        // A title-block value the request never asked for is
                        // recorded AS asked; it is never applied.
                        if (DrawingEditWords.AsksToReplace(edit))
                            outcome.AskedToReplace(appliedText, DrawingEditWords.ReplaceAsk(request, previous));
                        else outcome.NotApplied(appliedText, DrawingEditWords.NotApplied(request, previous));

                        // Shape misses are protocol errors: the model should be
                        // corrected and may retry. Policy refusals are not — e.g.
                        // add_dimension over a gap it cannot see stands.
                        if (!edit.Rejected)
                            protocolProblem = true;
                    }

                    toolResults.Add(ToolResult(call.ToolCallId,
                        JsonSerializer.Serialize(edit, JsonOpts)));
                }

                // finish_refine is judged after the round's other calls, so a
                // failure or refusal in this same round defers it and the
                // model reads why.
                if (finishId != null)
                {
                    // Order of precedence: a failed edit is named before refused calls, and both
                    // before a cut-off answer; only the first that applies is reported.
                    var blocker = protocolProblem
                        ? "an edit sent with this finish_refine failed"
                        : requestsRefusedThisRound > 0
                            ? $"{requestsRefusedThisRound} tool call(s) sent with this " +
                              "finish_refine were not executed"
                            : truncation != null
                                ? $"this round's answer was cut off at the {MaxTokens}-token reply ceiling"
                                : null;
                    // A deferred finish leaves haltReason unset, so the loop continues and the
                    // model sees why it must try again.
                    if (blocker != null)
                    {
                        outcome.Diagnostics.Add(
                            $"finish_refine deferred one round: {blocker}");
                        toolResults.Add(ToolResult(finishId, FinishDeferredJson(blocker)));
                    }
                    else
                    {
                        haltReason = "finish_refine called";
                        Logger.Info($"[DrawingRefine] round {round + 1} finish_refine: " +
                                    $"{TextTruncation.EllipsizeSingleLine(outcome.AgentSummary, SummaryLogChars)}");
                        toolResults.Add(ToolResult(finishId, FinishAcknowledgedJson));
                    }
                }

                // A round that applied edits is read again, and what the
                // reading says goes back to the model with the tool results.
                if (editsApplied > 0 && haltReason == null)
                {
                    try
                    {
                        var after = await subsystem.ReadLayoutAsync(drawingPath, plan, createdViews, ct).ConfigureAwait(false);
                        outcome.FinalSnapshot = after;
                        finalKnown = true;
                        Logger.Info($"[DrawingRefine] round {round + 1} post-round inspection: {after.Issues.Count} issue(s) remain");

                        if (SheetChanged(previous, after))
                        {
                            outcome.Diagnostics.Add($"round {round + 1}: the active sheet is now " +
                                $"'{after.Sheet.Name}' — scores and issue history restart on it");
                            // A new sheet has no comparable score or issue history, so both
                            // restart from this reading instead of comparing against the old
                            // sheet.
                            scoreBaseline = null;
                            lastUnchangedSignature = IssueSetSignature(after.Issues);
                            unchangedRounds = 0;
                            sheetChanged = true;
                        }

                        // "Unchanged" means the ISSUE SET is unchanged, not that
                        // the whole snapshot equals the previous one: views can
                        // move between rounds without the sheet improving. A
                        // PASS THE USER ASKED FOR only counts a round whose
                        // edits also moved nothing the model sees.
                        var issueSignature = IssueSetSignature(after.Issues);
                        var issueSetUnchanged = string.Equals(issueSignature, lastUnchangedSignature,
                            StringComparison.Ordinal);
                        // On an unrequested pass the issue set alone decides; on the user's pass
                        // the edits must also have moved nothing the model sees, because a
                        // user-asked rearrangement may keep the same issues while still being the
                        // work.
                        var unchangedRound = !userRequested
                            ? issueSetUnchanged
                            : issueSetUnchanged &&
                              DrawingLayoutDelta.NothingTheEditsMoved(previous, after);
                        // The stall counter resets on any round whose issue set moved, so only
                        // consecutive unchanged rounds reach the allowance; with an allowance of
                        // 2, rounds that go unchanged, changed, unchanged leave it at 1.
                        unchangedRounds = unchangedRound ? unchangedRounds + 1 : 0;
                        // The signature is replaced every round, so "unchanged" always compares
                        // against the round just before, not against the issue set at the start of
                        // the pass.
                        lastUnchangedSignature = issueSignature;

                        var allowance = UnchangedRoundBudget(!userRequested);
                        // A stall with no issues left is not a halt: an empty issue set can stay
                        // unchanged forever without meaning the repair is stuck.
                        if (unchangedRounds >= allowance &&
                            after.Issues.Count > 0)
                        {
                            outcome.RemainingIssues = after.Issues.ToList();
                            outcome.Halt = new RefineHalt(
                                userRequested ? RefineHaltKind.RequestedLayoutStalled : RefineHaltKind.LayoutStalled,
                                allowance);
                            haltReason = !userRequested
                                ? $"{allowance} rounds of edits left the issue set unchanged " +
                                  $"({after.Issues.Count} still open) — these need a different repair, not another pass"
                                : $"{allowance} rounds of edits changed nothing on the sheet " +
                                  $"({after.Issues.Count} issue(s) open)";
                        }

                        var afterScore = TryScore(after, plan, model);

                        // On an unrequested pass a lower score stops the loop
                        // (damage the model did on its own), since nobody there
                        // asked for the rearrangement.
                        if (haltReason == null && afterScore.HasValue && scoreBaseline.HasValue &&
                            afterScore.Value < scoreBaseline.Value - ScoreRegressionTolerance &&
                            !userRequested)
                        {
                            outcome.RemainingIssues = after.Issues.ToList();
                            outcome.Halt = new RefineHalt(
                                RefineHaltKind.LayoutGotWorse);
                            haltReason = $"layout score regressed ({scoreBaseline} → {afterScore}) " +
                                         "— stopping before further damage";
                        }

                        // On the user's pass the model is told the score drop,
                        // but it never overrules its judgement.
                        var regression = afterScore.HasValue && scoreBaseline.HasValue &&
                                         afterScore.Value < scoreBaseline.Value - ScoreRegressionTolerance &&
                                         userRequested
                            ? RegressionNote(scoreBaseline.Value, afterScore.Value)
                            : null;
                        if (regression != null)
                        {
                            outcome.Diagnostics.Add($"round {round + 1}: layout score fell " +
                                                    $"{scoreBaseline} → {afterScore} after the " +
                                                    $"user's edits — the model was told, the pass continued");
                        }

                        // The baseline follows the latest score, so a regression is measured round
                        // to round, not from the start; two 3-point drops in a row never trip the
                        // threshold.
                        if (afterScore.HasValue)
                            scoreBaseline = afterScore;

                        if (haltReason == null)
                        {
                            var inspection = BuildRoundInspectionText(after, previous,
                                userRequested ? null : DrawingReadability.IsWorkable);
                            toolResults.Add(new ModelPart
                            {
                                Text = inspection + (regression == null ? "" : "\n" + regression)
                            });
                        }

                        // Only a successful reading advances the baseline; if the read throws, the
                        // next round still compares against the sheet from before these edits.
                        previous = after;
                    }
                    catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
                    {
                        outcome.Diagnostics.Add(
                            $"post-round inspection failed: {ex.GetType().Name}: {ex.Message}");
                        toolResults.Add(new ModelPart
                        {
                            Text = "The post-edit inspection could not be read this round, so the snapshot above is from BEFORE these edits. Judge from the individual edit results, and do not assume ids or positions moved."
                        });
                    }
                }
            }
            finally
            {
                // A tool call is never left bare: a pending call with nothing
                // after it reads as an abandoned request.
                var feedback = new HashSet<string>(
                    toolResults.Where(b => b.ToolResult?.ToolCallId != null)
                        .Select(b => b.ToolResult!.ToolCallId),
                    StringComparer.Ordinal);
                foreach (var dangling in responseParts.Where(b => b.ToolCall != null))
                {
                    var id = dangling.ToolCall!.ToolCallId;
                    // Calls without an id cannot be answered and are skipped.
                    if (!string.IsNullOrEmpty(id) && feedback.Add(id))
                    {
                        toolResults.Add(ToolResult(id,
                            JsonSerializer.Serialize(DrawingEditResult.Fail(
                                "not executed: the round ended before this call ran. " +
                                "Resend this one next round if it is still needed."),
                                JsonOpts)));
                    }
                }

                // The results go back as one user message; when the round produced none, nothing
                // is appended, keeping assistant and user turns paired only when there is
                // something to pair.
                if (toolResults.Count > 0)
                {
                    messages.Add(new ModelMessage
                    {
                        Role = ModelRole.User,
                        Parts = toolResults
                    });
                }
            }

            // The halt check sits after the finally block so tool results for this round are
            // always recorded before leaving the loop.
            if (haltReason != null) break;

            var ended = repeats.Ended(onlyReading);

            // Only rounds that brought nothing count toward the no-progress
            // ending: a round that loaded tools is preparing the next one,
            // and a round that only read counts only when it read nothing new.
            if (editsApplied > 0)
            {
                roundsWithoutProgress = 0;
                roundsWereUnchanged = false;
            }
            else if (!loadedTools &&
                     (!onlyReading || ended.NothingNew))
            {
                roundsWithoutProgress++;
                // Remembers whether any barren round at least tried an edit, which decides between
                // a refused/looping halt and a no-successful-edit halt.
                roundsWereUnchanged |= triesAnEdit;
            }

            if (ended.Spent)
            {
                outcome.Halt = new RefineHalt(RefineHaltKind.NothingTried,
                    repeats.ReadOnlyRoundsInARow);
                haltReason = $"{repeats.ReadOnlyRoundsInARow} rounds in a row only read the sheet";
                break;
            }
            else if (roundsWithoutProgress >= 2)
            {
                outcome.Halt = new RefineHalt(
                    !roundsWereUnchanged ? RefineHaltKind.NoSuccessfulEdit :
                    loopsThisRound > 0 ? RefineHaltKind.NoChangingEdit : RefineHaltKind.Refused,
                    roundsWithoutProgress);
                var stuck = loopsThisRound > 0
                    ? $"no new edits for 2 consecutive rounds ({loopsThisRound} repeat(s) refused) — " +
                      "the remaining issues need a different repair"
                    : "no successful edits for 2 consecutive rounds";
                haltReason = stuck;
                break;
            }
        }

        // Ran out of rounds without an early terminal stop.
        if (haltReason == null)
            outcome.Halt = new RefineHalt(RefineHaltKind.RoundCap, budget);

        // The model ended without saying what it did: one tool-free round
        // asks it, unless the way the pass ended leaves nothing to ask.
        if (Budget != null && outcome.AgentSummary == null &&
            outcome.Halt?.Kind is not (RefineHaltKind.ModelUnreachable or RefineHaltKind.AnswerCutOff
                or RefineHaltKind.NothingTried))
        {
            // budget + 1 numbers the summary request as the round after the last allowed one.
            await AskWhatWasDoneAsync(messages, mode, budget + 1, onStep,
                outcome, ct).ConfigureAwait(false);
        }

        // Stamp the primary reason into the diagnostics so telemetry and
        // the RunSummary carry one honest line.
        outcome.Diagnostics.Add($"refine loop ended: " +
            $"{haltReason ?? "round cap reached"} " +
            $"({outcome.EditsApplied.Count} applied, {outcome.EditsRejected.Count} rejected)");
        Logger.Info($"[DrawingRefine] ended: {haltReason ?? "round cap reached"} " +
                    $"(applied={outcome.EditsApplied.Count}, rejected={outcome.EditsRejected.Count})");

        // If the pass moved to a new sheet, it must not hand back the old
        // sheet's inspection or stop there as though that sheet had been
        // worked on.
        var final = outcome.FinalSnapshot;
        // Only when an edit changed the sheet after the last successful reading is the current
        // sheet read again.
        if (!finalKnown)
        {
            final = await CurrentSheetAsync(subsystem, drawingPath, plan, createdViews, outcome, ct)
                .ConfigureAwait(false);
            // A changed sheet here means the pass ended somewhere other than where it last
            // inspected, which also blocks the handover repair.
            if (final != null && SheetChanged(previous, final))
            {
                outcome.Diagnostics.Add(
                    $"the pass ended on sheet '{final.Sheet.Name}', not the one it last inspected");
                sheetChanged = true;
            }
        }

        // The user's sheet is never touched once the pass ended on a sheet
        // they switched to.
        if (sheetChanged)
        {
            outcome.Diagnostics.Add(
                "handover repair skipped: the pass ended on a sheet the user switched " +
                "to, whose layout was never theirs to tidy");
        }

        // Last chance, only when the sheet's remaining issues are inside the
        // deterministic repair's reach.
        var preHandover = !sheetChanged && final is not null
            && DeterministicallyRepairable(tidy.Tidyable(final.Issues), mode)
                ? final : null;
        if (preHandover is not null)
        {
            try
            {
                outcome.FinalSnapshot = await RepairDeterministicallyAsync(subsystem, drawingPath,
                    plan, createdViews, preHandover, mode, tidy, outcome, onStep, ct)
                    .ConfigureAwait(false);
                outcome.RemainingIssues = outcome.FinalSnapshot.Issues.ToList();
            }
            catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
            {
                outcome.Diagnostics.Add(
                    $"pre-handover deterministic repair failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // The final reading below is the sheet the user receives.
        onStep?.Invoke(DrawingSteps.FinalLayoutInspection);
        try
        {
            // This reading replaces any earlier snapshot; if it fails, the previous snapshot and
            // issues are what the user gets.
            var after = await subsystem.ReadLayoutAsync(drawingPath, plan, createdViews, ct)
                .ConfigureAwait(false);
            outcome.FinalSnapshot = after;
            outcome.RemainingIssues = after.Issues.ToList();
        }
        catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
        {
            outcome.Diagnostics.Add(
                $"final acceptance pass failed: {ex.GetType().Name}: {ex.Message}");
        }

        // What the deterministic repair can clear, named: the issues it
        // leaves are reported plainly rather than looking like a clean layout.
        var unrepaired = (preHandover is not null
            ? tidy.Tidyable(outcome.RemainingIssues)
            : Array.Empty<LayoutIssue>())
            .Where(DrawingReadability.IsRepairable)
            .Select(i => $"{i.Code}({i.ViewName ?? i.DimensionId ?? i.NoteId ?? "sheet"})")
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (unrepaired.Count > 0)
        {
            outcome.Diagnostics.Add("handed over with issue(s) the deterministic repair covers " +
                                    "but could not clear: " + string.Join(", ", unrepaired));
            Logger.Warn("[DrawingRefine] unrepaired repairable issue(s) at handover: " +
                        string.Join(", ", unrepaired));
        }

        LayoutScoreReport? finalScore = null;
        try
        {
            if (outcome.FinalSnapshot != null)
                finalScore = ScoreWithCoverage(outcome.FinalSnapshot, plan, model);
        }
        catch (Exception ex)
        {
            outcome.Diagnostics.Add($"final layout score failed: {ex.GetType().Name}: {ex.Message}");
        }

        DrawingTelemetry.Emit("refine_done", new
        {
            agentRan = true,
            score = finalScore,
            haltReason = haltReason ?? "round cap reached",
            applied = outcome.EditsApplied,
            rejected = outcome.EditsRejected,
            summary = outcome.AgentSummary,
            diagnostics = outcome.Diagnostics,
            issuesBefore = outcome.InitialIssues,
            issuesAfter = outcome.RemainingIssues,
            final = outcome.FinalSnapshot
        });

        return outcome;
    }
}
