namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Where a run's activity is published (the pane's progress stream).</summary>
public interface IAgentActivitySink
{
    void Accept(AgentActivity activity);

    /// <summary>Completes once every activity accepted so far has been delivered.</summary>
    Task DeliveredAsync();
}

/// <summary>Entities the agent learnt about a document, kept across sessions.</summary>
public interface IEntityStore
{
    void RestoreIntoSession(AgentSession session);

    Task PersistFromSessionAsync(AgentSession session);
}

/// <summary>One check run when the model tries to end its turn.</summary>
internal interface IEndTurnGate
{
    string Name { get; }

    GateOutcome Evaluate(EndTurnGateContext gate);
}
