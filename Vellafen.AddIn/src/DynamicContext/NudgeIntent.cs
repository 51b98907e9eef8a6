namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What a nudge asks the model to do.</summary>
public enum NudgeIntent
{
    Correct,
    Act,
    PushToAct,
    PushToReport,
    PushToStop,
}
