namespace Vellafen.Drawings.Reference;

/// <summary>
/// What one family of drawing objects could be read as, and what could not be read in full.
/// </summary>
internal sealed record FamilyWalk<T>(List<T> Items, List<string> Incomplete);
