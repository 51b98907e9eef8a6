namespace Vellafen.Drawings.Qa;

/// <summary>
/// A layout issue with its subjects named the way the drawing names them.
/// </summary>
public sealed record LayoutFinding(string Code, string View, NoteSubject Note, DimensionSubject Dimension);
