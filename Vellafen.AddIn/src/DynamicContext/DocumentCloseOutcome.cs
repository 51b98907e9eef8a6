namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What closing a document did.</summary>
public enum DocumentCloseOutcome
{
    Closed,
    StillOpen,
    LoadedAsReference,
    Unverified,
}
