using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// How the loop counts the tool calls the runner refused.
///
/// One streak per (tool, block kind) alongside a count of refusals in a row
/// across all tools; either limit ends the run.
/// </summary>
internal static class RunnerBlockAccounting
{
    /// <summary>
    /// One (tool, block-kind) key may be refused this many calls in a row before
    /// the run ends.
    /// </summary>
    internal const int MaxSameRunnerBlockRetries = 3;

    /// <summary>
    /// Calls the runner refused in a row across any mix of tools and reasons.
    /// Reset by real progress
    /// (see <see cref="ForgiveBlocksOnVerificationProgress"/>).
    /// </summary>
    internal const int MaxBlocksWithoutProgress = 6;

    // Sized so the plan keeps its place in the summary without turning it
    // into a transcript.
    private const int MaxOutstandingStepsShown = 6;

    /// <summary>
    /// Count one runner refusal of a tool: the per-(tool, reason) streak that
    /// drives the give-up, the latest reason for diagnosis, and any hard stop once
    /// either limit is reached.
    /// </summary>
    internal static void RecordBlockedTool(LoopExecutionContext ctx, string toolName, string reason)
    {
        // The latest reason is kept on every refusal, even a second one within a step, so the exit
        // summary names the most recent cause.
        GateState gate = ctx.Gate;
        gate.LastRunnerBlockedReason = reason;
        // Only the first refusal in a step counts toward either limit, so several refused calls
        // within one step add one to the overall count and one to a single streak.
        if (!ctx.Step.RunnerBlockedThisStep)
        {
            gate.RunnerBlockedToolCount++;
            // Keyed on the reason's kind, not its full text, so refusals that differ only in
            // detail still build one streak.
            string key = $"{toolName}|{GateReason.Kind(reason)}";
            gate.RunnerBlockedStreakByToolReason.TryGetValue(key, out int streak);
            gate.RunnerBlockedStreakByToolReason[key] = streak + 1;
        }

        // A refused model-mutating tool is recorded as a failed native mutation as well as a
        // block.
        if (AgentToolRegistry.IsModelMutating(toolName))
        {
            gate.LastNativeMutationFailed = true;
        }

        // Checked after every refusal; the summary is built once a limit is reached and is
        // overwritten by later refusals until progress clears it.
        if (ShouldHardStop(gate))
        {
            gate.RunnerBlockHardStopSummary = BuildExitSummary(ctx);
        }
    }

    /// <summary>
    /// Completing a step or confirming the build is real progress, so it starts
    /// a new run of refusals: the overall count and every per-key streak are
    /// cleared.
    /// </summary>
    internal static void ForgiveBlocksOnVerificationProgress(GateState gate)
    {
        gate.RunnerBlockedToolCount = 0;
        gate.RunnerBlockedStreakByToolReason.Clear();
        // Cleared here as well, because a stop raised by counting no longer holds once both counts
        // are back to zero.
        ClearHardStopUnlessRollbackFailed(gate);
    }

    /// <summary>
    /// Clear a runner hard stop that was raised only by exit-block counting, so the
    /// assistant can recover and continue. Never clear rollback exhaustion: a
    /// document may still hold unverified model changes.
    /// </summary>
    internal static void ClearHardStopUnlessRollbackFailed(GateState gate)
    {
        // Rollback exhaustion keeps its summary: clearing it would let the run continue over a
        // document whose changes were never verified.
        if (gate.RollbackFailureIsFatal)
        {
            return;
        }

        gate.RunnerBlockHardStopSummary = null;
    }

    internal static bool ShouldHardStop(GateState gate)
    {
        // With a limit of 6, six refused steps in a row stop the run even when no single key
        // reaches its own limit.
        if (gate.RunnerBlockedToolCount >= MaxBlocksWithoutProgress)
        {
            return true;
        }

        foreach (KeyValuePair<string, int> streak in gate.RunnerBlockedStreakByToolReason)
        {
            // With a limit of 3, the third refused step for the same tool and reason kind is
            // enough.
            if (streak.Value >= MaxSameRunnerBlockRetries)
            {
                return true;
            }
        }

        return false;
    }

