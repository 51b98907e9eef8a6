using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Critique;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Qa.Gates;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// Derives the machine-readable <see cref="DrawingOutcome"/> from the artifacts the pipeline
/// already produces — the bounded check reports, the layout score, and the gate report — without
/// running anything, and assembles the single human word the surfaces share.
/// </summary>
public static class DrawingOutcomeBuilder {
    /// <summary>
    /// Marker code for a run whose inspection of the sheet never happened — the observer refused,
    /// or its read did not complete.
    /// </summary>
    public const string UnverifiedCode = "process.unverified";

    /// <summary>
    /// Marker code for a run whose program-runner tail — dimensioning, annotation, simplification,
    /// interpretation review — itself failed. Distinct from <see cref="UnverifiedCode"/> (the
    /// inspection never ran) and from a gate miss (the inspection ran).
    /// </summary>
    public const string TailFailedCode = "process.tail_failed";

    /// <summary>
    /// Marker code for a run whose drawing generation itself failed before any tail ran, so there
    /// is no sheet for a tail to run against. Distinct from <see cref="TailFailedCode"/> and from a
    /// gate miss (a sheet was built and measured).
    /// </summary>
    public const string GenerationFailedCode = "generation.failed";

    /// <summary>
    /// The <see cref="DrawingReviewMarker.Code"/> a measured layout score that fails its own threshold
    /// takes — a failing score is reviewable (review, never a blocker) and its own class, named once
    /// so the surfaces that group markers never retype the literal.
    /// </summary>
    public const string LayoutScoreCode = "layout.score";

    /// <summary>
    /// The <see cref="DrawingReviewMarker.Code"/> prefix every gate-backed marker carries.
    /// </summary>
    public const string GatePrefix = "gate.";

    /// <summary>
    /// Marker code for a run whose sheet read-back for the release gates FAILED — distinct from a
    /// read that succeeded; it is never "no sheet" and never a gate pass.
    /// </summary>
    public const string GateReadFailedCode = "gate.read_failed";

