namespace Vellafen.Shared;

/// <summary>How a model reads an attached document.</summary>
public enum DocumentSupport
{
    TextExtraction,
    Native,
}
