/*
 * Records which documents were open at one moment and later answers whether a given document was
 * among them. Listed takes the snapshot from OpenDocument.All, and Holds then matches a document
 * by object identity, by canonical path, or by document type plus title.
 */
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The documents a writer was standing in the middle of when it began, recognised by identity,
/// by path and by type and title.
/// </summary>
public sealed class DocumentsOpenBefore
{
    private readonly IReadOnlyList<IModelDoc2> _documents;
    private readonly IReadOnlyList<String> _paths;
    private readonly IReadOnlyList<(Int32 Type, String Title)> _titles;

    private DocumentsOpenBefore(IReadOnlyList<IModelDoc2> documents)
    {
        _documents = documents;
        // Paths and titles are read once here, so later saves or renames do not change what the
        // snapshot matches. Blank paths and titles are dropped, which leaves those documents to
        // the other checks.
        _paths = documents.Select(document => document.GetPathName()).Where(path => !String.IsNullOrWhiteSpace(path)).ToList();
        _titles = documents
            .Select(document => (Type: (Int32)document.GetType(), Title: document.GetTitle()))
            .Where(titled => !String.IsNullOrWhiteSpace(titled.Title))
            .ToList();
    }

    public static DocumentsOpenBefore Listed(ISldWorks swApp) => new(OpenDocument.All(swApp).ToList());

    /// <summary>
    /// A title match also needs the same document type, so a part and an assembly with the same
    /// title do not match each other.
    /// </summary>
    public Boolean Holds(IModelDoc2 document)
        => _documents.Any(open => ReferenceEquals(open, document))
            || _paths.Any(path => DocumentPath.Same(path, document.GetPathName()))
            || _titles.Any(titled => titled.Type == (Int32)document.GetType()
                && String.Equals(titled.Title, document.GetTitle(), StringComparison.OrdinalIgnoreCase));
}
