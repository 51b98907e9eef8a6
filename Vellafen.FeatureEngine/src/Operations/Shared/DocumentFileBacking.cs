// File: DocumentFileBacking.cs
//
// Purpose:
//   Give an open document a file to answer to before anything is written to a
//   client-supplied path.
//
//   A document that has never been saved has no path, so it is first saved into
//   a directory the session can resolve: the caller's preferred folder, then an
//   open sibling document's folder, then Documents\Vellafen.  Every candidate
//   still clears SaveExportPathSandbox with the caller's stance.
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.SaveExport;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The outcome of giving an open document a file to answer to.
/// </summary>
/// <remarks>
/// Success carries the path the document now answers to; failure carries a
/// message and the resolution a caller can act on.
/// </remarks>
public readonly record struct DocumentBacking(
    string? Path,
    bool NewlySaved,
    string? Failure,
    string? Resolution)
{
    public bool Ok => Failure is null;

    /// <summary>
    /// The sentence a change tool appends when it wrote the file itself, or null
    /// when the document already answered to one.
    /// </summary>
    public string? NewlySavedNote => NewlySaved
        ? $"The document had never been saved, so it was written to '{Path}' first. " +
          $"It now answers to '{System.IO.Path.GetFileNameWithoutExtension(Path)}': " +
          $"use that name for any tool that names a document, and save_or_export if it belongs somewhere else."
        : null;

    internal static DocumentBacking Existing(string path) => new(path, false, null, null);

    internal static DocumentBacking Written(string path) => new(path, true, null, null);

    internal static DocumentBacking Refused(string failure, string resolution) =>
        new(string.Empty, false, failure, resolution);
}

public static class DocumentFileBacking
{
    private const int MaxUniquifyAttempts = 100;

    // Used by StemOf when the title yields no usable stem, so the resulting name
    // still says what the document is.
    private static readonly IReadOnlyDictionary<swDocumentTypes_e, string> FallbackStems =
        new Dictionary<swDocumentTypes_e, string>
        {
            [swDocumentTypes_e.swDocPART] = "Part",
            [swDocumentTypes_e.swDocASSEMBLY] = "Assembly",
            [swDocumentTypes_e.swDocDRAWING] = "Drawing",
        };

