using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Evaluation context handed to a nudge candidate: the loop frame plus the step's
/// raw-model-text summary fields.</summary>
public sealed record NudgeEvalContext(
    LoopExecutionContext FeatureCtx,
    int Step,
    AgentPhase Phase,
    string? LastText,
    bool HasAnswerToken,
    bool IsAction,
    bool HasGeneratedVbaCode,
    bool ReadOnlyMode,
    int MaxSteps,
    bool MultiStepExecutionRequired,
    UnsavedWork UnsavedWork = default)
{
    /// <summary>
    /// The single place the host guards construct an evaluation context. The text, answer,
    /// action, generated-code and unsaved-work fields are left at their defaults.
    /// </summary>
    public static NudgeEvalContext ForHostGuard(
        LoopExecutionContext featureCtx,
        int step,
        AgentPhase phase,
        bool readOnlyMode,
        int maxSteps,
        bool multiStepExecutionRequired)
        => new(featureCtx, step, phase,
            LastText: null, HasAnswerToken: false, IsAction: false, HasGeneratedVbaCode: false,
            ReadOnlyMode: readOnlyMode, MaxSteps: maxSteps,
            MultiStepExecutionRequired: multiStepExecutionRequired);
}

/// <summary>One registered nudge bid for a step.</summary>
public sealed record NudgeCandidate(string Name, NudgeIntent Intent);

/// <summary>Why a candidate did not make it into the step's one block.</summary>
public enum NudgeSuppressionReason
{
    /// <summary>The one-per-step cap: this step already injected something.</summary>
    OneInjectionPerStep,
    /// <summary>Oscillation: the directly-preceding step injected an opposing intent.</summary>
    OpposesPreviousStep
}

/// <summary>A candidate that bid but lost — recorded so the suppression is observable.</summary>
public sealed record NudgeSuppression(string Name, NudgeIntent Intent, NudgeSuppressionReason Reason);

/// <summary>One step's arbitration outcome: the winning candidate (null when nothing bid or
/// everything was suppressed) and the observed suppressions.</summary>
public sealed record NudgeDecision(NudgeCandidate? Winner, IReadOnlyList<NudgeSuppression> Suppressed)
{
    /// <summary>
    /// Shared empty decision for a step where nothing bid; it records nothing and leaves the
    /// injection history untouched.
    /// </summary>
    public static readonly NudgeDecision Nothing = new(null, System.Array.Empty<NudgeSuppression>());
}

/// <summary>One served injection: the step it landed on, its name and its intent.</summary>
public sealed record NudgeInjectionRecord(int Step, string Name, NudgeIntent Intent);

/// <summary>
/// Decides, per step, which bid becomes THE nudge block. Session-scoped (one per loop
/// execution).
/// <list type="bullet">
/// <item><description><b>One injection per step.</b> Later bids in registration order
/// are suppressed once a winner exists.</description></item>
/// <item><description><b>No opposing injection on the next step.</b> If the last served
/// injection was one step ago and opposes the candidate's intent, the candidate is
/// suppressed as oscillation.</description></item>
/// </list>
/// </summary>
public sealed class NudgeArbiter
{
    /// <summary>
    /// Both lists only ever grow for the arbiter's lifetime, one entry per served injection or
    /// suppressed bid.
    /// </summary>
    private readonly List<NudgeInjectionRecord> _injections = new();
    private readonly List<NudgeSuppression> _observedSuppressions = new();
    /// <summary>
    /// int.MinValue means no injection has been served yet, so neither the same-step test nor the
    /// previous-step test can match on the first step.
    /// </summary>
    private int _lastInjectedStep = int.MinValue;
    private NudgeIntent _lastInjectedIntent;

    /// <summary>Served injections in order.</summary>
    public IReadOnlyList<NudgeInjectionRecord> Injections => _injections;

    /// <summary>Every suppression in order.</summary>
    public IReadOnlyList<NudgeSuppression> ObservedSuppressions => _observedSuppressions;

    /// <summary>
    /// Arbitrates one step's candidate set (registration order). At most one candidate
    /// wins; every other bid is recorded as suppressed.
    /// </summary>
    public NudgeDecision Arbitrate(int step, IReadOnlyList<NudgeCandidate> candidates)
    {
        // An empty step returns early and keeps the last injection, so a step after a quiet step
        // is not compared with the one before it.
        if (candidates.Count == 0) return NudgeDecision.Nothing;

        var suppressed = new List<NudgeSuppression>();
        NudgeCandidate? winner = null;
        foreach (var candidate in candidates)
        {
            // Once a winner is set, every later bid loses to the cap, so only the earliest
            // acceptable candidate in registration order can win.
            var reason = Refuse(step, candidate.Intent, winnerAlreadyChosen: winner != null);
            if (reason is null)
            {
                winner = candidate;
                continue;
            }
            var observed = new NudgeSuppression(candidate.Name, candidate.Intent, reason.Value);
            _observedSuppressions.Add(observed);
            suppressed.Add(observed);
        }

        // The winner is recorded only after the loop, so the same-step check inside Refuse still
        // sees the previous step for every candidate in this call.
        if (winner != null) RecordInjection(step, winner.Name, winner.Intent);
        return new NudgeDecision(winner, suppressed);
    }

    /// <summary>
    /// Records an injection directly, including one that bypassed the one-per-step cap, so the
    /// record of what reached the model stays complete.
    /// </summary>
    public void RecordInjection(int step, string name, NudgeIntent intent)
    {
        // This also moves the last-step marker; a direct record on step 5 makes any Arbitrate call
        // for step 5 suppress all bids, and one for step 6 check opposition against it.
        _injections.Add(new NudgeInjectionRecord(step, name, intent));
        _lastInjectedStep = step;
        _lastInjectedIntent = intent;
    }

    private NudgeSuppressionReason? Refuse(int step, NudgeIntent intent, bool winnerAlreadyChosen)
    {
        // step == _lastInjectedStep catches an injection already recorded for this step, whether
        // by an earlier Arbitrate call or by a direct RecordInjection.
        if (winnerAlreadyChosen || step == _lastInjectedStep)
            return NudgeSuppressionReason.OneInjectionPerStep;

        // "one step ago": strictly the directly-preceding step.
        if (_lastInjectedStep == step - 1 && NudgeIntents.Oppose(_lastInjectedIntent, intent))
            return NudgeSuppressionReason.OpposesPreviousStep;

        // A gap of two or more steps clears the opposition rule; an opposing intent on step 7
        // after an injection on step 5 is allowed.
        return null;
    }
}
