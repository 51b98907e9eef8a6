namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The add-in's own identity for an open SolidWorks document: a Guid minted once per document,
/// with the title and path it was last seen under (both follow renames and SaveAs).
/// </summary>
public sealed class DocHandle
{
    public DocHandle(Guid id, string displayName, string filePath)
    {
        Id = id;
        DisplayName = displayName ?? string.Empty;
        FilePath = filePath ?? string.Empty;
    }

    public Guid Id { get; }

    public string DisplayName { get; set; }

    public string FilePath { get; set; }

    /// <summary>Whether the document has a file on disk (a new, never-saved document has no path).</summary>
    public bool IsSaved => !string.IsNullOrEmpty(FilePath);

    public override string ToString() => $"{DisplayName} ({Id:N})";
}
