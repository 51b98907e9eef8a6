namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What the running agent is doing, as the pane shows it.</summary>
public enum AgentRunPhase
{
    WaitingForModel,
    Reasoning,
    Writing,
    Generating = Writing,
    Executing,
    Verifying,
    Settling,
    Retrying,
    Compacting,
}
