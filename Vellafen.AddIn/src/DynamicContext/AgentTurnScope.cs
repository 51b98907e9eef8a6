namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>How much a turn is asked to do: build something, or take one action.</summary>
public enum AgentTurnScope
{
    Build,
    Action,
}

/// <summary>Scope names the build-control steps read: an exploration turn is a single-action turn.</summary>
public static class AgentScope
{
    public const AgentTurnScope Exploration = AgentTurnScope.Action;
}
