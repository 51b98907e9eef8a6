using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Journal;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The log and the telemetry event one QA refine produces. Both read the run's
/// report, so they live together and carry one meaning.
/// </summary>
internal static class DrawingQaRefineTelemetry
{
    /// <summary>Logs the loop's account and returns the same line.</summary>
    public static string Report(DrawingQaRefineResult qa, Vellafen.AddIn.Core.Bedrock.MeteredTurnClient metered, long elapsedMs)
    {
        // The same line is written to the log and handed back to the caller, so the two accounts
        // of a run never disagree.
        var line = $"rounds={qa.Rounds}, hostRounds={qa.HostRounds}, fixed={qa.Fixed}, edits={qa.EditsApplied}, " +
                   $"remaining={qa.Report.Remaining.Count}, stop={qa.Stop}, undone={qa.RoundsUndone}, calls={metered.Calls}, " +
                   $"tokens={metered.InputTokens} in/{metered.OutputTokens} out, {elapsedMs} ms";
        // This logs before the telemetry event, so the line is still recorded if emitting the
        // event fails.
        Vellafen.AddIn.Utils.Logger.Info("[Bridge] drawing-qa-refine: " + line);

        // The dashboard learns what failed and how well repair worked without
        // anyone reading the log.
        DrawingTelemetry.Emit(
            "qa_refine",
            new
            {
                rounds = qa.Rounds,
                hostRounds = qa.HostRounds,
                fixed_count       = qa.Fixed,
                edits = qa.EditsApplied,
                stop = qa.Stop.ToString(),
                rounds_undone     = qa.RoundsUndone,
                sheet_judged = qa.Report.SheetImageJudged,
                bedrock_calls = metered.Calls,
                input_tokens = metered.InputTokens,
                output_tokens = metered.OutputTokens,
                elapsed_ms        = elapsedMs,
                // Which kinds were applied and which remain, so the dashboard
                // can tell them apart per drawing.
                applied = qa.Report.Applied.Select(r => new
                {
                    action  = r.Action,
                    where   = r.Where,
                    anchors = r.Markers.Count
                }),
                remaining = qa.Report.Remaining.Select(r => new
                {
                    action   = r.Action,
                    where    = r.Where,
                    severity = r.Severity
                })
            });
        // Callers get exactly what was logged, with no second formatting that could drift from it.
        return line;
    }
}
