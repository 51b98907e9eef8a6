using System.Linq;
using Vellafen.AddIn.Core.DynamicContext;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// Decides whether the task list is sent to the WebView, and builds it if so.
/// A plan is sent only when it has steps and differs from the one already on the wire; it carries the run mode
/// the host decided, so the client is told the outcome rather than asked.
internal sealed class AgentPlanBroadcast
{
    readonly string _runMode;
    PlanView? _onTheWire;

    internal AgentPlanBroadcast(TurnExecutionPolicy runsIn) => _runMode = runsIn.EffectiveModeToken;

    internal bool Sent => _onTheWire is not null;

    internal JObject? TryPayloadFor(PlanView plan)
    {
        // Empty plans and plans already shown are skipped; _onTheWire changes only when a payload
        // is returned.
        if (plan.Steps.Count == 0 || plan.Shows(_onTheWire)) return null;
        _onTheWire = plan;
        return Payload(plan, _runMode);
    }

    /// ONE place the plan payload is shaped, so every delivery path carries the same fields, `runMode` included.
    internal static JObject Payload(PlanView plan, TurnExecutionPolicy runsIn)
        => Payload(plan, runsIn.EffectiveModeToken);

    static JObject Payload(PlanView plan, string runMode) => AgentProgressWire.ToJObject(new AgentPlanPayload(
        Revision: plan.Revision,
        Steps: plan.Steps.Select(step => new AgentPlanStepPayload(step.Id, step.Text, AgentPlanStepStatuses.Of(step.Status), step.Note)).ToList(),
            Mode: runMode));
}
