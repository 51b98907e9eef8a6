using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// An open document with changes that have not been written out. The path is null for a
/// model created this session and never saved, whose label then carries a note instead of a
/// file name.
/// </summary>
public readonly record struct UnsavedOpenDocument(IModelDoc2 Document, string? Path, string? Label);

/// <summary>
/// What closing an assembly carries with it: whether the assembly itself has unsaved changes,
/// and which of its components do.
/// </summary>
public sealed record UnsavedInAssembly(bool Itself, IReadOnlyList<string> Components)
{
    /// <summary>Whether anything at all would be lost.</summary>
    public bool Any => Itself || Components.Count > 0;
}

public static class WorkNotOnDisk
{
    /// <summary>
    /// Appended to the title so a document with no path is labelled "Part1 (never saved to disk)"
    /// and not with a bare extension.
    /// </summary>
    private const string NeverSavedSuffix = " (never saved to disk)";

    /// <summary>Whether a document has changes that have not been written out.</summary>
    public static bool In(IModelDoc2 doc) => doc.GetSaveFlag();

    /// <summary>A name that means something whether the thing has been saved or not: the file name it
    /// carries, or the title with a note rather than a bare extension when it has none.</summary>
    public static string LabelOf(string title, string? path)
        => !string.IsNullOrWhiteSpace(path) ? Path.GetFileName(path) : title + NeverSavedSuffix;

    /// <summary>The parts an assembly carries that have unsaved changes, found by who they are rather than by how
    /// they were opened: every loaded component with changes counts, whether its window is shown or not. Throws
    /// when the open documents cannot be read, since unsaved components could then not be ruled out.</summary>
    public static IReadOnlyList<UnsavedOpenDocument> UnsavedComponentsOf(ISldWorks swApp, IModelDoc2 assembly)
        => UnsavedComponents(swApp, assembly, everyLoadedComponent: true);

    /// <summary>What closing this document would lose, counted over everything that closing it will close – the
    /// document itself and the hidden components the assembly carries.</summary>
    public static IReadOnlyList<UnsavedOpenDocument> LostByClosing(ISldWorks swApp, IModelDoc2 doc)
    {
        // False here: only hidden components are counted, since closing the assembly closes those
        // along with it.
        var lost = UnsavedComponents(swApp, doc, everyLoadedComponent: false).ToList();
        if (In(doc))
        {
            // An empty path becomes null, which marks the document as never saved and gives it the
            // suffixed label.
            var path = doc.GetPathName();
            lost.Add(new UnsavedOpenDocument(doc, string.IsNullOrWhiteSpace(path) ? null : path,
                LabelOf(doc.GetTitle(), path)));
        }
        return lost;
    }

    /// <param name="everyLoadedComponent">True where the question is a dirty answer at the assembly's own save, where
    /// any component with changes needs the answer rather than only the hidden ones; false where it is a
    /// close.</param>
    private static IReadOnlyList<UnsavedOpenDocument> UnsavedComponents(ISldWorks swApp, IModelDoc2 doc, bool everyLoadedComponent)
    {
        // Case-insensitive because the same Windows file may be reported with differing case by
        // the component list and by the open document.
        var carried = new HashSet<string>(OpenDocuments.ComponentPathsOf(doc), StringComparer.OrdinalIgnoreCase);
        // An assembly with no component paths, or a part, needs no walk of the open documents.
        if (carried.Count == 0)
            return Array.Empty<UnsavedOpenDocument>();

        var walk = OpenDocuments.Walk(swApp);
        // An incomplete walk throws rather than returning an empty list, since empty would wrongly
        // mean nothing is unsaved.
        if (!walk.Completed)
            throw new InvalidOperationException("the open documents could not be read, so unsaved components cannot be ruled out (" + walk.Failure + ")");

        var lost = new List<UnsavedOpenDocument>();
        foreach (var other in walk.Documents)
        {
            var path = other.GetPathName();
            // Documents without a path cannot match a component path, so never-saved models are
            // skipped here.
            if (!string.IsNullOrWhiteSpace(path) && carried.Contains(path)
                && (everyLoadedComponent || !other.Visible)
                && In(other))
                lost.Add(new UnsavedOpenDocument(other, path, Path.GetFileName(path)));
        }
        return lost;
    }
}
