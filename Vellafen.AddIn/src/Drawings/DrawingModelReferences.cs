using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The part and assembly files a drawing file references, as SolidWorks reads them off the file.</summary>
internal static class DrawingModelReferences
{
    /// <summary>
    /// A reader that asks SolidWorks, on its own thread, for a drawing's dependencies and keeps the
    /// models among them. Without SolidWorks, or when the read fails, a drawing references nothing.
    /// </summary>
    public static Func<string, IReadOnlyList<string>> Reader(ISldWorks? swApp, ISolidWorksThreadDispatcher solidWorksThread) =>
        drawingPath =>
        {
            if (swApp is null || string.IsNullOrWhiteSpace(drawingPath)) return Array.Empty<string>();
            try
            {
                return solidWorksThread.Invoke(() => ModelsIn(swApp.GetDocumentDependencies2(drawingPath, false, true, false)));
            }
            catch (Exception ex)
            {
                Logger.Debug($"[Standards] the models of '{Path.GetFileName(drawingPath)}' could not be read: {ex.Message}");
                return Array.Empty<string>();
            }
        };

    /// <summary>The model paths in a dependency list (name and path entries alternate; only full paths count).</summary>
    private static IReadOnlyList<string> ModelsIn(object? dependencies) =>
        dependencies is string[] entries
            ? entries.Where(entry => !string.IsNullOrWhiteSpace(entry)
                                     && Path.IsPathRooted(entry)
                                     && DrawingReferenceKinds.PairsWithADrawing(entry))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
            : Array.Empty<string>();
}
