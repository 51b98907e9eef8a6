namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Where a prompt block sits: in the cached prefix or with the document.</summary>
public enum PromptSlot
{
    Cached,
    DocumentScoped,
}
