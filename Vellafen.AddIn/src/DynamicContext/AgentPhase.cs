namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>The phase an agent turn is in.</summary>
public enum AgentPhase
{
    Auto,
    Planning,
    Action,
    Executing,
    Verification,
    NormalSingleStep = Verification,
}
