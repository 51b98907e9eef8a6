namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>How a turn ended.</summary>
public enum TurnOutcomeKind
{
    Answer,
    Decision,
    Stopped,
    NotVerified,
}
