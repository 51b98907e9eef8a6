namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// A tool's declared input contract, as the schema publishes it.
/// </summary>
internal sealed record ToolInputSchemaFacts(
    IReadOnlyList<string> Declared,
    IReadOnlyList<string> Required)
{
    /// The facts a tool with no declared schema reports: nothing declared, nothing required.
    internal static readonly ToolInputSchemaFacts Undeclared = new(Array.Empty<string>(), Array.Empty<string>());
}
