using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Reads which documents SolidWorks holds open, and by what name.
/// </summary>
public static class OpenDocument
{
    /// <summary>
    /// Every document SolidWorks holds open in the instance. Empty when there is none; entries that are
    /// not documents are skipped.
    /// </summary>
    public static IEnumerable<IModelDoc2> All(ISldWorks swApp)
    {
        ArgumentNullException.ThrowIfNull(swApp);
        // A null or non-array result from GetDocuments reads as an empty list.
        foreach (var entry in swApp.GetDocuments() as object[] ?? [])
        {
            if (entry is IModelDoc2 document)
            {
                yield return document;
            }
        }
    }

    /// <summary>
    /// The open document at <paramref name="path"/>, or <c>null</c> when SolidWorks does not hold one.
    /// </summary>
    /// <remarks>
    /// Asks by the canonical path, and checks the answer against <see cref="DocumentPath.Same"/>, so a
    /// document found under another path counts as not open.
    /// </remarks>
    public static IModelDoc2? At(ISldWorks swApp, string path)
    {
        // A path that yields no canonical form is treated as not open instead of being passed to
        // SolidWorks.
        var canonical = DocumentPath.Canonical(path);
        if (canonical is not null &&
            swApp.GetOpenDocumentByName(canonical) is IModelDoc2 document &&
            DocumentPath.Same(document.GetPathName(), canonical))
        {
            return document;
        }

        return null;
    }

    /// <summary>
    /// The document SolidWorks is showing in front, when that one is at <paramref name="path"/>. Null
    /// means there is no document in front or it is somewhere else, never that the document is closed —
    /// a hidden component is open and not in front.
    /// </summary>
    public static IModelDoc2? InFront(ISldWorks swApp, string path)
    {
        // Only the front document is considered; a document open but hidden gives null here too.
        return swApp.ActiveDoc is IModelDoc2 document && DocumentPath.Same(document.GetPathName(), path)
            ? document
            : null;
    }

    /// <summary>
    /// The name a document is known to SolidWorks by: the path it was opened from, or its title when it
    /// has never been saved. A document that reports neither has no name, and asking for it throws.
    /// </summary>
    public static string NameOf(IModelDoc2 document)
    {
        // A document that has never been saved reports an empty path, so its title is the fallback.
        return Named(document.GetPathName())
               ?? Named(document.GetTitle())
               ?? throw new InvalidOperationException(
                   "the document reports neither a path nor a title, so it has no name SolidWorks can resolve it by");
    }

    /// <summary>
    /// Closes <paramref name="document"/> by the name SolidWorks reported for it, and returns that name.
    /// </summary>
    public static string Close(ISldWorks swApp, IModelDoc2 document)
    {
        var name = NameOf(document);
        // CloseDoc is given the same name NameOf resolved, so an unsaved document closes by its
        // title.
        swApp.CloseDoc(name);
        return name;
    }

    private static string? Named(string? name)
    {
        // Whitespace-only names count as absent, so the title fallback also applies to them.
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }
}
