using System;
using System.Collections.Generic;
using System.IO;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.SolidWorksAutomation;

/// <summary>
/// Saves every open document that has unsaved work before SolidWorks is closed. A document with a
/// writable, unprotected path is saved where it is; one that has never been saved, or whose file
/// may not be written, is saved as a copy into the recovery folder instead.
/// </summary>
public static class OpenDocumentSaver
{
    private const int SilentSave = 1;

    /// <summary>The folder one save-all writes its copies into, named for the moment it ran.</summary>
    public static string RecoveryFolderFor(DateTime now) =>
        Path.Combine(VellafenFolders.Current.Local("recovered"), now.ToString("yyyyMMdd-HHmmss"));

    /// <summary>Runs on SolidWorks's thread. The folder is created only when a copy goes into it.</summary>
    public static OpenDocumentSaveReport SaveAll(ISldWorks? swApp, string recoveryFolder)
    {
        var outcomes = new List<DocumentSaveOutcome>();
        if (swApp is null) return new OpenDocumentSaveReport(outcomes);

        foreach (var doc in OpenDocumentSaveState.Walk(swApp).Documents)
        {
            string name = OpenDocumentSaveState.UnreadableTitle;
            try
            {
                name = doc.GetTitle();
                if (!WorkNotOnDisk.In(doc)) continue;
                outcomes.Add(Save(doc, name, recoveryFolder));
            }
            catch (Exception ex)
            {
                Logger.Warn("[OpenDocumentSaver] could not save '" + name + "': " + ex.Message);
                outcomes.Add(new DocumentSaveOutcome(name, null, DocumentSaveFailure.SaveFailed));
            }
        }

        return new OpenDocumentSaveReport(outcomes);
    }

    private static DocumentSaveOutcome Save(IModelDoc2 doc, string name, string recoveryFolder)
    {
        var path = doc.GetPathName();
        DocumentSaveFailure? inPlaceRefusal =
            string.IsNullOrWhiteSpace(path) ? null
            : ProtectedPathGuard.ExplainForDocument(doc) != null ? DocumentSaveFailure.ProtectedPath
            : File.Exists(path) && new FileInfo(path).IsReadOnly ? DocumentSaveFailure.ReadOnly
            : null;

        int errors = 0, warnings = 0;
        if (!string.IsNullOrWhiteSpace(path) && inPlaceRefusal is null)
        {
            return doc.Save3(SilentSave, ref errors, ref warnings) && !WorkNotOnDisk.In(doc)
                ? new DocumentSaveOutcome(name, null, null)
                : new DocumentSaveOutcome(name, null, DocumentSaveFailure.SaveFailed);
        }

        // Untitled, read-only or protected: the work goes into the recovery folder as a copy.
        var copy = Path.Combine(recoveryFolder, CopyNameOf(doc, name, path));
        try
        {
            Directory.CreateDirectory(recoveryFolder);
        }
        catch (Exception ex)
        {
            Logger.Warn("[OpenDocumentSaver] could not create the recovery folder: " + ex.Message);
            return new DocumentSaveOutcome(name, null, inPlaceRefusal ?? DocumentSaveFailure.SaveFailed);
        }

        return doc.Extension.SaveAs(copy, 0, SilentSave, null!, ref errors, ref warnings)
            ? new DocumentSaveOutcome(name, copy, null)
            : new DocumentSaveOutcome(name, null, inPlaceRefusal ?? DocumentSaveFailure.SaveFailed);
    }

    private static string CopyNameOf(IModelDoc2 doc, string title, string? path)
    {
        if (!string.IsNullOrWhiteSpace(path)) return Path.GetFileName(path);

        var extension = ComInteropHelpers.SwDocumentType(doc) switch
        {
            (int)swDocumentTypes_e.swDocASSEMBLY => ".SLDASM",
            (int)swDocumentTypes_e.swDocDRAWING => ".SLDDRW",
            _ => ".SLDPRT",
        };
        var baseName = string.Join("_", title.Split(Path.GetInvalidFileNameChars()));
        return Path.HasExtension(baseName) ? baseName : baseName + extension;
    }
}
