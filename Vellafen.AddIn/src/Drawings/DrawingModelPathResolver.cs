using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Which part or assembly a drawing turn is about: a model the user attached, else the model open in
/// SolidWorks (or the model the drawing in front draws). A model SolidWorks holds but never saved has no
/// file, and stands as its draft path: its title, with no folder.
/// </summary>
internal static class DrawingModelPathResolver
{
    /// <summary>The model the turn is about, or null when neither an attachment nor SolidWorks names one.</summary>
    public static string? Resolve(
        ISldWorks? swApp,
        JArray? referenceIds,
        IReadOnlyDictionary<string, string> referenceFilePaths,
        ISynchronizeInvoke? uiTarget,
        DocHandle? active)
    {
        var attached = AttachedModel(referenceIds, referenceFilePaths);
        if (attached is not null) return attached;

        var open = swApp is null
            ? null
            : SolidWorksThreadDispatcher.For(uiTarget).Invoke(() => ResolveOpenModelPath(swApp));
        if (!string.IsNullOrWhiteSpace(open)) return open;

        // The handle the pane last saw stands only for a model whose file is still there.
        var handled = active?.FilePath;
        return !string.IsNullOrWhiteSpace(handled) && DrawingDocumentKind.ModelDocumentType(handled) is not null && File.Exists(handled)
            ? handled
            : null;
    }

    /// <summary>The first attached file that is a part or assembly on disk, or null.</summary>
    public static string? AttachedModel(JArray? referenceIds, IReadOnlyDictionary<string, string>? referenceFilePaths)
    {
        if (referenceIds is null || referenceFilePaths is null) return null;
        return referenceIds
            .Select(id => id?.ToString())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => referenceFilePaths.TryGetValue(id!, out var path) ? path : null)
            .FirstOrDefault(path => path is not null
                                    && DrawingDocumentKind.ModelDocumentType(path) is not null
                                    && File.Exists(path));
    }

    /// <summary>
    /// The model open in front: the active part or assembly (its draft path when it was never saved), or the
    /// model the active drawing's views read. Null when nothing of that kind is open.
    /// </summary>
    public static string? ResolveOpenModelPath(ISldWorks? swApp)
    {
        if (swApp?.ActiveDoc is not IModelDoc2 doc) return null;
        try
        {
            var type = doc.GetType();
            if (type == (int)swDocumentTypes_e.swDocPART || type == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                var path = doc.GetPathName();
                return string.IsNullOrWhiteSpace(path) ? DraftPathOf(doc) : path;
            }

            return type == (int)swDocumentTypes_e.swDocDRAWING && doc is IDrawingDoc drawing
                ? DrawingViewWalk.ReferencedModelPath(drawing)
                : null;
        }
        catch (Exception ex) when (ex is not SolidWorksStopException)
        {
            Logger.Warn($"[Drawings] the open model was not read: {ex.Message}");
            return null;
        }
    }

    /// <summary>The path of the active document, whatever its kind; null when nothing is open or it was never saved.</summary>
    public static string? ActiveDocumentPath(ISldWorks? swApp)
    {
        if (swApp?.ActiveDoc is not IModelDoc2 doc) return null;
        var path = doc.GetPathName();
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    /// <summary>
    /// The active part or assembly's name when it shows no geometry to draw; null when it shows some, or
    /// nothing of that kind is active.
    /// </summary>
    public static string? ActiveModelWithoutGeometry(ISldWorks? swApp)
    {
        if (swApp?.ActiveDoc is not IModelDoc2 doc) return null;
        var type = doc.GetType();
        if (type != (int)swDocumentTypes_e.swDocPART && type != (int)swDocumentTypes_e.swDocASSEMBLY) return null;
        if (!ModelWithoutGeometry.Is(doc)) return null;

        var path = doc.GetPathName();
        return string.IsNullOrWhiteSpace(path) ? doc.GetTitle() : Path.GetFileName(path);
    }

    /// <summary>True for the draft path of a model never saved: a name with no folder.</summary>
    public static bool IsDraftPath(string? modelPath) =>
        !string.IsNullOrWhiteSpace(modelPath)
        && modelPath!.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) < 0
        && !Path.IsPathRooted(modelPath);

    private static string? DraftPathOf(IModelDoc2 doc)
    {
        var title = doc.GetTitle();
        return string.IsNullOrWhiteSpace(title) ? null : title;
    }
}
