using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Where a generated drawing is prepared before it touches the document its name points at.
/// The build happens in a copy inside its own folder, and only the finished copy is
/// delivered to the target.
/// </summary>
public sealed class DrawingBuildCopy
{
    /// <summary>
    /// This marker is both part of the copy's filename and the text searched for on sheets after
    /// delivery; changing it changes both.
    /// </summary>
    private const string CopyMarker = ".vellafen-build";

    private const string NotSavedAgain = "SolidWorks did not save it again";

    // When it cannot be read whether the rebuilt copy has unsaved work, it is saved again.
    private const bool UnsavedUnlessReadClean = true;

    private readonly DrawingWriter _writer;

    /// <param name="writer">The writer carrying this operation's identity and delivery logic.</param>
    /// <param name="target">The generated document being prepared.</param>
    public DrawingBuildCopy(DrawingWriter writer, DrawingWriteTarget.Generated target)
    {
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        Target = target ?? throw new ArgumentNullException(nameof(target));

        // The folder comes from the records for this target, so each target gets its own build
        // folder and RemoveCopy deletes only that one.
        Folder = writer.Records.PathFor(target.Path, CopyMarker);

        // One copy per target, named after it with the marker before the extension.
        CopyPath = Path.Combine(
            Folder,
            Path.GetFileNameWithoutExtension(target.Path) + CopyMarker + Path.GetExtension(target.Path));
    }

    /// <summary>The document whose name the build copy wears and whose save the copy protects.</summary>
    public DrawingWriteTarget.Generated Target { get; }

    /// <summary>The drawing at <see cref="Target"/>'s path.</summary>
    public string DrawingPath => Target.Path;

    /// <summary>The build copy's directory.</summary>
    public string Folder { get; }

    /// <summary>
    /// The copy's own path: <see cref="Target"/>'s filename with <c>.vellafen-build</c>
    /// before its extension, inside <see cref="Folder"/>.
    /// </summary>
    public string CopyPath { get; }

    /// <summary>
    /// Closes a build copy an earlier run left open at <see cref="CopyPath"/>. The document
    /// is a scratch copy with nothing of its own to save. True when no copy is open there
    /// afterwards.
    /// </summary>
    public bool ClearLeftover(ISldWorks sw, List<string> warnings)
    {
        // Discarding can fail, so the result is decided by checking again whether a document is
        // still open at the copy path, not by Discard's return value.
        if (Built(sw) is { } leftover)
        {
            var discarded = Discard(sw, leftover);

            if (discarded is not null)
            {
                warnings.Add($"'{Path.GetFileName(CopyPath)}', left open by an earlier run, was not cleared: {discarded}");
            }
        }

        return Built(sw) is null;
    }

    /// <summary>
    /// Points the scratch build at its own copy rather than at the drawing. Delegates to
    /// <see cref="DrawingWriter.Start"/> with the copy as its target.
    /// </summary>
    public DrawingSaveResult Start(IModelDoc2 doc)
        => _writer.Start(doc, DrawingWriteTarget.Scratch.In(_writer.Records, CopyPath));

    /// <summary>
    /// The copy as it stands now, or <c>null</c> when no document is open at that path.
    /// </summary>
    public IModelDoc2? Built(ISldWorks sw) => OpenDocument.At(sw, CopyPath);

    /// <summary>
    /// Delivers a built copy to its target, then rebuilds the delivered document and settles
    /// whether any sheet still prints the build's own name and whether the rebuilt work was
    /// saved again.
    /// </summary>
    public DrawingSaveResult Deliver(ISldWorks sw, IModelDoc2 built)
    {
        var saved = _writer.Deliver(sw, built, Target);
        // Settling runs only on a successful save with a known path; anything else is returned
        // untouched.
        if (saved is not { Saved: true, Path: { } delivered })
        {
            return saved;
        }

        return Settled(sw, built, delivered, saved);
    }

    private DrawingSaveResult Settled(ISldWorks sw, IModelDoc2 built, string delivered, DrawingSaveResult saved)
    {
        // A field still naming the copy after one rebuild is read once more after another
        // before it is reported.
        var stillPrints = RebuiltAndRead(built);
        // One extra rebuild is allowed before a field is counted, so a field that updates only on
        // a second rebuild is not reported.
        if (stillPrints.Count > 0)
        {
            stillPrints = RebuiltAndRead(built);
        }

        // If the save flag cannot be read, the default counts the work as unsaved, so it is saved
        // again rather than possibly left unsaved.
        var resaved = Contracts.ComRead.Attempt("IModelDoc2.GetSaveFlag", () => WorkNotOnDisk.In(built))
            .ValueOr(UnsavedUnlessReadClean)
            ? _writer.Save(sw, delivered)
            : null;

        // A resave that succeeds clears the failure note; with no resave, the original Unrecorded
        // value is kept.
        return saved with
        {
            StillPrintsItsBuildName = stillPrints,
            NotSavedAfterItsRebuild = resaved is { Saved: false } ? resaved.Reason ?? NotSavedAgain : null,
            Unrecorded = resaved?.Unrecorded ?? saved.Unrecorded,
        };
    }

    private static IReadOnlyList<SheetText> RebuiltAndRead(IModelDoc2 built)
    {
        // A failed rebuild is swallowed; the sheet text is still read and judged as it stands.
        Contracts.ComRead.Attempt("IModelDoc2.EditRebuild3", () => built.EditRebuild3());
        return SheetTexts.Of(built).Where(PrintsTheBuildName).ToList();
    }

    private static bool PrintsTheBuildName(SheetText text)
        => text.Text.Contains(CopyMarker, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes the build copy's folder and everything in it. Null when it is gone, otherwise
    /// why it could not be removed.
    /// </summary>
    public string? RemoveCopy()
    {
        try
        {
            if (System.IO.Directory.Exists(Folder))
            {
                // A folder that is already gone counts as removed and returns null.
                System.IO.Directory.Delete(Folder, recursive: true);
            }
            return null;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures become a message; any other exception still propagates.
            return $"{e.GetType().Name}: {e.Message}";
        }
    }

    /// <summary>
    /// Tears a build copy down: closes the document, then removes its folder. A document
    /// SolidWorks refuses to close is left in place, and the reason is returned rather than
    /// thrown, so the caller still delivers the drawing it built.
    /// </summary>
    public string? Discard(ISldWorks sw, IModelDoc2 built)
    {
        try
        {
            // Only a COMException is caught here, and the folder is removed only after the close
            // succeeded.
            OpenDocument.Close(sw, built);
        }
        catch (COMException e)
        {
            return $"it could not be closed ({e.Message}), so it stays open unsaved";
        }

        return RemoveCopy();
    }
}
