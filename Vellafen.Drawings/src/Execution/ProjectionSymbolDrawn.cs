namespace Vellafen.Drawings.Execution;

/// <summary>
/// A projection symbol that was drawn: the projection it shows, paired with the
/// box it occupies.
/// </summary>
public sealed record ProjectionSymbolDrawn(string Projection, ProjectionSymbolBox Box)
{
    /// <summary>
    /// This drawing's contribution to the diagnostics log: which symbol it lays
    /// on which sheet.
    /// </summary>
    public string Entry(string? onSheet)
        => "annotations: projection symbol → "
         + Projection
         + (onSheet is { Length: > 0 } shown ? $" on '{shown}'" : "");
}
