namespace Vellafen.Drawings.Contracts;

/// <summary>
/// An edit that was carried out, with the sheet it left behind. Kept
/// together, because the sheet is only true of the request beside it.
/// </summary>
public sealed record RefinementEdit(
    DrawingEditRequest Request, DrawingEditResult Result, DrawingLayoutSnapshot Sheet);

/// <summary>
/// What a refinement did to a drawing. <see cref="Applied"/> and
/// <see cref="Remaining"/> are the report's shape even while a list is
/// empty.
/// </summary>
public sealed record RefinementReport
{
    /// <summary>
    /// The lists default to empty arrays, never null, so callers can enumerate without checks.
    /// </summary>
    public IReadOnlyList<RefinementEdit> Edits { get; init; } = Array.Empty<RefinementEdit>();

    public IReadOnlyList<DrawingRevision> Applied { get; init; } = Array.Empty<DrawingRevision>();

    public IReadOnlyList<DrawingRevision> Remaining { get; init; } = Array.Empty<DrawingRevision>();

    /// <summary>
    /// Null when no sheet was captured; each edit still carries its own sheet.
    /// </summary>
    public DrawingLayoutSnapshot? Sheet { get; init; }

    /// <summary>
    /// Whether the sheet's image was looked at at all -- carried, because
    /// "not checked" and "checked and clean" are not the same report.
    /// </summary>
    public bool SheetImageJudged { get; init; }

    /// <summary>
    /// What was judged and could not be acted on.
    /// </summary>
    public IReadOnlyList<string> NotAsPlanned { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A shared default instance; since the record is init-only and its lists are read-only, it
    /// cannot be changed through this surface.
    /// </summary>
    public static readonly RefinementReport None = new();
}
