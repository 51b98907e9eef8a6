namespace Vellafen.Drawings.Execution;

/// <summary>
/// A sheet-format note measured in place: its text, its property-linked wording, its extent on
/// the sheet [x0, y0, x1, y1] and its anchor [x, y], in metres.
/// </summary>
public sealed record FormatCellNote(string Text, string Linked, double[] Box, double[] Seat);