    internal static string BuildExitSummary(LoopExecutionContext ctx)
    {
        PlanStepCompletionEvaluator.PlanCompletionStatus plan = PlanStepCompletionEvaluator.Evaluate(ctx);

        // Built by plain concatenation, so braces in a cause or a step are never
        // read as format placeholders.
        string succeeded = NativeSuccessAccounting.DescribeSucceededNativeSteps(ctx);
        // Whitespace-only text counts as nothing done, which picks the shorter opening and drops
        // the "Completed" line.
        bool nothingDoneYet = string.IsNullOrWhiteSpace(succeeded);
        string summary =
            (nothingDoneYet
                ? "I stopped early — "
                : "I stopped early to avoid undoing work that had already succeeded — ")
            + GateReason.ToPlainCause(ctx.Gate.LastRunnerBlockedReason) + ".";
        if (!nothingDoneYet)
        {
            summary += "\n\nCompleted in this run: " + succeeded + ".";
        }

        // A null list is treated as empty, so a plan with nothing built but unchecked adds no
        // section.
        IReadOnlyList<string> builtUnchecked = plan.BuiltButNotCheckedOff ?? Array.Empty<string>();
        if (builtUnchecked.Count > 0)
        {
            summary +=
                "\n\nBuilt but not checked off in the plan:\n" +
                string.Join("\n", builtUnchecked.Take(MaxOutstandingStepsShown).Select(s => "- " + s.Trim()));
        }

        // Blank steps are dropped before the cap, so they take no slot among the six shown.
        List<string> remaining = plan.IncompleteSteps
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Take(MaxOutstandingStepsShown)
            .ToList();
        if (remaining.Count > 0)
        {
            summary += "\n\nStill to do:\n" + string.Join("\n", remaining.Select(s => "- " + s.Trim()));
            // Counted against the full list, blank steps included, so "more" can include steps
            // that would never have been shown.
            int hidden = plan.IncompleteSteps.Count - remaining.Count;
            if (hidden > 0)
            {
                summary += $"\n- and {hidden} more";
            }
        }
        else if (!plan.StepsAreTracked)
        {
            // A prose plan has no status to read, so never claim it is done.
            summary += "\n\nThis plan was written as prose rather than through update_plan, so I cannot say which of its steps are done — check the feature tree against the plan before treating it as built.";
        }

        return summary;
    }
}

/// <summary>
/// One document a run touched: the label to show, its path, and whether it was
/// saved during the run.
/// </summary>
public sealed record RunDocumentView(string Title, string Path, bool Saved);

/// <summary>
/// What one run left behind, named so the host does not have to infer it: the
/// documents it changed or saved, whether anything was committed, and the plan
/// step to resume from.
/// </summary>
public sealed record RunOutcomeView(IReadOnlyList<RunDocumentView> Documents, bool Committed, int? ResumeFromStepId);

internal static class RunOutcomeProjection
{
    internal static RunOutcomeView Of(LoopExecutionContext ctx, AgentSession session)
    {
        // A save rewrites the document under the name it was saved as. Report it
        // under that name.
        List<BuildDocument> modified = ctx.Ledger.ModelChanges.DocumentsChanged()
            .Select(document => UnderTheNameItWasSavedAs(document, ctx.Ledger.SavedUnderANewName))
            .ToList();

        // Saved files are placed first in the merge below, so a file both saved and changed keeps
        // the spelling it was saved under.
        List<BuildDocument> saved = ctx.Ledger.SavedFilesThisRun.Select(BuildDocument.Named).ToList();

        // A saved file and a modified document may name the same file in
        // different spellings. Merge them onto one entry and carry what is
        // known about it.
        IReadOnlyList<BuildDocument> known = session.BuildDocuments.Snapshot;
        List<BuildDocument> distinct = new List<BuildDocument>();
        foreach (BuildDocument candidate in saved.Concat(modified))
        {
            // Linear scan per candidate; the first spelling wins and later ones are dropped, not
            // merged.
            if (!distinct.Any(document => document.NamesTheSameDocumentAs(candidate)))
            {
                distinct.Add(WithEverythingKnownAbout(candidate, known));
            }
        }

        // Title AND path — neither alone is enough. A saved file may have no
        // title; a document never saved may have no path.
        List<RunDocumentView> documents = distinct
            .Select(document => new RunDocumentView(
                TitleOf(document),
                document.Path,
                saved.Any(file => file.NamesTheSameDocumentAs(document))))
            .ToList();

        // Any model change, save or committed feature counts, so a run that only saved still
        // reports a commit.
        bool committed = ctx.Ledger.ModelChanges.Any
            || saved.Count > 0
            || ctx.Ledger.CommittedFeaturesThisRun.Count > 0;

        // A resume point is offered only after something was committed; otherwise the host has
        // nothing to resume.
        int? resumeFrom = committed ? session.ActivePlan?.ActiveStepId : null;

        return new RunOutcomeView(documents, committed, resumeFrom);
    }

    /// <summary>
    /// Rewrite a modified document's recorded name to what it was saved as.
    /// </summary>
    private static BuildDocument UnderTheNameItWasSavedAs(string document, IReadOnlyDictionary<string, string> savedUnderANewName)
    {
        // Looked up by stem, so a modified document whose name lacks an extension still finds the
        // name it was saved as.
        string key = BuildDocument.StemOf(document);
        return BuildDocument.Named(savedUnderANewName.TryGetValue(key, out string? final) ? final : document);
    }

