/*
 * Renders the current sheet of an open drawing to PNG bytes. Png finds the document by path, takes
 * its current sheet's name, and has DdmRenderer render only that sheet into a fresh subfolder of
 * the transient renders folder. It then reads back the first render's file. The subfolder is
 * deleted in the finally block, whether the render succeeded or not.
 */
using System;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The picture of the document's current sheet, rendered to a transient folder and read back whole;
/// the folder is removed once the picture has been read.
/// </summary>
internal static class SheetPicture
{
    private const string RendersFolder = "renders";
    private const string FolderNameFormat = "N";

    public static byte[]? Png(ISldWorks swApp, string drawingPath, int dpi)
    {
        var drawing = OpenDocument.At(swApp, drawingPath);

        if (drawing is null)
            return null;

        var folder = VellafenFolders.Current.Transient(RendersFolder);
        // The "N" format gives 32 hex digits with no hyphens, so each call renders into its own
        // folder.
        var path = Path.Combine(folder, Guid.NewGuid().ToString(FolderNameFormat));

        try
        {
            // A document that is not a drawing, or has no current sheet, leaves the name null and
            // the result null.
            var sheetName = (drawing as IDrawingDoc)?.GetCurrentSheet() is ISheet on
                ? on.GetName()
                : null;

            if (string.IsNullOrEmpty(sheetName))
                return null;

            var rendered = DdmRenderer.RenderSheets(
                swApp,
                drawing,
                path,
                Path.GetFileNameWithoutExtension(drawingPath),
                dpi,
                new[] { sheetName });

            // Renders that are not measured are only logged; they still count toward the result
            // below.
            foreach (var read in rendered.Where((read) => !read.IsMeasured))
                Logger.Warn("[DrawingPlan] sheet picture of '" + Path.GetFileName(drawingPath) + "': " + read.Describe());

            if (rendered.Count == 0)
                return null;

            // Only one sheet name was asked for, so only the first render is read.
            var picture = rendered[0].Value;

            // A render whose file is missing yields null rather than an exception.
            return picture is not null && File.Exists(picture.Path)
                ? File.ReadAllBytes(picture.Path)
                : null;
        }
        finally
        {
            // A folder that cannot be removed is logged and left behind.
            try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
            catch (IOException ioEx) { Logger.Warn("[DrawingPlan] render folder not removed: " + ioEx.Message); }
        }
    }
}
