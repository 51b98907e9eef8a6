namespace Vellafen.Drawings.Execution.Journal;

/// <summary>
/// One line of the operation journal: one edit-shaped action a run performed on the drawing. The entry keeps the request as its digest string rather than the request itself.
/// </summary>
public sealed record OpJournalEntry
{
    /// <summary>The entry's seq within the drawing's journal (starts at 1).</summary>
    public int Seq { get; init; }

    /// <summary>The UTC clock reading, to the second.</summary>
    public string Utc { get; init; } = "";

    /// <summary>The tool the request named (<c>"snapshot"</c> for the startup snapshot).</summary>
    public string Tool { get; init; } = "";

    /// <summary>The request's mode (<c>control</c> for the startup snapshot).</summary>
    public string Mode { get; init; } = "";

    /// <summary>The request digest (<see cref="RequestHash.Of"/>).</summary>
    public string ArgsHash { get; init; } = "";

    /// <summary>The receipt's status.</summary>
    public string Status { get; init; } = "";

    /// <summary>The receipt's own one-liner.</summary>
    public string Message { get; init; } = "";

    /// <summary>The ids the receipt reports as created.</summary>
    public List<string> Created { get; init; } = [];

    /// <summary>The ids the receipt reports as changed.</summary>
    public List<string> Changed { get; init; } = [];

    /// <summary>The receipt's warnings, in order.</summary>
    public List<string> Warnings { get; init; } = [];

    /// <summary>The receipt's measured elapsed time.</summary>
    public long ElapsedMs { get; init; }

    /// <summary>The first created id of a successful snapshot mark (null for every other entry).</summary>
    public string? Snapshot { get; init; }
}
