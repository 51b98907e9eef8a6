namespace Vellafen.Drawings.Planning;

/// <summary>
/// A leadered note a reference sheet printed.
/// </summary>
/// <param name="Text">
/// The text the note printed.
/// </param>
/// <param name="PointsAt">
/// The kind of the view the note belongs to, or <c>null</c> when no laid-out view owns it.
/// </param>
public sealed record ReferenceLeaderNote(string Text, string? PointsAt);
