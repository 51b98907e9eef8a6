namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>How a batch of tool calls off the SolidWorks thread ended.</summary>
public enum OffUiSettleVerdict
{
    Settled,
    Cancelled,
    StoppedByUser = Cancelled,
    WatchdogExpired,
}
