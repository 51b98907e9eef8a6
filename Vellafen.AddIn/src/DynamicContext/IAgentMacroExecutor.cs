namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Runs a macro the agent wrote, inside its turn, and returns the tool result the model reads.</summary>
public interface IAgentMacroExecutor
{
    Task<string> RunAgentMacroAsync(string vba, AgentActionTarget? target, CancellationToken cancellationToken);
}
