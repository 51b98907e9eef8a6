namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>How much a turn is asked to do: build something, or take one action.</summary>
public enum AgentTurnScope
{
    Build,
    Action,
}
