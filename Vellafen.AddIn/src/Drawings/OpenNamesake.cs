using System.Runtime.InteropServices;
using Vellafen.Drawings.Execution;
using SolidWorks.Interop.sldworks;
using FEDocumentPath = Vellafen.FeatureEngine.Context.DocumentPath;
using OpenDocument = Vellafen.FeatureEngine.Context.OpenDocument;
using WorkNotOnDisk = Vellafen.FeatureEngine.Context.WorkNotOnDisk;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>An open document that carries the file name a model would be opened by — or
/// <see langword="null" />. SolidWorks does not hold two open documents of one name.</summary>
public sealed class OpenNamesake
{
    private OpenNamesake(IModelDoc2 document, string path)
    {
        Document = document;
        Path = path;
    }

    /// <summary>The other document, still open — closing it or saving it is the caller's decision,
    /// not this probe's.</summary>
    public IModelDoc2 Document { get; }

    /// <summary>Where that document is, as SolidWorks reports it.</summary>
    public string Path { get; }

    /// <summary>The first open document whose file has the same name as <paramref name="path" />,
    /// or <see langword="null" /> when none has. A document SolidWorks has no path for carries no
    /// file name and is passed over.</summary>
    public static OpenNamesake Of(ISldWorks swApp, string path)
    {
        // Only the file name is compared, case-insensitively, since SolidWorks refuses two open
        // documents of one name even in different folders.
        var name = System.IO.Path.GetFileName(path);

        foreach (var open in OpenDocument.All(swApp))
        {
            if (PathOf(open) is not { } openPath) continue;
            if (!string.Equals(System.IO.Path.GetFileName(openPath), name, StringComparison.OrdinalIgnoreCase)) continue;

            // The first match is returned; by the rule above there is at most one.
            return new OpenNamesake(open, openPath);
        }

        return null;
    }

    /// <summary>The refusal for <paramref name="modelPath" /> when another file of its name is
    /// open — or <see langword="null" /> when none is, or when the open one is that file
    /// itself.</summary>
    public static DrawingHeldOpen.ByANamesake HoldingTheNameOf(ISldWorks swApp, string modelPath)
    {
        // A document that is the same file is not a namesake, so the model itself being open is
        // not refused.
        return Of(swApp, modelPath) is { } namesake && !namesake.IsTheFileAt(modelPath)
            ? new DrawingHeldOpen.ByANamesake(namesake.Path)
            : null;
    }

    /// <summary>True when this document is the file at <paramref name="path" />.</summary>
    public bool IsTheFileAt(string path)
    {
        return FEDocumentPath.SameFile(Path, path);
    }

    /// <summary>True when this document's file holds the same bytes as the file at
    /// <paramref name="path" />.</summary>
    public bool HoldsTheBytesOf(string path)
    {
        return SameBytes(Path, path);
    }

    /// <summary>True when this document's work is not yet on disk.</summary>
    public bool HasUnsavedWork => WorkNotOnDisk.In(Document);

    /// <summary>The prepared clause for this namesake.</summary>
    public NamesakeRefusal Refusal => new(System.IO.Path.GetFileName(Path), Path);

    /// <summary>The path SolidWorks holds for an open document — <see langword="null" /> for one it
    /// never saved, or one that can no longer answer.</summary>
    private static string PathOf(IModelDoc2 open)
    {
        // An empty path is treated like none, so unsaved documents never match by name.
        try { return open.GetPathName() is { Length: > 0 } path ? path : null; }
        catch (COMException) { return null; }
    }

    /// <summary>True when both files exist with one byte count and digest.</summary>
    private static bool SameBytes(string onePath, string otherPath)
    {
        // Existence and length are checked first so the hashes are computed only when the sizes
        // agree.
        return File.Exists(onePath) && File.Exists(otherPath) &&
            new FileInfo(onePath).Length == new FileInfo(otherPath).Length &&
            Shared.Sha256Hex.OfFile(onePath) == Shared.Sha256Hex.OfFile(otherPath);
    }
}
