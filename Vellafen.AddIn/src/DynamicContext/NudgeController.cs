using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Tracks per-nudge firing state and applies cooldown/budget rules.
/// </summary>
public sealed class NudgeController
{
    private readonly IReadOnlyList<NudgeConfig> _nudges;
    private readonly Dictionary<string, int> _fireCounts;
    private readonly Dictionary<string, int> _lifetimeFireCounts;

    /// <summary>
    /// Cross-step cumulative-progress marker for the BuildContinue nudge.
    /// Set to cumulativeSucceededToolCount when a write tool succeeds.
    /// BuildContinue fires only if no write tool has succeeded since last fire.
    /// </summary>
    private int _lastBuildProgressToolCount;

    /// <summary>
    /// Counts consecutive BuildContinue fires that happen without any successful
    /// write in between. This catches "inspect inspect done" loops even when the
    /// model crosses a PlanStep boundary, because _lastBuildProgressToolCount
    /// is session-scoped.
    /// </summary>
    private int _buildInspectionStreak;

    /// <summary>
    /// The sequence is copied once, so later changes to the caller's collection do not alter
    /// priority order or the set of known names.
    /// </summary>
    public NudgeController(IEnumerable<NudgeConfig> nudges)
    {
        _nudges = nudges.ToArray();
        _fireCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        _lifetimeFireCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Every configured name starts at zero in both tables, so IsBudgetExhausted can index them
        // directly; a duplicate name shares one pair of counters.
        foreach (NudgeConfig nudge in _nudges)
        {
            _fireCounts[nudge.Name] = 0;
            _lifetimeFireCounts[nudge.Name] = 0;
        }

        Arbiter = new NudgeArbiter();
    }

    /// <summary>The single door through which every proposed injection passes.</summary>
    public NudgeArbiter Arbiter { get; }

    /// <summary>Every intervention that can ever fire, in priority order.</summary>
    public IReadOnlyList<NudgeConfig> Configs => _nudges;

    /// <summary>How many times a named intervention has fired this turn.</summary>
    public int GetFireCount(string name) => _fireCounts.TryGetValue(name, out int count) ? count : 0;

    /// <summary>How many times a named intervention has fired across the process lifetime.</summary>
    public int GetLifetimeFireCount(string name) => _lifetimeFireCounts.TryGetValue(name, out int count) ? count : 0;

    /// <summary>Attempt to fire a specific named intervention.</summary>
    public NudgeResult? TryFireSpecific(string name, NudgeEvalContext ctx) => Attempt(name, ctx).Result;

    /// <summary>
    /// Attempt one named intervention and say what happened, rather than reducing every
    /// non-run to the same <c>null</c>.
    ///
    /// Budget is checked before <see cref="Fire"/> rather than inferred from the result
    /// because <see cref="Fire"/> returning <c>null</c> is two different things: budget
    /// exhausted, or the arbiter declining.
    /// </summary>
    public NudgeAttempt Attempt(string name, NudgeEvalContext ctx)
    {
        // Only the first config with a matching name is tried; an unknown name falls through to
        // NotApplicable rather than throwing.
        foreach (NudgeConfig nudge in _nudges)
        {
            if (!string.Equals(nudge.Name, name, StringComparison.Ordinal))
                continue;

            // Applicability is asked before budget, so a nudge that would not fire anyway reports
            // NotApplicable even when its budget is spent.
            if (!nudge.ShouldFire(ctx))
                return NudgeAttempt.NotApplicable;

            // Check budget before delegating to Fire, so an exhausted budget is reported
            // as such rather than as an arbitration decline.
            if (IsBudgetExhausted(nudge))
                return NudgeAttempt.BudgetExhausted;

            NudgeResult? result = Fire(nudge, ctx);
            // A null from Fire here can only mean the arbiter declined, because the budget was
            // checked just above.
            return result is null ? NudgeAttempt.Deferred : NudgeAttempt.Delivered(result);
        }

        return NudgeAttempt.NotApplicable;
    }

    /// <summary>Evaluate all interventions and return the first firing one.</summary>
    public NudgeResult? TryFire(NudgeEvalContext ctx)
    {
        // Configs are walked in list order, so the first one that is within budget, applies and
        // clears the arbiter wins.
        foreach (NudgeConfig nudge in _nudges)
        {
            if (IsBudgetExhausted(nudge))
                continue;

            if (!nudge.ShouldFire(ctx))
                continue;

            // An arbiter decline for one intervention says nothing about the ones after it,
            // so the later ones are still asked, in priority order.
            NudgeResult? result = Fire(nudge, ctx);
            if (result is not null)
                return result;
        }

        return null;
    }

    /// <summary>
    /// Offer an injection through the one door that vouches for it.
    ///
    /// A registered intervention (<see cref="NudgeBid.FromConfig"/>) owns its budgets and its
    /// message builder and goes through <see cref="Attempt"/>; a host instruction
    /// (<see cref="NudgeBid.FromText"/>) has neither and goes through <see cref="TryInject"/>
    /// with its own lifetime cap. A decline or a cap refusal leaves no trace of the nudge
    /// having been delivered.
    /// </summary>
    public NudgeResult? TryBuy(NudgeBid bid, NudgeEvalContext ctx) =>
        bid switch
        {
            NudgeBid.FromConfig config => Attempt(config.Name, ctx).Result,
            NudgeBid.FromText text => TryInject(
                new NudgeCandidate(text.Name, text.Intent),
                text.Message,
                ctx.Step,
                text.LifetimeCap),
            _ => throw new ArgumentOutOfRangeException(nameof(bid), bid.GetType().Name),
        };

