namespace Vellafen.AddIn.Core.Drawings;

using System;
using System.IO;
using System.Runtime.InteropServices;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Reference;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

/// <summary>
/// A writable copy of a reference drawing that was opened read-only, so the sheet formats it brings
/// can be written. The copy is made in a transient folder of its own, opened in SolidWorks, and closed
/// and removed with its folder when disposed.
/// </summary>
internal sealed class WritableReferenceCopy : IDisposable
{
    /// <summary>
    /// Silent alone leaves out the read-only flag, so the copy opens for writing.
    /// </summary>
    private const int Writable = (int)swOpenDocOptions_e.swOpenDocOptions_Silent;
    private const string NameFormat = "N";

    private readonly ISldWorks _swApp;
    private readonly string _folder;

    private WritableReferenceCopy(ISldWorks swApp, string folder, IModelDoc2? doc, string? failure)
    {
        _swApp = swApp;
        _folder = folder;
        Doc = doc;
        Failure = failure;
    }

    /// <summary>The opened copy; null when it could not be made or opened.</summary>
    public IModelDoc2? Doc { get; }

    /// <summary>Why there is no copy; null when <see cref="Doc"/> is open.</summary>
    public string? Failure { get; }

    /// <summary>
    /// A writable copy of <paramref name="drawingPath"/> when <paramref name="read"/> was opened
    /// read-only; null when the read document can be written itself.
    /// </summary>
    public static WritableReferenceCopy? ForSheetFormatsOf(ISldWorks swApp, IModelDoc2 read, string drawingPath)
    {
        ArgumentNullException.ThrowIfNull(read);
        // A document opened for writing needs no copy, and the caller writes it directly.
        if (!read.IsOpenedReadOnly())
            return null;

        return Open(swApp, drawingPath);
    }

    private static WritableReferenceCopy Open(ISldWorks swApp, string drawingPath)
    {
        ArgumentNullException.ThrowIfNull(swApp);

        // A fresh name per copy, used for both the folder and the file, so copies of the same
        // drawing never collide.
        string name = Guid.NewGuid().ToString(NameFormat);
        string folder = Path.Combine(VellafenFolders.Current.Transient("reference-copies"), name);
        string copy = Path.Combine(folder, name + Path.GetExtension(drawingPath));
        try
        {
            Directory.CreateDirectory(folder);
            File.Copy(drawingPath, copy);
            // The copy keeps the source's attributes, so a read-only source would give a read-only
            // copy; the flag is cleared.
            File.SetAttributes(copy, File.GetAttributes(copy) & ~FileAttributes.ReadOnly);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // The folder may already exist, so even the failed copy owns it and its Dispose
            // removes it.
            return new WritableReferenceCopy(swApp, folder, null,
                $"'{Path.GetFileName(drawingPath)}' could not be copied for writing ({ex.GetType().Name}: {ex.Message})");
        }

        int errors = 0;
        int warnings = 0;
        IModelDoc2? doc;
        try
        {
            doc = swApp.OpenDoc6(copy, (int)swDocumentTypes_e.swDocDRAWING, Writable, "", ref errors, ref warnings);
        }
        catch (COMException)
        {
            // When the open throws, no instance is returned to dispose, so the folder is removed
            // here before rethrowing.
            Remove(folder);
            throw;
        }

        return new WritableReferenceCopy(swApp, folder, doc,
            doc == null
                ? $"the copy of '{Path.GetFileName(drawingPath)}' did not open for writing ({DocumentLoadReport.Of(errors, warnings)})"
                : null);
    }

    public void Dispose()
    {
        if (Doc != null)
            Close(Doc);

        // The document is closed before its folder is removed, since SolidWorks may hold the open
        // file.
        Remove(_folder);
    }

    private static void Remove(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Logger.Warn("[RefLearn] the writable reference copy '" + folder + "' was not removed: " + ex.Message);
        }
    }

    private void Close(IModelDoc2 doc)
    {
        try
        {
            OpenDocument.Close(_swApp, doc);
        }
        catch (COMException ex)
        {
            Logger.Warn("[RefLearn] the writable reference copy '" + _folder + "' could not be closed: " + ex.Message);
        }
    }
}