    // Fill in the path or title a candidate lacks from a known entry that names
    // the same document.
    private static BuildDocument WithEverythingKnownAbout(BuildDocument document, IReadOnlyList<BuildDocument> known)
    {
        BuildDocument? alias = known.FirstOrDefault(entry => entry.NamesTheSameDocumentAs(document));
        // The candidate's own path and title take precedence; the known entry only fills in what
        // is null.
        return alias is null ? document : new BuildDocument(document.Path ?? alias.Path, document.Title ?? alias.Title);
    }

    private static string TitleOf(BuildDocument document)
    {
        // Falls back to the file name, then to empty, so a document with neither title nor path
        // still gets a non-null label.
        return document.Title ?? System.IO.Path.GetFileName(document.Path) ?? string.Empty;
    }
}

/// <summary>
/// How fast the run is spending: rounds, the input tokens of the first and
/// latest round, and from those how many more rounds the remaining budget
/// can buy.
/// </summary>
public sealed class RunPace
{
    /// <summary>
    /// How many model rounds have been recorded so far this turn.
    /// </summary>
    public int Rounds { get; private set; }

    /// <summary>
    /// Input tokens of the latest round that reported any.
    /// </summary>
    public int LastRoundInputTokens { get; private set; }

    /// <summary>
    /// Calls the budget still allows, as of the latest recorded round.
    /// </summary>
    public int CallsRemaining { get; private set; } = AgentRunBudget.DefaultMaxBedrockCalls;

    /// <summary>
    /// Wall seconds per model round since the turn started; null before the
    /// first round.
    /// </summary>
    public double? SecondsPerRound
    {
        get
        {
            // Measured from construction, so the rate includes time spent outside model calls.
            return Rounds != 0 ? _sinceTurnStart.Elapsed.TotalSeconds / Rounds : null;
        }
    }

    /// <summary>
    /// What the first call cost in input tokens — the floor every later round
    /// grows from.
    /// </summary>
    private int _firstRoundInputTokens;

    /// <summary>
    /// Average input tokens added per round since the first one.
    /// </summary>
    public int InputTokenGrowthPerRound
    {
        get
        {
            // Integer division over the rounds after the first; with 1,000 then 1,600 tokens over
            // 4 rounds this is 600/3 = 200. Shrinking rounds give 0, not a negative rate.
            return Rounds > 1 ? Math.Max(0, (LastRoundInputTokens - _firstRoundInputTokens) / (Rounds - 1)) : 0;
        }
    }

    /// <summary>
    /// How many more rounds the budget could still buy, bounded by the calls
    /// remaining and by the tokens remaining if each round is as heavy as
    /// <see cref="LastRoundInputTokens"/> and grows by the measured
    /// <see cref="InputTokenGrowthPerRound"/>.
    /// </summary>
    public int AffordableRounds
    {
        get
        {
            return Math.Min(CallsRemaining, RoundsTheTokensBuy());
        }
    }

    private int RoundsTheTokensBuy()
    {
        // Before any round reports tokens, only the call budget bounds the estimate.
        if (LastRoundInputTokens <= 0)
        {
            return CallsRemaining;
        }

        double rounds = LastRoundInputTokens;
        // Half the growth rate is the quadratic coefficient: n rounds cost about L·n + g·n(n−1)/2
        // tokens, so (g/2)n² + (L − g/2)n − remaining = 0.
        double growth = InputTokenGrowthPerRound / 2.0;
        if (growth == 0)
        {
            // Flat cost: with 10,000 tokens a round and 12,000,000 remaining this buys 1,200
            // rounds.
            return (int)Math.Min(int.MaxValue, TokensRemaining / LastRoundInputTokens);
        }

        double offset = rounds - growth;
        // Positive root of that quadratic; with L = 10,000, g = 2,000 and 12,000,000 remaining, n
        // is about 105.
        double n = (-offset + Math.Sqrt((offset * offset) + (4.0 * growth * TokensRemaining))) / (2.0 * growth);
        return (int)Math.Max(0.0, Math.Floor(n));
    }

    private readonly Stopwatch _sinceTurnStart = Stopwatch.StartNew();

    /// <summary>
    /// Tokens the budget still allows, as of the latest recorded round.
    /// </summary>
    public long TokensRemaining { get; private set; } = 12_000_000L;

    public void RecordRound(AgentRunBudget budget, int inputTokens)
    {
        ArgumentNullException.ThrowIfNull(budget);
        Rounds++;
        CallsRemaining = budget.CallsRemaining;
        TokensRemaining = budget.TokensRemaining;

        // Rounds and budgets are recorded even when no tokens are reported, but such a round
        // leaves the token rates unchanged.
        if (inputTokens <= 0)
        {
            return;
        }

        // Round one is the growth floor: what every later round carries.
        if (_firstRoundInputTokens == 0)
        {
            _firstRoundInputTokens = inputTokens;
        }

        LastRoundInputTokens = inputTokens;
    }
}
