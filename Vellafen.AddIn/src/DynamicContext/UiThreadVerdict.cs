namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What asking the SolidWorks thread for an answer found.</summary>
public enum UiThreadVerdict
{
    Responded,
    WontAnswer,
    CouldNotAsk,
}
