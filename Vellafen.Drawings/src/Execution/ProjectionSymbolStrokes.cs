using Vellafen.Drawings.Model;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;


/// <summary>
/// The strokes of the first- and third-angle projection symbol.
/// </summary>
/// <remarks>
/// <para>
/// Every figure in <see cref="ProjectionSymbolShape"/> — the box, the
/// outline, the line width and the gap between them — follows the symbol's height, so the symbol
/// scales with its box.
/// </para>
/// </remarks>
public sealed record ProjectionSymbolStrokes(
    /// <summary>The truncated cone's outline: its two rims and two slant edges.</summary>
    IReadOnlyList<FormatLine> Outline,

    /// <summary>The truncated cone's view along its axis.</summary>
    IReadOnlyList<SymbolCircle> Circles,

    /// <summary>The symbol's centre lines.</summary>
    IReadOnlyList<FormatLine> CentreLines)
{
    /// <summary>Strokes in all three batches.</summary>
    public int Count => Outline.Count + Circles.Count + CentreLines.Count;
}
