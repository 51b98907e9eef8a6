/*
 * Pairs a run's outcome view with the round it belongs to.
 */
namespace Vellafen.AddIn.Core.DynamicContext
{
    public sealed record RunOutcomeActivity(int Round, RunOutcomeView Outcome) : AgentActivity(Round) { }
}
