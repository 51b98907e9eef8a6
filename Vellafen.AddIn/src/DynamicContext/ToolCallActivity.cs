/*
 * Pairs a round with a tool call record, whose call id the feed tracks.
 */
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext
{
    public sealed record ToolCallActivity(int Round, ToolCallRecord Call) : AgentActivity(Round)
    { }
}
