/*
 * Holds the outcome of running a drawing program and derives release summaries from it. The report
 * keeps the per-op runs, the phase snapshots and a save verdict. Its properties filter the runs
 * into dispatch order, created views and skipped ops, split into required and optional. Checks
 * counts expectation outcomes. Markers turns flagged runs, the save note or refusal, and failed
 * snapshots into review markers. ReleaseReady needs a verified save and no blocking run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Execution.Toolbox;

public sealed record ProgramSaveVerdict(string? Finding, string? HashBefore = null, string? HashAfter = null)
{
    /// <summary>
    /// Only Finding decides verification; the two hashes play no part in it.
    /// </summary>
    public bool Verified => Finding == null;

    public string? Refusal => Finding == null ? null : "RC-SAVE-UNVERIFIED: " + Finding;

    public string? Note { get; init; }

    public string? Path { get; init; }

    public bool Saved => Path != null;

    public IReadOnlyList<KeptDrawing> PassedOver { get; init; } = Array.Empty<KeptDrawing>();

    public ProvenDrawing? Replaced { get; init; }

    public IReadOnlyList<string> Notices { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Builds a verified verdict with the same hash recorded before and after.
    /// </summary>
    public static ProgramSaveVerdict Matched(string hash) => new(null, hash, hash);
}

public sealed record ProgramRunReport(string OpsHash, IReadOnlyList<ProgramOpRun> Runs, IReadOnlyList<ProgramPhaseSnapshot> Snapshots, ProgramSaveVerdict Save)
{
    public IReadOnlyList<ProgramOpRun> Dispatched => Runs.Where(run => run.Dispatched).ToList();

    public IReadOnlyList<string> DispatchOrder => Dispatched.Select(run => run.OpId).ToList();

    /// <summary>
    /// Only delivered runs whose receipt view has a non-empty name count. The slot comes from
    /// ToolHandles.ViewName of Creates, or OpId when that gives null. For names that differ only in
    /// case, the first run wins: "Plan" then "PLAN" yields one entry with the first run's slot.
    /// </summary>
    public IReadOnlyList<string> CreatedViews => Runs
        .Where(run => run.Delivered)
        .SelectMany(run => run.Receipt?.View?.Name is { Length: > 0 } name
            ? new[] { (Slot: ToolHandles.ViewName(run.Creates ?? string.Empty) ?? run.OpId, Name: name) }
            : Array.Empty<(string Slot, string Name)>())
        .DistinctBy(view => view.Name, StringComparer.OrdinalIgnoreCase)
        .Select(view => CreatedViewEntry.Of(view.Slot, view.Name))
        .ToList();

    public IReadOnlyList<string> SkippedRequired => Missed(optional: false);

    public IReadOnlyList<string> SkippedOptional => Missed(optional: true);

    public bool ReleaseReady => Save.Verified && Runs.All(run => !run.Blocking);

    public DrawingOutcomeChecks Checks()
    {
        var checks = new DrawingOutcomeChecks();
        foreach (var run in Runs)
        {
            // A skipped run adds one skip per check, or one if it has no checks, so it is still
            // counted: 3 checks add 3, 0 checks add 1.
            if (run.State == ProgramOpState.Skipped) checks.Skipped += Math.Max(run.Checks.Count, 1);
            else foreach (var verdict in run.Checks)
                switch (verdict.Outcome)
                {
                    case ExpectationOutcome.Passed: checks.Passed++; break;
                    case ExpectationOutcome.Failed: checks.Failed++; break;
                    // Any outcome other than Passed or Failed lands here.
                    default: checks.Unmeasured++; break;
                }
        }
        return checks;
    }

    public IReadOnlyList<DrawingReviewMarker> Markers()
    {
        var markers = Runs
            .Where(run => run.Marker != null)
            .Select(run => new DrawingReviewMarker
            {
                Code = "ops." + run.OpId,
                Severity = run.Blocking ? "blocker" : "review",
                Message = $"{run.Tool} ({run.Phase}): {run.Marker}",
                Source = "process",
            })
            .ToList();
        // Note and Refusal share a code and can both be present. The note becomes a review marker
        // and the refusal a blocker.
        if (Save.Note is { } note) markers.Add(new DrawingReviewMarker { Code = "RC-SAVE-UNVERIFIED", Severity = "review", Message = note, Source = "process" });
        if (Save.Refusal is { } refusal) markers.Add(new DrawingReviewMarker { Code = "RC-SAVE-UNVERIFIED", Severity = "blocker", Message = refusal, Source = "process" });
        // Only snapshots whose receipt status is not Ok get a marker.
        foreach (var snapshot in Snapshots.Where(snapshot => snapshot.Receipt.Status != ToolStatus.Ok))
            markers.Add(new DrawingReviewMarker
            {
                Code = "ops.snapshot." + snapshot.Phase,
                Severity = "review",
                Message = "no rollback copy was taken before the " + snapshot.Phase + " phase: " + snapshot.Receipt.Message,
                Source = "process",
            });
        return markers;
    }

    /// <summary>
    /// Any state other than Dispatched counts as missed, and the optional flag picks which list the
    /// run joins.
    /// </summary>
    private IReadOnlyList<string> Missed(bool optional) => Runs
        .Where(run => run.State != ProgramOpState.Dispatched && run.Optional == optional)
        .Select(run => $"{run.OpId} {run.Tool}: {run.Marker}")
        .ToList();
}
