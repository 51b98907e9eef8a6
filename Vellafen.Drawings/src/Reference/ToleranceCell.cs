/*
 * Holds one tolerance cell's text, with an optional box, line height and format flag.
 */
namespace Vellafen.Drawings.Reference;

public sealed record ToleranceCell(
    string Text,
    double[] BoxM = null,
    double? LineHeightM = default,
    bool InTheFormat = false
);
