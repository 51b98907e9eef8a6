namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Where a selection was read from.</summary>
public enum SelectionSource
{
    None,
    Live,
    Recent,
    Unreadable,
}
