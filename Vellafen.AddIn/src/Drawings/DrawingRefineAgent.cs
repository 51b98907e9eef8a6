/*
 * Runs the host's deterministic layout repair on a drawing and the guarded execution of the
 * model's edits, and also handles the final "say what was done" call and the progress heartbeat.
 * RepairDeterministicallyAsync repeats RunDeterministicPassAsync until the set of issues stops
 * changing or three sweeps have run. Each pass first places views (user-requested modes only) and
 * then arranges annotations view by view, re-reading the sheet only when something actually
 * changed. Every step reports into one shared RefineOutcome through its diagnostics, its
 * host-tidied edits, the final snapshot, the summary and the halt. In automatic mode, ExecuteAsync
 * lets at most one weighed layout change through per round, tracked on the RoundLayout it is
 * given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Qa;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// One place owns drawing refinement. Deterministic sweeps space annotations first and, when the pass
    /// may move views, place the views; model rounds then act through the drawing edit tools. In an
    /// automatic pass every layout change the model proposes is weighed by the host against the inspected
    /// sheet before anything is moved, and a re-inspection that scores worse is reported back to the model.
    /// </summary>
    public sealed partial class DrawingRefineAgent
    {
        private const int MaxRounds = 8;

        // The round's final call for a drawing that spent them on edits: the pass ends, so say what was done.
        private const string OutOfRounds =
            "That was your last edit: the sheet stays as it is now. Call finish_refine and account for every instruction, including any you did not reach.";

        /// <summary>The most rounds an AUTOMATIC pass may spend, whatever the policy asks for.</summary>
        internal const int MaxAutoRoundsCeiling = 4;

        // Any more edit calls than this in one round and the round has wandered.
        private const int MaxEditCallsPerRound = 24;

        private const int MaxTokens = 4000;

        // A drawing re-inspection that scores this much worse than the previous one disowns the previous result: the
        // host must not declare victory for layout that got measurably worse.
        private const int ScoreRegressionTolerance = 3;

        private const int SummaryLogChars = 200;

        // The model's narration of an edit lands in a console log, so it is short.
        private const int EditMessageLogChars = 120;

        // Auto only: this many rounds ending with identical layout issues and nothing else progressing
        // says the model has stopped seeing what is wrong, so the pass ends while it still has rounds left.
        private const int MaxRoundsWithoutIssueChange = 2;

        // A pass the person asked for can need a round to try each of two fixes before it concedes.
        // Automatic QA stays on the tighter budget above.
        private const int MaxUserRoundsWithoutIssueChange = 3;

        /// <summary>
        /// The automatic budget is 2 unchanged rounds and the user budget is 3. A user pass
        /// therefore gets one extra round to try a second fix before the unchanged-issue stop
        /// applies.
        /// </summary>
        internal static int UnchangedRoundBudget(bool autoMode)
        {
            return autoMode ? MaxRoundsWithoutIssueChange : MaxUserRoundsWithoutIssueChange;
        }

        /// <summary>
        /// Round 1 is where the sheet is read. Every later round executes against what that round
        /// saw.
        /// </summary>
        private const int TheRoundThatReadsTheSheet = 1;

        internal const string FinishToolName = "finish_refine";

        /// <summary>
        /// Round 1 maps to DrawingRefine and rounds 2 and up map to DrawingRefineExecution. A round
        /// number of 0 or below also maps to DrawingRefine, because only numbers above 1 switch.
        /// </summary>
        internal static ModelHop HopOfRound(int roundNumber) =>
            roundNumber > TheRoundThatReadsTheSheet
                ? ModelHop.DrawingRefineExecution
                : ModelHop.DrawingRefine;

        private const string FinishAcknowledgedJson = "{\"acknowledged\":true}";

        /// <summary>
        /// The cause is prefixed to a fixed continuation. For example, a cause of "2 edits failed"
        /// yields the message "2 edits failed, so the pass continues — resend what did not land,
        /// then finish again", with acknowledged set to false.
        /// </summary>
        private static string FinishDeferredJson(string cause) =>
            JsonSerializer.Serialize(new
            {
                acknowledged = false,
                message = cause + ", so the pass continues — resend what did not land, then finish again"
            }, JsonOpts);

        internal const string LookUpToolName = "look_up";

        internal const string LoadToolsToolName = "load_drawing_tools";

        private const string NotOffered =
            "is not one of the tools this pass offers, so it was not run — use only the tools you were given";

        internal const string NothingToTidy =
            "auto-refine skipped: the QA found nothing on the sheet to make readable";

        private readonly IModelTurnClient _bedrock;
        private readonly string _modelId;
        private readonly string _permissionTier;
        private readonly TimeSpan _roundTimeout;
        private readonly TimeSpan _roundHeartbeat;
        private readonly PromptCachingStrategy _cachingStrategy;
        private readonly IWebSearch _webSearch;
        private readonly int _autoModelRounds;

        // Deterministic repair runs until the issue set stops changing, but never more often than this.
        private const int MaxDeterministicSweeps = 3;

        /// <summary>How many model rounds an automatic pass runs.</summary>
        internal int AutoModelRounds => _autoModelRounds;

        internal IReadOnlySet<string> Withheld { get; init; }

        internal RefineBudget Budget { get; init; }

        internal DrawingRefineAgent(
            IModelTurnClient bedrock,
            string modelId,
            string permissionTier,
            TimeSpan roundTimeout,
            TimeSpan roundHeartbeat,
            IWebSearch webSearch = null,
            int? autoModelRounds = null)
        {
            // The model client is the only required dependency. The other arguments are stored as
            // given.
            _bedrock = bedrock ?? throw new ArgumentNullException(nameof(bedrock));
            _modelId = modelId;
            _permissionTier = permissionTier;
            _roundTimeout = roundTimeout;
            _roundHeartbeat = roundHeartbeat;
            // The caching strategy is derived once from the model id and kept for the agent's
            // lifetime.
            _cachingStrategy = new PromptCachingStrategy(_modelId);
            // Search is kept only when it reports itself configured. A null or unconfigured search
            // is stored as null, so search is then treated as unavailable.
            _webSearch = webSearch is { IsConfigured: true } ? webSearch : null;
            // Both an explicit value and the policy default are clamped to 0..4. For example, 6
            // becomes 4 and -1 becomes 0, so no caller can push an automatic pass past the
            // ceiling.
            _autoModelRounds = Math.Clamp(
                autoModelRounds ?? DrawingRefinePolicy.AutoModelRounds(null), 0, MaxAutoRoundsCeiling);
        }

        /// <summary>
        /// Tells the model how to use a reference drawing attached as the second image: as a measure of
        /// sheet use and spacing, never as a source of content.
        /// </summary>
        internal const string ReferenceImageGuidance =
            "The second image is the drawing the standard was learned from, of ANOTHER model. Compare " +
            "how much of its sheet its views use and how they are spaced with the current sheet, and " +
            "propose the scale and moves that bring the current layout closer to it. Its content " +
            "belongs to its own model: never copy a dimension, note or view from it.";

        private const int LookUpResultCount = 5;

        private const string NoQuery = "look_up needs a query naming the standard, symbol or convention to check";

        private const string NoSearchHere =
            "search is not available here — finish this sheet from the model facts and the company standard, and say what you could not confirm";

        private const string NothingFound = "nothing was found";

        private const string SystemPromptNamePrefix = "drawing-refine-system-prompt-";

        internal const string SummaryScope =
            "The summary never says what is wrong or right with the drawing: no existing issues, " +
            "no counts of problems, no 'clean' or 'nothing detected' — the review is the one place " +
            "that judges the drawing.";

        private const int SheetCoordinateDecimals = 5;
        private const int SheetNoteTextChars = 120;
        private const int FormatNoteTextChars = 60;
        private const string LookUpQueryArgument = "query";
        private const string FinishSummaryArgument = "summary";

        private const int SignatureCoordinateDecimals = 3;

        // Out of rounds: one last call offering only the finish tool, so the model says what was done.
        private async Task AskWhatWasDoneAsync(
            List<ModelMessage> messages,
            string mode,
            int roundNumber,
            Action<LocalizedText> onStep,
            RefineOutcome outcome,
            CancellationToken ct)
        {
            // The out-of-rounds instruction is appended as a user turn after the conversation so
            // far, so the model answers with all of its edits in view.
            messages.Add(new ModelMessage
            {
                Role = ModelRole.User,
                Parts = new List<ModelPart> { new ModelPart { Text = OutOfRounds } }
            });

            // The last call offers the finish tool alone, with an empty second list, so the model
            // has no edit tool left to reach for.
            var finishOnly = new RefineTools(new[] { FinishTool }, Array.Empty<string>());
            // The second value returned by the round is not needed here. Only the response's parts
            // are read.
            var (response, _) = await RunRoundAsync(messages, mode, finishOnly, roundNumber, onStep, outcome, ct)
                .ConfigureAwait(false);
            // A missing response or message is treated as no parts, so the summary lookup below
            // finds nothing instead of throwing.
            var parts = response?.Message?.Parts ?? new List<ModelPart>();

            // The summary comes from the first tool call in the reply. If that call yields no
            // finish summary, the summary falls back to the reply's concatenated text as passed
            // through Supplied.Text. A second tool call is never consulted.
            string summary = parts
                .Select(part => part.ToolCall)
                .OfType<ModelToolCall>()
                .Select(call => ReadFinishSummary(call))
                .FirstOrDefault()
                ?? Supplied.Text(string.Concat(parts.Select(part => part.Text)));
            // With no summary at all, the outcome keeps whatever summary and halt it already had.
            if (summary == null)
            {
                return;
            }

            // A usable summary replaces the agent summary and clears the halt, so the pass reads
            // as finished rather than stopped.
            outcome.AgentSummary = summary;
            outcome.Halt = null;
        }

        /// <summary>
        /// Reports the same round's "still refining" step once per interval until the token is
        /// cancelled. Cancellation is swallowed, so the caller can cancel and await this loop
        /// without catching anything.
        /// </summary>
        private static async Task HeartbeatLoopAsync(
            int roundNumber, Action<LocalizedText> onStep, TimeSpan interval, CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(interval, ct).ConfigureAwait(false);
                    onStep?.Invoke(DrawingSteps.StillRefiningLayout(roundNumber));
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// A pass that may move views repairs both view-level and lane codes. Any other pass
        /// repairs lane spacing only.
        /// </summary>
        private static IReadOnlySet<string> DeterministicRepairCodes(string mode) =>
            (MovesViews(mode) ? ViewAndLaneRepairCodes : LaneSpacingFixableCodes).ToReadOnlySet();

        /// <summary>
        /// Only a user-requested pass moves views deterministically. Automatic passes leave view
        /// positions to the weighed edits in ExecuteAsync.
        /// </summary>
        private static bool MovesViews(string mode) => IsUserRequested(mode);

        /// <summary>
        /// A null list is not repairable, and issues with no code never count.
        /// </summary>
        private static bool DeterministicallyRepairable(IEnumerable<LayoutIssue> issues, string mode) =>
            issues != null
            && issues.Any(i => !string.IsNullOrEmpty(i.Code) && DeterministicRepairCodes(mode).Contains(i.Code));

        /// <summary>
        /// Reads the sheet and records the reading as the outcome's final snapshot. An ordinary
        /// failure yields null plus a diagnostic, while an exception that DrawingTurnStop describes
        /// propagates to stop the turn.
        /// </summary>
        private static async Task<DrawingLayoutSnapshot> CurrentSheetAsync(
            IDrawingSubsystem subsystem,
            string drawingPath,
            DrawingPlan plan,
            IReadOnlyList<string> createdViews,
            RefineOutcome outcome,
            CancellationToken ct)
        {
            try
            {
                var snapshot = await subsystem.ReadLayoutAsync(drawingPath, plan, createdViews, ct).ConfigureAwait(false);
                outcome.FinalSnapshot = snapshot;
                return snapshot;
            }
            catch (Exception e) when (!DrawingTurnStop.Describes(e))
            {
                outcome.Diagnostics.Add("handover inspection failed, so nothing was tidied: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }

        private static async Task<DrawingLayoutSnapshot> RepairDeterministicallyAsync(
            IDrawingSubsystem subsystem,
            string drawingPath,
            DrawingPlan plan,
            IReadOnlyList<string> createdViews,
            DrawingLayoutSnapshot snapshot,
            string mode,
            RefineTidyScope tidy,
            RefineOutcome outcome,
            Action<LocalizedText> onStep,
            CancellationToken ct)
        {
            // The first signature is the starting sheet's. Each sweep compares the new signature
            // with the previous one. If sweep 0 leaves the set unchanged, it returns silently; if
            // sweep 0 changes it and sweep 1 does not, the diagnostic reports 2 sweeps.
            string signature = IssueSetSignature(snapshot.Issues);
            for (int sweep = 0; sweep < MaxDeterministicSweeps; sweep++)
            {
                // Only issues inside the tidy scope decide whether another sweep is worth running,
                // so out-of-scope issues cannot keep the loop going.
                if (!DeterministicallyRepairable(tidy.Tidyable(snapshot.Issues), mode))
                {
                    return snapshot;
                }

                snapshot = await RunDeterministicPassAsync(
                    subsystem, drawingPath, plan, createdViews, snapshot, mode, tidy, outcome, onStep, ct).ConfigureAwait(false);

                string after = IssueSetSignature(snapshot.Issues);
                if (string.Equals(after, signature, StringComparison.Ordinal))
                {
                    if (sweep > 0)
                    {
                        outcome.Diagnostics.Add($"deterministic repair reached a fixed point after {sweep + 1} sweep(s)");
                    }
                    return snapshot;
                }
                // The next sweep is compared against this sweep's result, not the starting sheet,
                // so the loop stops at the first sweep that changes nothing.
                signature = after;
            }

            // Reached only after three sweeps that each changed the issue set. It reports
            // repairable issues that are still open instead of letting them pass unmentioned.
            if (DeterministicallyRepairable(tidy.Tidyable(snapshot.Issues), mode))
            {
                outcome.Diagnostics.Add(
                    $"deterministic repair stopped at its {MaxDeterministicSweeps}-sweep cap with " +
                    "repairable issue(s) still open — the remaining ones need a repair spacing cannot express");
            }
            return snapshot;
        }

        private static async Task<DrawingLayoutSnapshot> PlaceViewsDeterministicallyAsync(
            IDrawingSubsystem subsystem,
            string drawingPath,
            DrawingPlan plan,
            IReadOnlyList<string> createdViews,
            DrawingLayoutSnapshot snapshot,
            string mode,
            RefineTidyScope tidy,
            RefineOutcome outcome,
            Action<LocalizedText> onStep,
            CancellationToken ct)
        {
            // Placement is attempted only when the in-scope issues include ones that
            // SnapshotViewPlacement says it repairs.
            var tidyable = tidy.Tidyable(snapshot.Issues);
            if (!SnapshotViewPlacement.Repairs(tidyable))
            {
                return snapshot;
            }

            // Views the tidy scope holds as found are passed to the solver so it arranges the
            // other views around them.
            var moves = SnapshotViewPlacement.Solve(
                snapshot, plan, tidy.HeldAsFound(snapshot.Views.Select(view => view.Name), tidyable));
            if (moves.Count == 0)
            {
                outcome.Diagnostics.Add("deterministic view placement found no arrangement that clears the view-level issues by translation alone — they are reported rather than silently left");
                return snapshot;
            }

            // The step is announced only once there are moves to make.
            onStep?.Invoke(DrawingSteps.SeparatingViews);
            int moved = 0;
            foreach (var move in moves)
            {
                // Cancellation is checked before each move, so a cancelled pass stops between
                // moves and never partway through one.
                ct.ThrowIfCancellationRequested();
                try
                {
                    var request = new DrawingEditRequest
                    {
                        Tool = "move_drawing_view",
                        Mode = mode,
                        ViewName = move.ViewName,
                        Center = move.NormalizedCenter,
                        Reason = move.Reason
                    };
                    var result = await subsystem.ExecuteEditAsync(drawingPath, request, plan, ct).ConfigureAwait(false);
                    // Only moves that both succeeded and changed the sheet are counted and
                    // recorded. Each record carries the snapshot taken before any move.
                    if (result.Success && result.Changed)
                    {
                        moved++;
                        outcome.HostTidied(
                            "move_drawing_view(" + move.ViewName + "): " + move.Reason,
                            new RefinementEdit(request, result, snapshot));
                    }
                }
                catch (Exception e) when (!DrawingTurnStop.Describes(e))
                {
                    outcome.Diagnostics.Add($"deterministic view placement failed for '{move.ViewName}': {e.GetType().Name}: {e.Message}");
                }
            }

            // With nothing moved, the sheet is not re-read and the incoming snapshot stands.
            if (moved == 0)
            {
                return snapshot;
            }

            // Unlike the per-move edits, this read is not guarded, so any exception from it
            // propagates to the caller.
            var after = await subsystem.ReadLayoutAsync(drawingPath, plan, createdViews, ct).ConfigureAwait(false);
            outcome.Diagnostics.Add($"deterministic view placement moved {moved} view(s): {snapshot.Issues.Count} issue(s) → {after.Issues.Count}");
            return after;
        }

        private static async Task<DrawingLayoutSnapshot> RunDeterministicPassAsync(
            IDrawingSubsystem subsystem,
            string drawingPath,
            DrawingPlan plan,
            IReadOnlyList<string> createdViews,
            DrawingLayoutSnapshot snapshot,
            string mode,
            RefineTidyScope tidy,
            RefineOutcome outcome,
            Action<LocalizedText> onStep,
            CancellationToken ct)
        {
            // Views are placed before spacing so that the annotation pass groups issues from the
            // sheet as it stands after the moves.
            if (MovesViews(mode))
            {
                snapshot = await PlaceViewsDeterministicallyAsync(
                    subsystem, drawingPath, plan, createdViews, snapshot, mode, tidy, outcome, onStep, ct).ConfigureAwait(false);
            }

            // Only lane-spacing issues on a named view are kept, grouped without regard to case.
            // For example, issues on "Front" and "FRONT" become one arrange request.
            var byView = tidy.Tidyable(snapshot.Issues)
                .Where(i => LaneSpacingFixableCodes.Contains(i.Code))
                .Select(i => (ViewName: i.ViewName, Issue: i))
                .Where(entry => !string.IsNullOrWhiteSpace(entry.ViewName))
                .GroupBy(entry => entry.ViewName ?? "", entry => entry.Issue, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (byView.Count == 0)
            {
                return snapshot;
            }

            onStep?.Invoke(DrawingSteps.SpacingAnnotations);
            int changed = 0;
            foreach (var group in byView)
            {
                string viewName = group.Key;
                ct.ThrowIfCancellationRequested();
                try
                {
                    // One arrange request is sent per view, covering the dimensions the tidy scope
                    // selects from that view's issues.
                    var request = new DrawingEditRequest
                    {
                        Tool = "arrange_view_annotations",
                        Mode = mode,
                        ViewName = viewName,
                        DimensionsToArrange = tidy.DimensionsToArrange(group.ToList()),
                        Reason = "deterministic spacing before the model round"
                    };
                    var result = await subsystem.ExecuteEditAsync(drawingPath, request, plan, ct).ConfigureAwait(false);
                    // As with view moves, only a successful edit that changed the sheet is counted
                    // and recorded.
                    if (result.Success && result.Changed)
                    {
                        changed++;
                        outcome.HostTidied(
                            "arrange_view_annotations(" + viewName + "): " + result.Message,
                            new RefinementEdit(request, result, snapshot));
                    }
                }
                catch (Exception e) when (!DrawingTurnStop.Describes(e))
                {
                    outcome.Diagnostics.Add($"deterministic spacing failed for '{viewName}': {e.GetType().Name}: {e.Message}");
                }
            }

            // If no view changed, the sheet is not re-read and the snapshot from after placement
            // is returned.
            if (changed == 0)
            {
                return snapshot;
            }

            var after = await subsystem.ReadLayoutAsync(drawingPath, plan, createdViews, ct).ConfigureAwait(false);
            outcome.Diagnostics.Add($"deterministic spacing changed {changed} view(s): {snapshot.Issues.Count} issue(s) → {after.Issues.Count}");
            return after;
        }

        /// <summary>
        /// Compares the sheet names of two snapshots. Both snapshots must be non-null.
        /// </summary>
        internal static bool SheetChanged(DrawingLayoutSnapshot previous, DrawingLayoutSnapshot current) =>
            SheetChanged(previous.Sheet.Name, current.Sheet.Name);

        /// <summary>
        /// A sheet change is reported only when both names are known and differ ordinally. "Sheet1"
        /// against "sheet1" counts as changed, while a null or empty name on either side never
        /// does.
        /// </summary>
        internal static bool SheetChanged(string previous, string current) =>
            !string.IsNullOrEmpty(previous)
            && !string.IsNullOrEmpty(current)
            && !string.Equals(previous, current, StringComparison.Ordinal);

        /// <summary>
        /// Builds the message sent to the model after a worse re-inspection. For example, 80 and 74
        /// read "Layout score fell from 80 to 74 after your last edits" followed by the fixed
        /// guidance.
        /// </summary>
        internal static string RegressionNote(int before, int after) =>
            $"Layout score fell from {before} to {after} after your last edits. If the user asked for exactly those edits, " +
            "that is acceptable: leave it, the answer lists what the edit introduced. If it is a side effect (a new view landed on another, dimensions now collide), repair it before finishing.";

        /// <summary>
        /// Identities are sorted ordinally and joined with "|", so issue order does not matter.
        /// Identities "b" and "a" give "a|b". Duplicates are kept, so two identical issues give a
        /// different signature than one. Null gives the empty string.
        /// </summary>
        internal static string IssueSetSignature(IEnumerable<LayoutIssue> issues)
        {
            if (issues == null)
            {
                return "";
            }
            return string.Join("|", issues.Select(i => i.Identity()).OrderBy(s => s, StringComparer.Ordinal));
        }

        /// <summary>
        /// A null snapshot or any exception during scoring yields no score. Callers can then skip a
        /// comparison instead of failing the pass.
        /// </summary>
        private static int? TryScore(DrawingLayoutSnapshot snapshot, DrawingPlan plan = null, ModelContextSummary model = null)
        {
            try
            {
                return snapshot != null ? ScoreWithCoverage(snapshot, plan, model).Composite : null;
            }
            catch
            {
                return null;
            }
        }

        private static LayoutScoreReport ScoreWithCoverage(DrawingLayoutSnapshot snapshot, DrawingPlan plan, ModelContextSummary model)
        {
            // The coverage expectation is built against a default company standard. Its count,
            // which may be absent, feeds the score as the expected number of dimensions.
            var expectation = DimensionCoverageExpectation.Of(snapshot, plan, default(CompanyDrawingStandard), model);
            int? expectedDimensions = expectation?.Count;
            // The drawing type comes from the plan when there is one and otherwise from the
            // model's part-type guess. Whether the assembly policy applies to that type decides
            // the score's final argument.
            string drawingType = plan?.Meta.DrawingType ?? model?.PartTypeGuess;
            return DrawingLayoutScore.Score(snapshot, 18, expectedDimensions, !AssemblyDrawingPolicy.Applies(drawingType));
        }

        /// <summary>
        /// True gives guidance that lets the image drive layout proposals while content stays
        /// governed by the issue list. False limits the image to checking the issue list.
        /// </summary>
        internal static string SheetImageGuidance(bool relayouts) => relayouts
            ? "An image of the CURRENT sheet is attached. For LAYOUT — where the views sit, how large they are drawn, how the sheet is used — act on what it shows: when the views are too small to read or crowd one corner, propose set_sheet_scale with a larger scale from the standard's ladder, or move_drawing_view into the free space; the host checks every proposal against the border, the title block, the tables and the other views, lays the views out at a proposed scale itself, and refuses what does not fit. For CONTENT — dimensions, notes, views, tables — the issue list rules: the image never adds or removes anything."
            : "An image of the CURRENT sheet is attached — use it to sanity-check the issue list (the deterministic detector still rules; never invent issues the image alone suggests).";

        private static async Task<DrawingEditResult> ExecuteAsync(
            IDrawingSubsystem subsystem,
            string drawingPath,
            DrawingPlan plan,
            DrawingEditRequest request,
            bool autoMode,
            DrawingLayoutSnapshot inspected,
            RoundLayout round,
            CancellationToken ct)
        {
            // A user pass runs every edit directly, with no weighing and no per-round limit.
            if (!autoMode)
            {
                return await subsystem.ExecuteEditAsync(drawingPath, request, plan, ct).ConfigureAwait(false);
            }

            // Once a weighed change has run this round, every later edit in that round is refused,
            // including unweighed ones, because the inspected snapshot no longer matches the
            // sheet.
            if (round.Moved)
            {
                return DrawingEditResult.Fail("not executed: the views were redrawn this round, so this edit is weighed against the fresh inspection — resend it next round if it is still needed");
            }

            // Tools outside the weighed set run directly, even in automatic mode.
            if (!LegibleViews.WeighedTools.Contains(request.Tool))
            {
                return await subsystem.ExecuteEditAsync(drawingPath, request, plan, ct).ConfigureAwait(false);
            }

            // The edit is weighed against the sheet as inspected at the start of the round. A
            // refusal returns without touching the drawing.
            var weighed = LegibleViews.Weigh(inspected, plan, request);
            if (weighed.Refusal is string refusal)
            {
                return DrawingEditResult.Refuse(refusal);
            }

            // The round is marked as moved before any repair runs, so even a partial or failed set
            // of repairs blocks further edits this round.
            round.Moved = true;
            var landed = new List<DrawingEditResult>();
            foreach (var repair in weighed.Repairs)
            {
                // Each repair keeps the original request's mode. The first failure is returned as
                // it is, and repairs that already landed stay on the sheet.
                var result = await subsystem.ExecuteEditAsync(drawingPath, repair.Request with { Mode = request.Mode }, plan, ct)
                    .ConfigureAwait(false);
                if (!result.Success)
                {
                    return result;
                }
                landed.Add(result);
            }

            // The result is successful and reports a change if any repair changed the sheet, with
            // the repair messages joined by "; ". An empty repair list yields success with no
            // change and an empty message.
            return new DrawingEditResult
            {
                Success = true,
                Changed = landed.Any(result => result.Changed),
                Message = string.Join("; ", landed.Select(result => result.Message))
            };
        }
    }
}
