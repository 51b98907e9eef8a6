namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>How a tool call whose result was discarded ended.</summary>
public enum DiscardedToolFate
{
    Settled,
    Faulted,
    Cancelled,
}