    /// <summary>
    /// The document's own path on disk, or null when it has never been saved.
    /// </summary>
    public static string? PathOf(IModelDoc2 doc)
    {
        try
        {
            // GetPathName returns "" for a document that has never been saved.
            var path = doc.GetPathName();
            // Whitespace is treated like the empty path, so such a document is handled as never
            // saved.
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch
        {
            return null;
        }
    }

    public static string? DirectoryOf(IModelDoc2 doc)
    {
        var path = PathOf(doc);
        if (path is null)
        {
            return null;
        }

        try
        {
            return System.IO.Path.GetDirectoryName(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Directories the session already has a document open in, the document's
    /// own first.
    /// </summary>
    public static IEnumerable<string> SearchDirectories(IModelDoc2 doc)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Directories are deduplicated ignoring case, so a folder shared by several open documents
        // is yielded once.
        if (DirectoryOf(doc) is { } own && seen.Add(own))
        {
            yield return own;
        }

        foreach (var sibling in OpenDocuments())
        {
            if (ReferenceEquals(sibling, doc))
            {
                continue;
            }

            if (DirectoryOf(sibling) is { } directory && seen.Add(directory))
            {
                yield return directory;
            }
        }
    }

    /// <summary>
    /// Ensures an unsaved document answers to a file before a sandbox-validated
    /// path is offered to SolidWorks, writing the new document there first when
    /// it does not.
    /// </summary>
    public static DocumentBacking Ensure(
        IModelDoc2 doc,
        string? preferredDirectory,
        string toolLabel,
        ProtectedPathStance stance = ProtectedPathStance.FailClosed)
    {
        if (PathOf(doc) is { } existing)
        {
            return DocumentBacking.Existing(existing);
        }

        // The native extension decides the file written; a document with no known type or
        // extension is refused rather than saved under a guessed one.
        if (!(NativeTypeOf(doc) is { } type) || CadFileHandling.NativeExtensionOf(type) is not { } extension)
        {
            return DocumentBacking.Refused(
                $"{toolLabel}: '{TitleOf(doc)}' is not a part, assembly or drawing, so it has no native file to be written as.",
                "Call save_or_export with the file type it should become.");
        }

        var stem = StemOf(doc, type);
        var directory = ResolveDirectory(doc, preferredDirectory);
        if (directory is null)
        {
            return DocumentBacking.Refused(
                $"{toolLabel}: '{stem}' has never been saved and no folder could be resolved to write it into.",
                $"Call save_or_export(path='C:\\\\work\\\\{stem}{extension}') on it, " +
                    "then retry.");
        }

        // Chosen before the sandbox check, so the exact file that will be written is the one that
        // is evaluated.
        var target = UniqueTarget(directory, stem, extension);

        // The same bar the export path passes: a document that has never been
        // saved has never cleared one, and SaveAs is this file's path writer.
        var gate = SaveExportPathSandbox.Evaluate(
            target, directory, false, null, null, stance);
        if (!gate.IsAllowed)
        {
            return DocumentBacking.Refused(
                $"{toolLabel}: '{stem}' is unsaved and it could not be written to '{target}' — {gate.Message}",
                gate.Resolution);
        }

        try
        {
            // Created only after the sandbox allows the target, so a refused path leaves no folder
            // behind.
            System.IO.Directory.CreateDirectory(directory);
        }
        catch (Exception ex)
        {
            return DocumentBacking.Refused(
                $"{toolLabel}: '{stem}' is unsaved and '{directory}' could not be created — {ex.Message}.",
                "Call save_or_export with a folder the signed-in user owns, then retry.");
        }

        // Held before SolidWorks is asked to write, because GetPathName is empty
        // until the save succeeds.
        var identity = Vellafen.FeatureEngine.Context.RunDocumentBinding.DocumentIdentityOf(doc);
        var errors = 0;
        var warnings = 0;
        bool saved;
        try
        {
            saved = doc.Extension.SaveAs(
                target,
                (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                null,
                ref errors,
                ref warnings);
        }
        catch (Exception ex)
        {
            return DocumentBacking.Refused(
                $"{toolLabel}: writing the unsaved '{stem}' to '{target}' threw — {ex.Message}.",
                "Call save_or_export(path=…) on it yourself, then retry.");
        }

        var written = PathOf(doc);
        // All three must hold: SaveAs reporting success alone is not taken as proof the file
        // exists at the target.
        if (!saved || written is null || !System.IO.File.Exists(target))
        {
            return DocumentBacking.Refused(
                $"{toolLabel}: '{stem}' is unsaved and SolidWorks refused to write it to '{target}' " +
                    $"({SaveExportInputNormalizer.DescribeSaveErrors(errors)}).",
                "Call save_or_export(path=…) on it with a folder the signed-in user owns, then retry.");
        }

        // Records the file this call wrote.
        HostWrittenBacking.Record(written);

        // Uses the identity captured before the save, since the document's path changed under it.
        RunDocumentBinding.FollowSave(identity, written);

        return DocumentBacking.Written(written);
    }

    /// <summary>
    /// What the document is, used both to name an emptied file and to resolve
    /// its extension; null when the document cannot answer.
    /// </summary>
    private static swDocumentTypes_e? NativeTypeOf(IModelDoc2 doc)
    {
        try
        {
            // Any value outside part, assembly or drawing has no fallback stem; the extension
            // check in Ensure guards StemOf against that.
            return (swDocumentTypes_e)doc.GetType();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The preferred folder when it is usable, else an open sibling's folder,
    /// else Documents\Vellafen.
    /// </summary>
    private static string? ResolveDirectory(IModelDoc2 doc, string? preferredDirectory)
    {
        if (Usable(preferredDirectory))
        {
            // Only a fully qualified folder is accepted, so a relative path never resolves against
            // the process's working directory.
            return preferredDirectory;
        }

        foreach (var sibling in OpenDocuments())
        {
            if (ReferenceEquals(sibling, doc))
            {
                continue;
            }

            if (DirectoryOf(sibling) is { } directory && Usable(directory))
            {
                return directory;
            }
        }

        try
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Vellafen");
        }
        catch
        {
            return null;
        }
    }

    private static bool Usable(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        try
        {
            return System.IO.Path.IsPathFullyQualified(directory);
        }
        catch
        {
            return false;
        }
    }

    private static IEnumerable<IModelDoc2> OpenDocuments()
    {
        object[] all;
        try
        {
            all = SwApplicationContext.Current?.GetDocuments() as object[] ?? [];
        }
        catch
        {
            yield break;
        }

        foreach (var item in all)
        {
            if (item is IModelDoc2 doc)
            {
                yield return doc;
            }
        }
    }

    private static string TitleOf(IModelDoc2 doc)
    {
        try
        {
            return doc.GetTitle() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A file stem that is legal to write, taken from the document's own title,
    /// or a per-type fallback when the title leaves nothing.
    /// </summary>
    private static string StemOf(IModelDoc2 doc, swDocumentTypes_e type)
    {
        var stem = new string(
            CadFileHandling.StripNativeExtension(TitleOf(doc).Trim())
                .Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)
                .ToArray()).Trim();

        // Example: a title "Part1.SLDPRT" gives stem "Part1"; a title made only of whitespace
        // gives the type's fallback, such as "Part".
        return stem.Length > 0 ? stem : FallbackStems[type];
    }

    /// <summary>
    /// <paramref name="directory"/>\<paramref name="stem"/>.<paramref name="extension"/>,
    /// or the first of " (2)", " (3)", … beside it that does not exist.
    /// </summary>
    private static string UniqueTarget(string directory, string stem, string extension)
    {
        var first = System.IO.Path.Combine(directory, stem + extension);
        if (!Exists(first))
        {
            return first;
        }

        // Tries " (2)" through " (99)"; with "Bracket" that is "Bracket (2).sldprt" and so on.
        for (var suffix = 2; suffix < MaxUniquifyAttempts; suffix++)
        {
            var candidate = System.IO.Path.Combine(directory, $"{stem} ({suffix}){extension}");
            if (!Exists(candidate))
            {
                return candidate;
            }
        }

        // After MaxUniquifyAttempts existing names, stop counting and use a
        // unique suffix instead.
        return System.IO.Path.Combine(directory, $"{stem} ({Guid.NewGuid():N}){extension}");
    }

    private static bool Exists(string path)
    {
        try
        {
            return System.IO.File.Exists(path);
        }
        catch
        {
            // An unreadable path counts as taken, so the name is never chosen for a file that
            // might already be there.
            return true;
        }
    }
}
