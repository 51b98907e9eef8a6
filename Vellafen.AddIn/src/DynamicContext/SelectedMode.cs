namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>The mode the user picked.</summary>
public enum SelectedMode
{
    Ask,
    Agent,
    Drawings,
    Imagine,
}
