using System;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.Shared;
namespace Vellafen.AddIn.Core.DynamicContext;
/// <summary>
/// Decides whether a turn runs as a single action or as a full build, and when an
/// action turn has to be escalated.
/// </summary>
public static class AgentTurnScopePolicy {
    /// <summary>
    /// The lane stays on when the variable is unset or holds anything not falsy; only a falsy value
    /// turns it off, and then every turn resolves to Build.
    /// </summary>
    public static bool IsEnabled() =>
        !EnvFlags.IsFalsy(Environment.GetEnvironmentVariable("VELLAFEN_AGENT_ACTION_LANE")?.Trim());

    public static AgentTurnScope Resolve(TurnExecutionPolicy turnPolicy, bool hasAttachments, bool hasConceptCriteria, ActivePlanState activePlan, RequestIntentKind intent = RequestIntentKind.Conversation) {
        if (!IsEnabled()) {
            return AgentTurnScope.Build;
        }
        if (turnPolicy is null || !turnPolicy.CanMutate) {
            return AgentTurnScope.Build;
        }
        if (turnPolicy.EffectiveMode == EffectiveMode.Drawings) {
            return AgentTurnScope.Build;
        }
        // Attachments or concept criteria always force a full build, whatever the intent.
        if (hasAttachments | hasConceptCriteria) {
            return AgentTurnScope.Build;
        }
        // Only an unfinished plan with two or more unresolved steps forces a build; one leftover
        // step can still run as an action.
        if (activePlan != null && !activePlan.Completed && activePlan.UnresolvedStepCount > 1) {
            return AgentTurnScope.Build;
        }
        if (RequestIntent.StartsAWholeObject(intent)) {
            return AgentTurnScope.Build;
        }
        return AgentTurnScope.Action;
    }

    /// <summary>
    /// With zero steps, nothing is shown. An action turn with one step keeps its plan hidden, while
    /// two steps, or any step in a build turn, show it.
    /// </summary>
    public static bool ShouldSurfacePlanToUser(AgentTurnScope scope, int stepCount) =>
        stepCount > 0 && (scope != AgentTurnScope.Action || stepCount > 1);

    /// <summary>
    /// An action turn escalates once it has more than one plan step or has committed
    /// two features that are not sketches.
    /// </summary>
    public static bool ShouldEscalate(LoopExecutionContext ctx) {
        if (ctx.Scope != AgentTurnScope.Action) {
            return false;
        }
        if (ctx.PlanSteps.Count > 1) {
            return true;
        }
        int nonSketchFeatures = 0;
        foreach (CommittedFeature feature in ctx.Ledger.CommittedFeaturesThisRun) {
            if (IsSketchTool(feature.ToolName)) {
                continue;
            }
            // Sketches are skipped, so the second non-sketch feature escalates. For example,
            // sketch, extrude, sketch, cut returns true at the cut.
            if (++nonSketchFeatures >= 2) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Matches only these two names, ignoring case.
    /// </summary>
    internal static bool IsSketchTool(string toolName) =>
        string.Equals(toolName, "create_sketch", StringComparison.OrdinalIgnoreCase)
        || string.Equals(toolName, "create_3d_sketch", StringComparison.OrdinalIgnoreCase);
}