    /// <summary>
    /// Builds the outcome from a completed assessment. Blockers come from a failed plan check, a
    /// failed rubric check that holds release (or an unmeasured hard one), a release-blocking layout
    /// issue, and a blocking fidelity finding; a layout that fails its score is reported for review
    /// only and does not by itself gate release.
    /// </summary>
    public static DrawingOutcome FromAssessment(
        DrawingReleaseAssessmentResult assessment,
        DrawingLayoutSnapshot snapshot,
        DrawingExpectations.ExpectationReport? expectations = null,
        IEnumerable<string>? processNotes = null) {
        var assessmentResult = assessment ?? throw new ArgumentNullException(nameof(assessment));
        var layoutSnapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));

        var checks = new DrawingOutcomeChecks();
        var markers = new List<DrawingReviewMarker>();

        foreach (var result in assessmentResult.PlanReport.Results) {
            switch (result.Status) {
            case QaStatus.Pass:
                checks.Passed++;
                break;
            case QaStatus.Fail:
                checks.Failed++;
                markers.Add(Marker("qa." + result.CheckId, "blocker", result.Detail, source: "checker"));
                break;
            case QaStatus.Unmeasured:
                checks.Unmeasured++;
                markers.Add(Marker("qa." + result.CheckId, "review", result.Detail, source: "checker", unmeasured: true));
                break;
            // Statuses other than Pass, Fail and Unmeasured fall here and are counted as skipped,
            // with no marker.
            default:
                checks.Skipped++;
                break;
            }
        }

        foreach (var check in assessmentResult.QualityReport.Checks) {
            var detail = string.IsNullOrWhiteSpace(check.Evidence) ? check.Requirement : check.Requirement + " — " + check.Evidence;
            switch (check.Outcome) {
            case QualityOutcome.Pass:
                checks.Passed++;
                break;
            case QualityOutcome.Skipped:
                checks.Skipped++;
                break;
            case QualityOutcome.Fail:
                checks.Failed++;
                markers.Add(Marker("rubric." + check.Id,
                    check.HoldsRelease ? "blocker" : "review",
                    detail,
                    source: "rubric"));
                break;
            // Any outcome other than Pass, Skipped or Fail is tallied as unmeasured. It blocks
            // only when the check is a blocker, because an unmeasured hard rule cannot be
            // assumed to pass.
            default:
                checks.Unmeasured++;
                markers.Add(Marker("rubric." + check.Id,
                    (check.Severity == QualitySeverity.Blocker) ? "blocker" : "review",
                    detail,
                    source: "rubric",
                    unmeasured: true));
                break;
            }
        }

        markers.AddRange(LayoutMarkers(layoutSnapshot.Issues));

        // A failing layout score counts as a failed check but adds only a review marker. This is
        // why a failed tally alone does not mean a blocked release.
        if (!assessmentResult.LayoutReport.IsPassing) {
            checks.Failed++;
            markers.Add(Marker(LayoutScoreCode, "review", assessmentResult.LayoutReport.Summarize(), source: "layout"));
        }

        // A blocking finding counts as failed. A non-blocking finding adds an info marker and is
        // not tallied at all, so the counts do not cover every fidelity finding.
        foreach (var finding in assessmentResult.FidelityGrade.Findings) {
            if (finding.Blocking) {
                checks.Failed++;
                markers.Add(Marker("fidelity." + finding.Code, "blocker", finding.Message, source: "fidelity"));
            } else {
                markers.Add(Marker("fidelity." + finding.Code, "info", finding.Message, source: "fidelity"));
            }
        }

        // Unmet expectations add review markers without touching the tallies. Unmeasured
        // expectations are tallied as unmeasured and stay info, so they never block.
        if (expectations is not null) {
            foreach (var unmet in expectations.Unmet) {
                markers.Add(Marker("expectation." + unmet.Expectation.Id,
                    "review",
                    string.IsNullOrWhiteSpace(unmet.Evidence) ? unmet.Expectation.Description : unmet.Expectation.Description + " — " + unmet.Evidence,
                    source: "expectation"));
            }

            foreach (var unmeasured in expectations.Unmeasured) {
                checks.Unmeasured++;
                markers.Add(Marker("expectation." + unmeasured.Id,
                    "info",
                    unmeasured.Description + " — not measured on this sheet, so it is neither met nor unmet",
                    source: "expectation",
                    unmeasured: true));
            }
        }

        // Blank notes are dropped and the rest are trimmed. Two notes that differ only in
        // surrounding whitespace therefore collapse in Ranked, since their messages match after
        // trimming.
        foreach (var note in processNotes ?? Array.Empty<string>()) {
            if (!string.IsNullOrWhiteSpace(note)) {
                markers.Add(Marker("process.note", "info", note.Trim(), source: "process"));
            }
        }

        var ranked = Ranked(markers);
        // Both conditions must hold. The assessment's own ReleaseReady can be true while a marker
        // built here is a blocker, and a clean marker set never overrides an assessment that says
        // not ready.
        var releaseReady = assessmentResult.ReleaseReady && ranked.All(m => !string.Equals(m.Severity, "blocker", StringComparison.Ordinal));

        return new DrawingOutcome {
            Status = releaseReady ? "released" : "needs_review",
            ReleaseReady = releaseReady,
            Checks = checks,
            Markers = ranked,
            ReadGaps = snapshot.Diagnostics.Where(d => !string.IsNullOrWhiteSpace(d)).Distinct().ToList(),
        };
    }

    /// <summary>
    /// Converts a snapshot's layout issues into review markers — a release-blocking issue becomes a
    /// blocker, every other issue a review marker.
    /// </summary>
    public static IEnumerable<DrawingReviewMarker> LayoutMarkers(IEnumerable<LayoutIssue> issues) {
        return issues.Select(issue =>
            Marker("layout." + issue.Code,
                DrawingLayoutScore.IsReleaseBlocking(issue) ? "blocker" : "review",
                issue.Message,
                source: "layout",
                viewName: issue.ViewName));
    }

    /// <summary>
    /// Overlays the drawing-sheet gates onto the outcome: failures become blocker markers,
    /// unmeasured findings become unmeasured review markers, and the release-ready crown is
    /// withheld whenever the gates or any remaining blocker say so. The status is recomputed
    /// from the final marker set, except that a failed or cancelled outcome keeps its word.
    /// </summary>
    public static DrawingOutcome WithGates(
        DrawingOutcome outcome,
        CheckReport gates,
        IEnumerable<string>? readGaps = null) {
        var baseOutcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
        var gateReport = gates ?? throw new ArgumentNullException(nameof(gates));

        // The tallies are copied into a new object rather than mutated. The incoming outcome,
        // which FromGates builds fresh but callers may share, keeps its own counts.
        var checks = new DrawingOutcomeChecks {
            Passed = baseOutcome.Checks.Passed,
            Failed = baseOutcome.Checks.Failed,
            Unmeasured = baseOutcome.Checks.Unmeasured,
            Skipped = baseOutcome.Checks.Skipped,
        };
        var markers = new List<DrawingReviewMarker>(baseOutcome.Markers);
        // One tally per gate, while markers come one per finding. A gate with three findings adds
        // one count and three markers, and a failed gate with no findings adds a count but no
        // marker.
        foreach (var gate in gateReport.Gates) {
            switch (gate.Status) {
            case GateStatus.Pass: checks.Passed++; break;
            case GateStatus.NotApplicable: checks.Skipped++; break;
            case GateStatus.Fail: checks.Failed++; break;
            default: checks.Unmeasured++; break;
            }

            // Only findings whose Status is Fail become blockers. Every other finding status
            // becomes review, and only Unmeasured findings set the unmeasured flag.
            foreach (var finding in gate.Findings) {
                // The gate's own code IS the typed marker — callers group and classify on
                // gate.<id>, and the human interpretation stays beside it as the message.
                markers.Add(Marker(
                    "gate." + finding.Code,
                    finding.Status == GateStatus.Fail ? "blocker" : "review",
                    $"{gate.Gate} {gate.Name}: {finding.Message}",
                    source: "checker",
                    viewName: finding.View,
                    unmeasured: finding.Status == GateStatus.Unmeasured) with { Entities = finding.Entities });
            }
        }

        var ranked = Ranked(markers);
        // All three must hold, so a gate report that withholds release blocks it even when none of
        // its findings is a blocker.
        var releaseReady = baseOutcome.ReleaseReady
            && gateReport.ReleaseReady
            && ranked.All(m => !string.Equals(m.Severity, "blocker", StringComparison.Ordinal));
        // Gaps from the base outcome come first, then the new ones. Blank entries are dropped and
        // duplicates are collapsed.
        var gaps = baseOutcome.ReadGaps.Concat(readGaps ?? Array.Empty<string>()).Where(g => !string.IsNullOrWhiteSpace(g)).Distinct().ToList();

        // Example: an assessment outcome that is "released" becomes "needs_review" when any gate
        // finding fails. A "failed" outcome stays "failed" even if every gate passes.
        return baseOutcome with {
            // A failed or cancelled run keeps its word; otherwise the word is recomputed
            // from the final marker set.
            Status = baseOutcome.Status == "failed" || baseOutcome.Status == "cancelled" ? baseOutcome.Status : (releaseReady ? "released" : "needs_review"),
            ReleaseReady = releaseReady,
            Checks = checks,
            Markers = ranked,
            ReadGaps = gaps,
        };
    }

    /// <summary>
    /// Overlays the ProgramRunner's reviewer-notes (markers the interpretation review raised on
    /// the resulting sheet) onto the outcome. A noted marker withholds the release crown like a
    /// blocker: a ruling exists the operator must read. Null or empty input returns the outcome
    /// unchanged.
    /// </summary>
    public static DrawingOutcome WithProgramMarkers(DrawingOutcome outcome, IEnumerable<ProgramMarker>? programMarkers) {
        var baseOutcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
        // Markers with a blank code are dropped before anything else, so a list holding only
        // blank-coded markers leaves the outcome untouched.
        var programReviewMarkers = (programMarkers ?? Array.Empty<ProgramMarker>())
            .Where(m => !string.IsNullOrWhiteSpace(m.Code))
            .Select(m => Marker($"program.{m.Code}", "review", m.Message, source: "planner", viewName: m.View))
            .ToList();
        if (programReviewMarkers.Count == 0) {
            return outcome;
        }

        var ranked = Ranked(baseOutcome.Markers.Concat(programReviewMarkers));
        // Any surviving program marker withholds release even though its severity is only review.
        // Only "released" is lowered, and other words are kept.
        return baseOutcome with {
            Status = baseOutcome.Status == "released" ? "needs_review" : baseOutcome.Status,
            ReleaseReady = false,
            Markers = ranked,
        };
    }

    /// <summary>
    /// Overlays the critic panel's survey onto the outcome: a skipped panel leaves an info marker,
    /// each flagged item becomes a review marker, each split item an info marker, and any flagged
    /// item clears a released outcome of its crown.
    /// </summary>
    public static DrawingOutcome WithCritics(DrawingOutcome outcome, CriticReport? critics) {
        var baseOutcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
        if (critics is null) {
            return outcome;
        }

        var criticMarkers = new List<DrawingReviewMarker>();
        // A skipped panel adds only an info marker. It can still reach the rebuild below, but it
        // never changes the verdict because flagged is false.
        if (critics.SkipReason is not null) {
            criticMarkers.Add(Marker("critic.skipped", "info", "The critic panel did not run: " + critics.SkipReason, source: "critic"));
        }

        foreach (var flag in critics.Flagged) {
            var note = flag.Notes.FirstOrDefault();
            criticMarkers.Add(Marker(
                "critic." + flag.Item.Kind,
                "review",
                $"{flag.Item.Mark ?? "sheet"}: {(flag.Item.ExpectedYes ? flag.No : flag.Yes)} of {flag.Answered} critics {(flag.Item.ExpectedYes ? "disagree that" : "say")} — {Lower(flag.Item.Question)}{(note is null ? "" : " (" + note + ")")}",
                source: "critic",
                viewName: flag.Item.View));
        }

        foreach (var split in critics.Split) {
            criticMarkers.Add(Marker(
                "critic.split." + split.Item.Kind,
                "info",
                $"{split.Item.Mark ?? "sheet"}: the critics split {split.Yes}/{split.No} on — {Lower(split.Item.Question)}",
                source: "critic",
                viewName: split.Item.View));
        }

        if (criticMarkers.Count == 0) {
            return outcome;
        }

        var ranked = Ranked(baseOutcome.Markers.Concat(criticMarkers));
        // Only flagged items affect the verdict. Split items stay info and leave both the status
        // and the crown alone.
        var flagged = critics.Flagged.Any();
        return baseOutcome with {
            Status = flagged && baseOutcome.Status == "released" ? "needs_review" : baseOutcome.Status,
            ReleaseReady = baseOutcome.ReleaseReady && !flagged,
            Markers = ranked,
        };
    }

    /// <summary>
    /// Lower-cases only the opening letter — sentence case inside a marker message, without
    /// falsifying the acronyms a question may carry — and drops the trailing '?'.
    /// </summary>
    private static string Lower(string question) {
        // An empty question is returned as is, so the index below never runs on an empty string.
        if (question.Length == 0) {
            return question;
        }

        // Example: "Is the GD&T frame legible?" becomes "is the GD&T frame legible". Only the
        // first letter is lowered, and question marks are trimmed from the end only.
        return char.ToLowerInvariant(question[0]) + question[1..].TrimEnd('?');
    }

    /// <summary>
    /// An outcome built from the gate report alone, starting from an empty needs_review outcome
    /// that does not itself withhold the crown. <paramref name="readGaps"/> carries any pages the
    /// read could not see.
    /// </summary>
    public static DrawingOutcome FromGates(CheckReport gates, IEnumerable<string>? readGaps = null) {
        // ReleaseReady starts true so that the gate report and the gate markers alone decide the
        // crown. WithGates then recomputes the status because the seed is neither failed nor
        // cancelled.
        return WithGates(new DrawingOutcome { Status = "needs_review", ReleaseReady = true }, gates, readGaps);
    }

    /// <summary>
    /// Folds a failure to read the sheet for release gates into the outcome: the
    /// <see cref="GateReadFailedCode"/> blocker, every gate marked unmeasured (nothing was read,
    /// so nothing was measured), and the release crown withheld. Distinct from a read that
    /// succeeded and measured a miss.
    /// </summary>
    public static DrawingOutcome WithGateReadFailure(DrawingOutcome outcome, string reason) {
        var baseOutcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
        // These markers are appended without going through Ranked, so the new blocker sits at the
        // end of the list and is not deduplicated.
        var markers = new List<DrawingReviewMarker>(baseOutcome.Markers) {
            Marker(GateReadFailedCode, "blocker", "The sheet could not be read back for the release gates (" + reason + "); nothing measured means nothing passed.", source: "checker"),
        };

        // Every known gate is counted as unmeasured, whether or not it was listed in any report.
        // Calling this after WithGates would count those gates a second time.
        var checks = new DrawingOutcomeChecks {
            Passed = baseOutcome.Checks.Passed,
            Failed = baseOutcome.Checks.Failed,
            Unmeasured = baseOutcome.Checks.Unmeasured + GateIds.All.Count(),
            Skipped = baseOutcome.Checks.Skipped,
        };

        return baseOutcome with {
            Status = baseOutcome.Status == "released" ? "needs_review" : baseOutcome.Status,
            ReleaseReady = false,
            Checks = checks,
            Markers = markers,
            ReadGaps = baseOutcome.ReadGaps.Concat(new[] { reason }).Distinct().ToList(),
        };
    }

    /// <summary>
    /// Adds a process-level review marker to a completed outcome — a step that ran after the
    /// inspection: it is reviewable, never a blocker and never a pass. The verdict is unchanged.
    /// </summary>
    public static DrawingOutcome WithProcessMarker(DrawingOutcome outcome, string code, string message) {
        var baseOutcome = outcome ?? throw new ArgumentNullException(nameof(outcome));

        // The marker is added as review while both the status and the crown are left as they are.
        // A released outcome therefore stays released with this marker attached.
        var ranked = Ranked(baseOutcome.Markers.Concat(new[] { Marker(code, "review", message, source: "process") }));
        return baseOutcome with { Markers = ranked };
    }

    /// <summary>
    /// The honest outcome for a run whose inspection of the sheet never happened: one
    /// <see cref="UnverifiedCode"/> blocker and a needs_review verdict that never reads as
    /// released. <paramref name="reason"/> is what the operator reads as to why.
    /// </summary>
    public static DrawingOutcome Unverified(string reason) {
        var what = string.IsNullOrWhiteSpace(reason) ? "the inspection did not run" : reason.Trim();
        return new DrawingOutcome {
            Status = "needs_review",
            ReleaseReady = false,
            Markers = {
                Marker(UnverifiedCode, "blocker", "The layout inspection and the release checks did not run (" + what + "), so nothing on this sheet has been checked against the model. Treat it as unreviewed.", source: "process"),
            },
        };
    }

    /// <summary>
    /// The honest outcome for a run whose drawing generation failed before any tail ran: one
    /// <see cref="GenerationFailedCode"/> blocker carrying the generation error, where every
    /// warning the run had already raised lands as an info note. The verdict never reads as released.
    /// </summary>
    public static DrawingOutcome GenerationFailed(string message, IEnumerable<string>? warnings = null) {
        // Status is "failed", which every overlay above keeps. Later gate, reviewer or recompute
        // steps therefore cannot turn this outcome into released.
        var outcome = new DrawingOutcome {
            Status = "failed",
            ReleaseReady = false,
            Markers = {
                Marker(GenerationFailedCode, "blocker", string.IsNullOrWhiteSpace(message) ? "Drawing generation failed." : message.Trim(), source: "generation"),
            },
        };
        // The warnings are added after the blocker and are not ranked. Repeated warnings are kept
        // as separate markers.
        foreach (var warning in warnings ?? Array.Empty<string>()) {
            if (!string.IsNullOrWhiteSpace(warning)) {
                outcome.Markers.Add(Marker("generation.warning", "info", warning.Trim(), source: "generation"));
            }
        }

        return outcome;
    }

    /// <summary>
    /// The honest outcome for a run the client cancelled: no verdict, no crown.
    /// </summary>
    public static DrawingOutcome Cancelled() {
        return new DrawingOutcome {
            Status = "cancelled",
            ReleaseReady = false,
        };
    }

    /// <summary>
    /// Folds a program run's measurements into the outcome: the run's ops hash and replay
    /// provenance are adopted, its markers join the ranked markers, its tallies add, and the
    /// crown stands only where both sides hold it. A failed or cancelled outcome keeps its own
    /// verdict word.
    /// </summary>
    public static DrawingOutcome WithProgramRun(DrawingOutcome outcome, DrawingOutcome programRun) {
        var baseOutcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
        var run = programRun ?? throw new ArgumentNullException(nameof(programRun));
        var ranked = Ranked(baseOutcome.Markers.Concat(run.Markers));
        var ready = baseOutcome.ReleaseReady && run.ReleaseReady;
        return baseOutcome with {
            Status = ready ? baseOutcome.Status : DownFrom(baseOutcome.Status),
            ReleaseReady = ready,
            Checks = new DrawingOutcomeChecks {
                Passed = baseOutcome.Checks.Passed + run.Checks.Passed,
                Failed = baseOutcome.Checks.Failed + run.Checks.Failed,
                Unmeasured = baseOutcome.Checks.Unmeasured + run.Checks.Unmeasured,
                Skipped = baseOutcome.Checks.Skipped + run.Checks.Skipped,
            },
            Markers = ranked,
            OpsHash = run.OpsHash,
            Replayed = run.Replayed,
            ModelCalls = run.ModelCalls,
            CostCredits = run.CostCredits,
        };
    }

    private static string DownFrom(string status) => status is "failed" or "cancelled" ? status : "needs_review";

    /// <summary>
    /// Builds an outcome straight from ProgramRunner's run report. The verdict, checks, and
    /// markers all derive from one evidence record ProgramRunner owns, so the three cannot
    /// disagree.
    /// </summary>
    public static DrawingOutcome FromProgramRun(ProgramRunReport run, bool replayed, int modelCalls, double costCredits) {
        ArgumentNullException.ThrowIfNull(run);
        var markers = Ranked(run.Markers());
        return new DrawingOutcome {
            Status = run.ReleaseReady ? "released" : "needs_review",
            ReleaseReady = run.ReleaseReady,
            Checks = run.Checks(),
            Markers = markers,
            OpsHash = run.OpsHash,
            Replayed = replayed,
            ModelCalls = modelCalls,
            CostCredits = costCredits,
        };
    }

    /// <summary>
    /// Collapses duplicates that share code, message and view, keeping the most severe copy, then
    /// sorts blocker, review, everything else. OrderBy is stable, so markers of equal severity keep
    /// their arrival order. Example: a "review" and a "blocker" with the same (Code, Message,
    /// ViewName) come out as the single blocker.
    /// </summary>
    private static List<DrawingReviewMarker> Ranked(IEnumerable<DrawingReviewMarker> markers) {
        return markers
            .GroupBy(m => (m.Code, m.Message, m.ViewName))
            .Select(g => g.OrderBy(m => Rank(m.Severity)).First())
            .OrderBy(m => Rank(m.Severity))
            .ToList();
    }

    /// <summary>
    /// Any severity other than "blocker" or "review", including "info" and unexpected words, ranks
    /// last. A marker with a misspelt severity is therefore neither a blocker nor a review.
    /// </summary>
    private static int Rank(string severity) => severity switch {
        "blocker" => 0,
        "review" => 1,
        _ => 2,
    };

    /// <summary>
    /// A dimensioned sheet that points at nothing is not released: every
    /// <c>gate.attachment.off_part</c> marker in the read-back joins the outcome's markers and the
    /// verdict is recomputed through <see cref="AsReviewed"/>. Does nothing when there is no
    /// read-back or it found no such marker.
    /// </summary>
    public static DrawingOutcome WithDimensionsThatPointAtNothing(DrawingOutcome outcome, DrawingOutcome? readBack) {
        var baseOutcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
        // Only markers whose code matches exactly are taken. A null read-back or no matches
        // returns the same instance, with no ranking or recompute.
        var missed = readBack?.Markers.Where(marker => marker.Code == "gate.attachment.off_part").ToList();
        if (missed is null || missed.Count == 0) {
            return outcome;
        }

        // This uses outcome.Markers, which is the same object as baseOutcome.Markers because the
        // null check returned it unchanged.
        return AsReviewed(baseOutcome with { Markers = Ranked(outcome.Markers.Concat(missed)) });
    }

    /// <summary>
    /// Folds the visual reviewer's judgements into the outcome: each marker the reviewer saw takes
    /// <c>Seen=true</c>, each it did not see takes <c>Seen=false</c>, and each revision it added
    /// joins as a reviewer marker already seen. The verdict itself is left unchanged.
    /// </summary>
    public static DrawingOutcome WithVisualReview(DrawingOutcome outcome, DrawingVisualReview review) {
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(review);
        // Matching uses record value equality, so a marker counts only when every field equals a
        // reviewed one. NotSeen is checked first and wins when a marker appears in both sets.
        var seen = review.Seen.ToHashSet();
        var notSeen = review.NotSeen.ToHashSet();
        var judged = outcome.Markers.Select(marker =>
            notSeen.Contains(marker) ? marker with { Seen = false }
            : seen.Contains(marker) ? marker with { Seen = true }
            : marker);
        var added = review.Added.Select(revision =>
            Marker(DrawingRevisionCatalog.ReviewerCode(revision),
                revision.Severity,
                revision.Evidence ?? revision.Action,
                source: "reviewer",
                viewName: revision.View) with { Seen = true });
        return outcome with { Markers = Ranked(judged.Concat(added)) };
    }

    /// <summary>
    /// Reads the markers the way the reference drawing draws the part; when that changes them,
    /// the changed markers replace the old ones and the verdict is recomputed through
    /// <see cref="AsReviewed"/>. Otherwise the outcome is returned unchanged.
    /// </summary>
    public static DrawingOutcome FollowingTheReference(DrawingOutcome outcome, ReferencePrecedent precedent, ViewsOnPaper drawn) {
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(precedent);
        var markers = precedent.AsItsReferenceDrawsIt(outcome.Markers, drawn);
        // SequenceEqual on records compares values in order. A reordered but otherwise equal list
        // therefore counts as changed and goes through Ranked and AsReviewed.
        if (markers.SequenceEqual(outcome.Markers)) {
            return outcome;
        }

        return AsReviewed(outcome with { Markers = Ranked(markers) });
    }

    /// <summary>
    /// Recomputes the release verdict from the outcome's marker set: released when the sheet is
    /// ready, needs_review otherwise. A failed or cancelled run keeps its word.
    /// </summary>
    public static DrawingOutcome AsReviewed(DrawingOutcome outcome) {
        ArgumentNullException.ThrowIfNull(outcome);
        // "failed" and "cancelled" are terminal, so neither is ever recomputed into released.
        if (outcome.Status is "failed" or "cancelled") {
            return outcome;
        }

        var ready = DrawingRevisionSheets.Ready(outcome);
        return outcome with { ReleaseReady = ready, Status = ready ? "released" : "needs_review" };
    }

    /// <summary>
    /// Creates a review marker; a null message becomes empty and a blank view name becomes null.
    /// </summary>
    private static DrawingReviewMarker Marker(
        string code,
        string severity,
        string message,
        string source,
        string? viewName = null,
        bool unmeasured = false) {
        return new DrawingReviewMarker {
            Code = code,
            Severity = severity,
            Message = message ?? "",
            Source = source,
            ViewName = string.IsNullOrWhiteSpace(viewName) ? null : viewName,
            Unmeasured = unmeasured,
        };
    }
}
