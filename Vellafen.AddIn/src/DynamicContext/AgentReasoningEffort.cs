namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Which model runs a turn, decided once per turn and then restated for each round of it.
/// </summary>
public static class AgentReasoningEffort
{
    /// <summary>The model named for an agent round that MAY act, as the turn composed its rounds.</summary>
    public static Vellafen.Shared.ModelHop HopFor(AgentPhase phase, TurnExecutionPolicy turnPolicy)
    {
        // The policy is required; the phase alone cannot pick the hop.
        ArgumentNullException.ThrowIfNull(turnPolicy);
        // Verification takes priority, so even a mutating turn's verification rounds run on the
        // verification model.
        if (phase == AgentPhase.Verification)
            return Vellafen.Shared.ModelHop.AgentVerification;
        // Any turn that can mutate starts on the mutating-turn model; RoundHop may later move its
        // rounds to the execution model.
        if (turnPolicy.CanMutate)
            return Vellafen.Shared.ModelHop.AgentMutatingTurn;
        // Only the approval-plan pass is a planning step; every other read-only turn answers.
        return turnPolicy.Purpose == TurnPurpose.TheApprovalPlanPass
            ? Vellafen.Shared.ModelHop.AgentPlanning
            : Vellafen.Shared.ModelHop.AgentAnswer;
    }

    /// <summary>
    /// The same turn, in a round whose situation demonstrably is NOT the first - a structured plan
    /// with steps still to carry out, or (without such a plan) a feature already committed, means
    /// the design has been decided, and the round runs on the execution model instead of the
    /// mutating-turn model. Any other hop is returned unchanged.
    /// </summary>
    public static Vellafen.Shared.ModelHop RoundHop(
        Vellafen.Shared.ModelHop turnHop,
        ActivePlanState plan,
        IReadOnlyList<CommittedFeature> committed)
    {
        // Only mutating turns are ever moved; the planning, answer and verification hops pass
        // through as they are.
        if (turnHop == Vellafen.Shared.ModelHop.AgentMutatingTurn
            && TheBuildIsDecided(plan, committed))
        {
            // The design is settled, so later rounds carry it out instead of deciding it again.
            return Vellafen.Shared.ModelHop.AgentExecution;
        }
        // When the build is not yet decided, or the turn is not a mutating one, the round keeps
        // the turn's hop.
        return turnHop;
    }

    /// <summary>
    /// A structured plan with steps is decided while some of its steps are not yet done; without
    /// such a plan, the build is decided once any feature has been committed.
    /// </summary>
    private static bool TheBuildIsDecided(ActivePlanState? plan, IReadOnlyList<CommittedFeature> committed)
        => plan is { StructuredAuthoring: true, Steps.Count: > 0 }
            ? !plan.EveryStepIsDone(committed)
            : committed.Count > 0;
}
