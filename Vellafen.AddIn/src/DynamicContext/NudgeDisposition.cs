namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What became of a nudge.</summary>
public enum NudgeDisposition
{
    Fired,
    Deferred,
    NotApplicable,
    BudgetExhausted,
}
