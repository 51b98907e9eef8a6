namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What to do with unsaved changes when a document is closed.</summary>
public enum UnsavedChangesOnClose
{
    Keep,
    Save,
    Discard,
    Contradictory,
}
