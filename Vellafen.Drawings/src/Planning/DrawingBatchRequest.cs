namespace Vellafen.Drawings.Planning;

/// <summary>
/// Classification of a drawing batch target. There are three target shapes:
/// none, one folder (optionally recursive), and an explicit file list. "No target"
/// means the single-drawing path.
/// </summary>
public sealed record DrawingBatchRequest(
    string? FolderPath,
    bool Recursive,
    IReadOnlyList<string> ExplicitFiles,
    string? RawMatch)
{
    /// <summary>No batch target — the single-drawing path.</summary>
    public static readonly DrawingBatchRequest None = new(null, false, Array.Empty<string>(), "");

    /// <summary>True when this request names a folder or an explicit file list.</summary>
    public bool IsFolderBatch => FolderPath is not null || ExplicitFiles.Count >= 1;
}
