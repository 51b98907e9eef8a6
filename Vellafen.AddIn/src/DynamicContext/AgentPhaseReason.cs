namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Why the agent is held in its current phase.</summary>
public enum AgentPhaseReason
{
    RateLimited,
    Unavailable,
    Stalled,
    ContextTooLarge,
}
