using System;
using System.IO;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.InsertComponent;

/// <summary>
/// Which OPEN document already answers to the name an insert is asking for, when that document is a
/// different file from the one the agent resolved — and the sentence that says so to its caller.
///
/// <para>
/// SolidWorks keeps one document per file NAME in a session: a second copy of that file, at another
/// path under the same file name, cannot be inserted while the first is open.
/// </para>
/// </summary>
public static class SameNameDifferentFile
{
    public static string? Find(ISldWorks? app, string resolvedPath)
    {
        // With no session there are no open documents to clash with.
        if (app == null)
            return null;
        var name = Path.GetFileName(resolvedPath);
        // A path ending in a separator has no file name and cannot clash by name.
        if (name.Length == 0)
            return null;
        foreach (IModelDoc2 doc in OpenDocument.All(app))
        {
            // Unsaved or unqueryable documents have no path and cannot be the clashing file.
            var openPath = PathOf(doc);
            if (openPath == null)
                continue;
            // Compared as FILE NAMES, ignoring case: the directory is what differs between the
            // copy and the original.
            if (!string.Equals(Path.GetFileName(openPath), name, StringComparison.OrdinalIgnoreCase))
                continue;
            // The same file, not a copy: this document is the very one the agent asked to insert,
            // so no note is raised.
            return DocumentPath.Same(openPath, resolvedPath) ? null : openPath;
        }
        // No open document shares the name, so nothing blocks the insert on this ground.
        return null;
    }

    public static string Note(string openPath, string resolvedPath)
        => $"'{Path.GetFileName(resolvedPath)}' is already open in this SolidWorks session from a DIFFERENT file: " +
           $"'{openPath}'. SolidWorks holds one document per file name, so the copy at '{resolvedPath}' cannot be " +
           "inserted while that one is open. Insert the open file by its own path, or close it first (close_document), " +
           "or give the copy a different file name.";

    private static string? PathOf(IModelDoc2 doc)
    {
        try
        {
            var path = doc.GetPathName();
            // An empty path means an unsaved document, which has no file to clash with.
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch (Exception)
        {
            // A document that can no longer be queried carries no path to compare.
            return null;
        }
    }
}
