namespace Vellafen.Drawings.Contracts;

/// <summary>
/// An argument's shape as a tool-calling interface reads it: a type name, a description,
/// the values it allows, and the shapes an object takes or an array holds.
/// </summary>
public sealed record ToolArgumentSchema(string Type)
{
    public string? Description { get; init; }
    public IReadOnlyList<string>? Allowed { get; init; }
    /// <summary>
    /// Holds the element shape when Type names an array.
    /// </summary>
    public ToolArgumentSchema? Items { get; init; }
    /// <summary>
    /// Each property pairs a name with its own schema, so object shapes nest to any depth.
    /// </summary>
    public IReadOnlyList<ToolArgument>? Properties { get; init; }
    public IReadOnlyList<string>? Required { get; init; }
}
public sealed record ToolArgument(string Name, ToolArgumentSchema Schema);
