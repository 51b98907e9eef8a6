using Vellafen.AddIn.Core.Bridge;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One line of a batch block: what it says, and for a single item its mark and name.
/// </summary>
internal sealed record BatchLine
{
    private BatchLine(LocalizedText said, string? mark, string? name)
    {
        Said = said;
        Mark = mark;
        Name = name;
    }

    public LocalizedText Said { get; }

    public string? Mark { get; }

    public string? Name { get; }

    /// <summary>
    /// A line with no mark or name, standing for the batch rather than a single item.
    /// </summary>
    public static BatchLine Of(LocalizedText said) => new(said, null, null);

    /// <summary>
    /// A single item's line; mark and name travel together, unlike a plain line.
    /// </summary>
    public static BatchLine Item(string mark, string name, LocalizedText said) =>
        new(said, mark, name);
}

/// <summary>What one block of the selection answer stands for.</summary>
internal sealed record BatchBlock(LocalizedText Said, IReadOnlyList<BatchLine> Lines)
{
    /// <summary>
    /// A block that says something but lists no lines.
    /// </summary>
    public static BatchBlock Of(LocalizedText said) => new(said, Array.Empty<BatchLine>());
}
