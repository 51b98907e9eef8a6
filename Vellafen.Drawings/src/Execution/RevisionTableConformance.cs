namespace Vellafen.Drawings.Execution;

/// <summary>How far a revision table's columns are from what the recorded design says is right.</summary>
internal sealed record RevisionTableConformance(
    string? Unlike, IReadOnlyList<string>? ColumnsLeftOff)
{
    /// <summary>
    /// An unlike table reports no columns left off, as an empty list rather than null.
    /// </summary>
    public static RevisionTableConformance UnlikeBecause(string why) =>
        new(Unlike: why, ColumnsLeftOff: Array.Empty<string>());
}
