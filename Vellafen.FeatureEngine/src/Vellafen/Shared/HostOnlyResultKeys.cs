namespace Vellafen.Shared;

/// <summary>The envelope keys the named pipe re-reads on the add-in side of the bridge</summary>
/// <remarks>
/// A result's extension dictionary reaches the host exactly as the tool put it in. Listing the
/// keys the host re-reads keeps the guard agreeing with the code that does the re-reading: a tool
/// that defines one of these would otherwise be parsed as a second source of truth.
/// </remarks>
public static class HostOnlyResultKeys
{
    /// <summary>
    /// The string values, not the constant names, are the keys a result carries. All is built from
    /// these same constants, so renaming one moves the re-read key and the refusal together.
    /// </summary>
    public const string MutationReceipt = "mutationReceipt";
    public const string LocalPaths = "localPaths";
    public const string DurationMs = "durationMs";
    public const string ChangedDocuments = "changedDocuments";
    public const string SavedDocuments = "savedDocuments";

    /// <summary>Every one of them, for the scan that refuses a tool that defines one</summary>
    public static readonly string[] All =
    [
        MutationReceipt, LocalPaths, DurationMs, ChangedDocuments, SavedDocuments,
    ];
}