    /// <summary>
    /// The fuse around the other two fuses: at most <paramref name="maxFiresPerRun"/>
    /// deliveries per run, counted the moment a message is actually produced.
    /// </summary>
    public NudgeResult? TryInject(NudgeCandidate candidate, Func<string> message, int step, int maxFiresPerRun = int.MaxValue)
    {
        // Only the lifetime count is compared here; the per-window count is not consulted for host
        // text. With the default cap of int.MaxValue this check never refuses.
        if (GetLifetimeFireCount(candidate.Name) >= maxFiresPerRun)
            return null;

        return Buy(candidate, message, step);
    }

    /// <summary>Check if any budget rule blocks firing.</summary>
    private bool IsBudgetExhausted(NudgeConfig config)
    {
        // The per-window count is the one that SetCount and the progress resets zero; the lifetime
        // count is never reset, so LifetimeMaxFires is a hard cap for the controller's life.
        if (_fireCounts[config.Name] >= config.MaxFiresPerWindow)
            return true;

        return _lifetimeFireCounts[config.Name] >= config.LifetimeMaxFires;
    }

    /// <summary>Fire a single intervention, returning the result if allowed.</summary>
    private NudgeResult? Fire(NudgeConfig config, NudgeEvalContext ctx)
    {
        // The message is built inside Buy, i.e. only after the bid has been paid for.
        return Buy(
            new NudgeCandidate(config.Name, config.Intent),
            () => config.BuildMessage(ctx, GetFireCount(config.Name) + 1),
            ctx.Step);
    }

    /// <summary>
    /// The single place a fire's budget is written.
    ///
    /// Everything that accrues toward the cap and everything <see cref="IsBudgetExhausted"/>
    /// reads has to move together, so a delivery mints its lifetime ticket here and nowhere
    /// else.
    /// </summary>
    private NudgeResult? Buy(NudgeCandidate candidate, Func<string> message, int step)
    {
        // The arbiter is asked first, so a decline leaves both counters untouched and the message
        // builder is never called.
        if (Arbiter.Arbitrate(step, [candidate]).Winner is null)
            return null;

        // The number is computed before message() runs, so the builder and the result agree on the
        // ordinal: the first fire in a window is #1.
        int next = GetFireCount(candidate.Name) + 1;
        // If the builder throws, neither counter has been written yet, so a failed build charges
        // no budget.
        string nudgeMessage = message();

        _fireCounts[candidate.Name] = next;
        // Counts for a host-text name that has no config are written here too, which is how
        // TryInject's lifetime cap sees earlier deliveries.
        _lifetimeFireCounts[candidate.Name] = GetLifetimeFireCount(candidate.Name) + 1;

        Usage.AgentTraceContext.Current?.AddNudge($"{candidate.Name} #{next}");
        return new NudgeResult(candidate.Name, nudgeMessage, next, candidate.Intent);
    }

    /// <summary>
    /// Update cross-step BuildContinue progress signal.
    ///
    /// Two modes:
    /// • <b>New write succeeded</b> (count increased) — return <c>true</c> meaning
    ///   "never inject". Reset the BuildContinue counter to 0.
    /// • <b>No new write</b> (count unchanged) — return <c>false</c> meaning
    ///   "may inject". Callers decide whether the model is actually stuck.
    /// </summary>
    public bool UpdateBuildProgress(int currentSucceededCount, BuildStepKind stepKind = BuildStepKind.Inspection)
    {
        // Only a strictly larger count is progress; an equal or smaller count, such as a restarted
        // tally, is treated as no new write.
        if (currentSucceededCount > _lastBuildProgressToolCount)
        {
            // New write succeeded — reset.
            _lastBuildProgressToolCount = currentSucceededCount;
            _buildInspectionStreak = 0;
            // SetCount ignores names with no config, so this is a no-op when BuildContinue is not
            // configured.
            SetCount("BuildContinue", 0);
            return true;
        }

        // No new write — model is spinning.
        // Only inspection-step progress iterations count toward the streak.
        // Action steps must not amplify a historical streak left from earlier
        // inspection cycles.
        _buildInspectionStreak = stepKind switch
        {
            BuildStepKind.Inspection => _buildInspectionStreak + 1,
            BuildStepKind.Action => 0,
            _ => _buildInspectionStreak,
        };
        // Any step kind other than Inspection or Action leaves the streak unchanged.
        return false;
    }

    /// <summary>Returns true when the inspection streak has reached the threshold,
    /// and resets the streak when it does.</summary>
    public bool ConsumeInspectionPush(int maxStreak)
    {
        // With a maxStreak of zero or less this returns true on every call, because the streak is
        // never negative.
        if (_buildInspectionStreak < maxStreak) return false;
        _buildInspectionStreak = 0;  // consume — auto-reset
        return true;
    }

    /// <summary>Reset progress-sensitive counters after verified progress is observed.</summary>
    public void ResetProgressCounters(int currentSucceededCount)
    {
        foreach (NudgeConfig nudge in _nudges)
        {
            // Nudges without ResetsOnProgress keep their window count across progress; lifetime
            // counts are never touched here.
            if (nudge.ResetsOnProgress)
                SetCount(nudge.Name, 0);
        }

        _buildInspectionStreak = 0;
        // Moving the marker means the next UpdateBuildProgress with this same count reports no new
        // write.
        _lastBuildProgressToolCount = currentSucceededCount;
    }

    /// <summary>Reset the BuildContinue counter without touching cross-step progress markers.</summary>
    public void ResetBuildContinue()
    {
        SetCount("BuildContinue", 0);
    }

    private void SetCount(string name, int value)
    {
        // An unknown name is ignored instead of being added, so the tables only ever hold
        // configured names plus names delivered through Buy.
        if (_fireCounts.ContainsKey(name))
            _fireCounts[name] = value;
    }
}
