using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// How a close walk reads SolidWorks' document list: a wrapper per entry.
/// </summary>
public static class OpenDocuments
{
    /// <summary>
    /// Every document SolidWorks holds open, as wrappers, going forward.
    /// </summary>
    /// <remarks>
    /// The wrapper is fetched with <c>GetNext()</c> after the previous one is in hand.
    ///
    /// A list read that throws still yields the wrappers already collected. The fault survives on
    /// <see cref="OpenDocumentWalk.Failure"/> so a caller can tell an aborted count from a complete one.
    /// </remarks>
    public static OpenDocumentWalk Walk(ISldWorks swApp)
    {
        var documents = new List<IModelDoc2>();
        try
        {
            // GetNext is called on the wrapper just added, so the walk moves forward from the
            // entry already in hand.
            for (var document = swApp.GetFirstDocument() as IModelDoc2;
                 document is not null;
                 document = document.GetNext() as IModelDoc2)
            {
                documents.Add(document);
            }
        }
        catch (Exception ex)
        {
            // Documents collected before the throw are still returned, with the message kept as
            // Failure.
            return new OpenDocumentWalk(documents, ex.Message);
        }

        return new OpenDocumentWalk(documents, null);
    }

    /// <summary>
    /// The real components an assembly document holds, by the path each is filed at. Empty for a
    /// document that is not an assembly. Virtual components are left out, and so are components that
    /// report no path.
    /// </summary>
    public static IReadOnlyList<string> ComponentPathsOf(IModelDoc2 doc)
    {
        if (doc is not IAssemblyDoc assembly)
        {
            return [];
        }

        var paths = new List<string>();
        // A null component list means the assembly has no components to list, so the empty list is
        // returned.
        if (assembly.GetComponents(false) is not object[] components)
        {
            return paths;
        }

        foreach (var raw in components)
        {
            // GetComponents(false) lists nested components as well; virtual ones have no file of
            // their own and are skipped.
            if (raw is not IComponent2 { IsVirtual: false } component)
            {
                continue;
            }

            var path = component.GetPathName();
            if (!string.IsNullOrWhiteSpace(path))
            {
                paths.Add(path);
            }
        }

        return paths;
    }
}
