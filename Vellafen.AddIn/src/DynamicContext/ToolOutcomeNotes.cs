namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Notes on how a tool call's change landed; several can hold at once.</summary>
[Flags]
public enum ToolOutcomeNotes
{
    None = 0,
    AlreadyInPlace = 1,
    CollateralBreakage = 2,
    RolledBack = 4,
}
