using System.Runtime.InteropServices;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The question of whether SolidWorks still holds a draft of this model, and whether one it holds has
/// unsaved work in it.
///
/// SolidWorks keys its open-document table by PATH. A draft SolidWorks already holds of the model is not
/// replaced by a fresh open of the same path, so closing it first is the fresh start the attempt assumes;
/// the one thing closing may not do is throw away work nobody has written to disk.
/// </summary>
public static class OpenDrafts
{
    /// <summary>
    /// The paths under which SolidWorks may hold an open draft of this model: the drawing named like the
    /// model, and the rest of its family.
    /// </summary>
    public static IReadOnlySet<string> Of(string modelPath) => VellafenDrawingNames.Family(modelPath)
        .Prepend(VellafenDrawingNames.NamedLikeTheModel(modelPath))
        .ToHashSet(StringComparer.OrdinalIgnoreCase).ToReadOnlySet();

    /// <summary>Whether an open draft of this model holds work that has not been saved.</summary>
    public static DrawingHeldOpen.WithUnsavedChanges? HeldWithUnsavedChanges(ISldWorks swApp, string modelPath)
    {
        ArgumentNullException.ThrowIfNull(swApp);

        // Warnings are discarded here: this check only reports, so unreadable paths are silently
        // skipped.
        return UnsavedAmong(Open(swApp, modelPath, []));
    }

    /// <summary>
    /// Closes the open drafts of this model — unless one of them holds unsaved work, in which case none is
    /// closed and that one is named.
    /// </summary>
    public static OpenDraftsCleared Clear(ISldWorks swApp, string modelPath, List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(swApp);
        ArgumentNullException.ThrowIfNull(warnings);
        var open = Open(swApp, modelPath, warnings);
        // Unsaved work is checked across all drafts before any is closed, so finding one leaves
        // every draft open rather than some closed and some not.
        var unsaved = UnsavedAmong(open);
        if (unsaved is not null)
        {
            return new OpenDraftsCleared(unsaved);
        }

        // Closing is per draft; one that fails to close adds a warning and the rest are still
        // closed.
        foreach (var (doc, path) in open)
        {
            Close(swApp, doc, path, warnings);
        }
        return OpenDraftsCleared.Nothing;
    }

    /// <summary>
    /// Every open document that is a draft of this model: one whose path is among the model's draft paths,
    /// or a drawing of one of its configurations.
    /// </summary>
    private static List<(IModelDoc2 Doc, string Path)> Open(ISldWorks swApp, string modelPath, List<string> warnings)
    {
        var drafts = Of(modelPath);
        var open = new List<(IModelDoc2, string)>();
        foreach (IModelDoc2 doc in OpenDocument.All(swApp))
        {
            var path = PathOf(doc, warnings);
            // A document whose path cannot be read is never matched, so it is never closed.
            if (path is not null
                && (drafts.Contains(path) || VellafenDrawingNames.IsOfAConfigurationOf(path, modelPath)))
            {
                open.Add((doc, path));
            }
        }
        return open;
    }

    private static DrawingHeldOpen.WithUnsavedChanges? UnsavedAmong(List<(IModelDoc2 Doc, string Path)> open) =>
        open.Where(draft => WorkNotOnDisk.In(draft.Doc)).Select(draft => draft.Path).FirstOrDefault() is { } unsaved
            ? new DrawingHeldOpen.WithUnsavedChanges(unsaved)
            : null;

    private static string? PathOf(IModelDoc2 doc, List<string> warnings)
    {
        try
        {
            return doc.GetPathName();
        }
        catch (COMException ex)
        {
            warnings.Add($"an open document's path could not be read ({ex.Message}), so it was left open");
            return null;
        }
    }

    private static void Close(ISldWorks swApp, IModelDoc2 doc, string path, List<string> warnings)
    {
        try
        {
            OpenDocument.Close(swApp, doc);
            warnings.Add($"{Path.GetFileName(path)} was open with nothing unsaved — closed it before this sheet was built, so SolidWorks hands this drawing the model's dimensions rather than hold them on the old one");
        }
        catch (COMException ex)
        {
            warnings.Add($"{Path.GetFileName(path)} is open in SolidWorks and could not be closed ({ex.Message}) — close it and ask again");
        }
    }
}
