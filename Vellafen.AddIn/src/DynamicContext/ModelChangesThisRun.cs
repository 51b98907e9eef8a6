using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One landed mutation, for the closing note: what it was called, and — when the run carries a verified
/// mutation receipt — the documents whose data the change altered.
/// </summary>
public sealed record ModelChange(string ToolName, IReadOnlyList<string> Documents)
{
    /// <summary>The receipt is the mutation's own account of a change it actually verified — never another
    /// tool's reasoning — so the documents it names are exactly the models that changed.</summary>
    public static ModelChange Receipted(string toolName, MutationReceipt receipt)
        => new(toolName, DocumentsOf(receipt).ToList());

    /// <summary>Whether this tool altered document state the user holds — everything except a write that
    /// only touched the disk.</summary>
    public bool ChangedItsDocuments => !AgentToolRegistry.WritesOnlyToDisk(ToolName);

    /// <summary>A component's document counts only when it is a file on disk; the target and parent
    /// documents count whenever the receipt names them.</summary>
    private static IEnumerable<string> DocumentsOf(MutationReceipt receipt)
    {
        // The component is checked for a file on disk, while target and parent only need to be
        // non-blank.
        var component = receipt.ComponentDocument;
        if (component is not null && BuildDocument.IsAFileOnDisk(component))
            yield return component;
        if (!string.IsNullOrWhiteSpace(receipt.TargetDocument))
            yield return receipt.TargetDocument;
        if (!string.IsNullOrWhiteSpace(receipt.ParentDocument))
            yield return receipt.ParentDocument;
    }
}

/// <summary>
/// The run's model-changed tell for the closing note. Receipted, not narrated: this remembers only
/// mutations the run already verified, so a tool's reasoning about what it did can neither add nor hide
/// an entry, and the note names exactly the files that changed.
/// </summary>
public sealed class ModelChangesThisRun
{
    public bool Any => _changes.Count > 0;

    public void Record(ModelChange change) => _changes.Add(change);

    /// <summary>
    /// The tools that changed a document this run — never the tools whose write only touched the disk.
    /// </summary>
    public IReadOnlyList<string> ToolsThatChangedDocuments() =>
        _changes.Where(change => change.ChangedItsDocuments)
                .Select(change => change.ToolName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

    /// <summary>
    /// Order follows recording order, with each document listed once regardless of how many tools
    /// touched it.
    /// </summary>
    public IReadOnlyList<string> DocumentsChanged()
    {
        var documents = new List<string>();
        // Disk-only writes are skipped here just as in ToolsThatChangedDocuments, so the tools and
        // the documents lists agree.
        foreach (var change in _changes.Where(change => change.ChangedItsDocuments))
            foreach (var identity in change.Documents)
                Note(documents, identity);
        return documents;
    }

    private readonly List<ModelChange> _changes = new();

    /// <summary>A document already listed under another spelling is not listed again.</summary>
    private static void Note(List<string> documents, string identity)
    {
        var candidate = BuildDocument.Named(identity);
        // Comparison goes through BuildDocument naming rather than string equality, so two
        // spellings of one document collapse to a single entry.
        var duplicate = documents.FindIndex(document => BuildDocument.Named(document).NamesTheSameDocumentAs(candidate));
        if (duplicate < 0)
        {
            documents.Add(identity);
            return;
        }
        // The richer of the two spellings wins in place, so referring to the same file twice lists it once.
        if (BuildDocument.IsAFileOnDisk(identity) && !BuildDocument.IsAFileOnDisk(documents[duplicate]))
            documents[duplicate] = identity;
    }
}
