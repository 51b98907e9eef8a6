namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What a model round tells the pane while it waits.</summary>
public enum RoundNoticeKind
{
    Resending,
    ResendingAfterStall,
    WaitingOutThrottle,
    ModelQuiet,
}
