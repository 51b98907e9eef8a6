using System.IO;
using Vellafen.Drawings.Execution.Journal;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.SaveExport;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Puts a built drawing document onto disk without ever overwriting a drawing VELLAFEN cannot show
/// it wrote.
///
/// <see cref="Deliver"/> walks the model's generated-drawing slots. A slot holding no file takes the
/// drawing. A slot holding the drawing this build proved is replaced. Any other slot is passed over
/// for the next free name. No drawing is ever deleted.
/// </summary>
public sealed class DrawingWriter
{
    /// <summary>
    /// A snapshot is copied to this name beside the drawing before being moved over it; the random
    /// GUID in front of it keeps two staged copies from colliding.
    /// </summary>
    private const string StagedExtension = ".vellafen-undo";

    /// <summary>swSaveAsOptions_Silent|swSaveAsOptions_Copy.</summary>
    private const int CopyOptions = (int)(swSaveAsOptions_e.swSaveAsOptions_Silent
                                 | swSaveAsOptions_e.swSaveAsOptions_Copy);

    /// <summary>The save errors that mean SolidWorks refused the format itself.</summary>
    private const int FormatRefusedMask = 4384;

    /// <summary>
    /// Stamped into the drawings written here and recorded with every ledger entry.
    /// </summary>
    private readonly DrawingBuildVersion _version;

    public DrawingWriter(DrawingRecords records, DrawingBuildVersion version)
    {
        Records = records ?? throw new ArgumentNullException(nameof(records));
        _version = version ?? throw new ArgumentNullException(nameof(version));
    }

    public DrawingRecords Records { get; }

    /// <summary>
    /// The provenance stamp VELLAFEN writes into the drawings it creates or saves, for this build
    /// and the given provenance.
    /// </summary>
    public DrawingProvenanceStamp StampFor(DrawingProvenance provenance) =>
        new(GeneratedDrawingMarker.StampValue(_version.Value, DateTimeOffset.UtcNow, provenance));

    /// <summary>
    /// The generated-drawing slot a model's drawing resolves to under a policy and a consent.
    /// <paramref name="learnedFingerprints"/> are drawings known to be VELLAFEN's although its record
    /// no longer holds them.
    /// </summary>
    public GeneratedSlot SlotFor(string modelPath, WhenVellafensDrawingExists policy,
                                 ReplaceConsent consent,
                                 IReadOnlyCollection<string> learnedFingerprints,
                                 Contracts.DrawnConfiguration? configuration = null) =>
        GeneratedDrawingSlots.Resolve(Records, modelPath, policy, consent, learnedFingerprints,
                                      configuration?.NameInTheFile);

    /// <summary>
    /// Saves a drawing the build has just created onto its scratch path, making the folder first.
    /// </summary>
    public DrawingSaveResult Start(IModelDoc2 created, DrawingWriteTarget.Scratch target)
    {
        ArgumentNullException.ThrowIfNull(created);
        ArgumentNullException.ThrowIfNull(target);

        // A path with no directory part falls back to the records root, so a folder is always made
        // before the save.
        var directory = Path.GetDirectoryName(target.Path) ?? Records.Root;
        try { Directory.CreateDirectory(directory); }
        // A folder that cannot be made is reported as a refusal rather than thrown.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return DrawingSaveResult.NotAttempted(
                $"the build folder '{directory}' could not be made ({error.GetType().Name}: {error.Message})");
        }

        return SavedAs(created, target.Path);
    }

    /// <summary>
    /// Writes a built drawing onto the first of the model's generated-drawing slots that does not
    /// hold a drawing to keep. A slot holding the drawing this build proved is replaced; a free slot
    /// is claimed and written; slots passed over are returned on the result. When every slot is
    /// taken, the result says so.
    /// </summary>
    public DrawingSaveResult Deliver(ISldWorks swApp, IModelDoc2 built,
                                     DrawingWriteTarget.Generated target)
    {
        ArgumentNullException.ThrowIfNull(swApp);
        ArgumentNullException.ThrowIfNull(built);
        ArgumentNullException.ThrowIfNull(target);

        try
        {
            var kept = new List<KeptDrawing>();
            // Starts at the resolved slot; each failed claim moves the search past that slot, so
            // the loop ends when Landing runs out of names.
            DrawingWriteTarget.Generated? next = target;
            while (true)
            {
                // Skips slots holding drawings to keep and adds each one to kept; null means every
                // remaining name is taken.
                var landing = Landing(swApp, built, next, kept);
                if (landing is null) break;

                var refusal = ProtectedPathGuard.RefusalForPath(landing.Path);
                if (refusal is not null) return DrawingSaveResult.NotAttempted(refusal);

                // A document open at the very path being written is closed first; if it stays open,
                // nothing is written over it.
                var open = ClosedWhereItLands(swApp, built, landing.Path);
                if (open is not null) return DrawingSaveResult.NotAttempted(open);

                // A proven drawing that is still on disk is saved over directly; no name claim is
                // taken because the file is meant to be replaced.
                if (ReplacesItsOwnDrawing(landing))
                    return Delivered(SavedAs(built, landing.Path), target, kept, landing.Replacing);

                // A null claim means the name was taken between the check and now, so the search
                // resumes after this slot.
                var claim = DrawingNameClaim.Take(landing.Path);
                if (claim is not null) return Delivered(SavedInto(built, claim), target, kept, null);

                // Landing starts from this slot again, re-judges it at write time and moves on
                // when it is kept.
                next = landing;
            }

            return DrawingSaveResult.NotAttempted(
                $"every name from '{Path.GetFileName(target.Path)}' to the last VELLAFEN slot beside " +
                $"'{Path.GetFileName(target.ModelPath)}' is taken by a file VELLAFEN cannot show it wrote");
        }
        catch (Exception error) { return DrawingSaveResult.NotAttempted($"{error.GetType().Name}: {error.Message}"); }
    }

    /// <summary>
    /// Starts editing the drawing open at <paramref name="drawingPath"/>. A drawing that is not open,
    /// or is open as a model, is not started. A drawing VELLAFEN made is edited in place. Any other
    /// drawing is copied to a free VELLAFEN name beside it, and the result says whether the copy was
    /// written, stamped and saved, or why not.
    /// </summary>
    public DrawingEditStart StartEdit(ISldWorks swApp, string drawingPath)
    {
        ArgumentNullException.ThrowIfNull(swApp);
        ArgumentException.ThrowIfNullOrWhiteSpace(drawingPath);

        var named = Path.GetFileName(drawingPath);

        // Only a drawing already open in SolidWorks is edited.
        var open = OpenDocument.At(swApp, drawingPath);
        // OpenDocument.At finds only documents open in the session, so a drawing on disk alone is
        // never edited here.
        if (open is null)
            return new DrawingEditStart.NotStarted($"'{named}' is not open in SolidWorks");
        if (open is not IDrawingDoc)
            return new DrawingEditStart.NotStarted($"'{named}' is open as a model, not as a drawing");

        // A drawing VELLAFEN wrote is edited where it is rather than copied aside.
        var made = DrawingWriteTarget.InPlace.For(open);
        // Editing in place comes before the protected-path check on the copy name, because a
        // drawing VELLAFEN made is never copied.
        if (made is not null)
            return new DrawingEditStart.InPlace(made.Path);

        // The protected-path stance is checked for the first name a copy would be written to.
        var refusal = ProtectedPathGuard.RefusalForPath(VellafenDrawingNames.First(drawingPath));
        if (refusal is not null) return new DrawingEditStart.NotCopied(drawingPath, refusal);

        try { return CopiedBeside(swApp, open, drawingPath); }
        catch (Exception error) when (!ComConnectionLost.Describes(error))
        {
            // A failure reaching into SolidWorks or the disk is reported as a refusal, except a lost
            // COM connection, which is left to the caller.
            return new DrawingEditStart.NotCopied(drawingPath, $"{error.GetType().Name}: {error.Message}");
        }
    }

    /// <summary>Copies a drawing VELLAFEN did not write to a free VELLAFEN name beside it.</summary>
    private DrawingEditStart CopiedBeside(ISldWorks swApp, IModelDoc2 original, string originalPath)
    {
        // Beside throws for a drawing VELLAFEN made; StartEdit has already sent those to InPlace, so
        // that throw is not expected here.
        var copy = DrawingWriteTarget.EditCopy.Beside(swApp, original);
        if (copy is null)
            return new DrawingEditStart.NotCopied(originalPath,
                $"every name from '{Path.GetFileName(VellafenDrawingNames.First(originalPath))}' to the last VELLAFEN slot " +
                $"beside '{Path.GetFileName(originalPath)}' is taken, so there is nowhere to put a copy");

        return Forked(swApp, original, copy);
    }

    /// <summary>
    /// Saves the open drawing as the claimed copy, so the window in SolidWorks follows the copy, and
    /// checks that SolidWorks really moved the open document onto it.
    /// </summary>
    private DrawingEditStart Forked(ISldWorks swApp, IModelDoc2 original, DrawingWriteTarget.EditCopy copy)
    {
        var originalName = Path.GetFileName(copy.Original);
        var copyName = Path.GetFileName(copy.Path);

        // Taken before the save, which would clear it.
        var carriesUnsavedChanges = WorkNotOnDisk.In(original);

        // A claimed name that has since been written is given up for another one.
        if (!copy.StillUnwritten)
            return CopiedBeside(swApp, original, copy.Original);

        // A save that does not use the Copy option retargets the open window onto the new path, so
        // from here on the original document object stands for the copy.
        var moved = SavedAs(original, copy.Path);
        if (!moved.Saved)
        {
            // The claim is released, and anything that goes wrong releasing it is reported too.
            var released = copy.Released();
            // The original was not written over: a failed save leaves it open under its own path.
            return new DrawingEditStart.NotCopied(copy.Original, $"no copy could be written as '{copyName}' ({moved.Reason})"
                + (released is null ? "" : "; " + released));
        }

        // A save reported as successful still counts as failed when the window stayed on the
        // original, because editing would then touch the hand-made drawing.
        if (!DocumentPath.Same(original.GetPathName(), copy.Path))
            return new DrawingEditStart.NotCopied(copy.Original,
                $"'{copyName}' was written but SolidWorks kept '{originalName}' open instead of it, so nothing was edited");

        return MadeVellafens(swApp, original, copy, carriesUnsavedChanges);
    }

    /// <summary>The copy is written and open under its own name: it is stamped, its title block set, and saved.</summary>
    private DrawingEditStart MadeVellafens(ISldWorks swApp, IModelDoc2 moved, DrawingWriteTarget.EditCopy copy,
                                          bool carriesUnsavedChanges)
    {
        // The stamp is what later lets InPlace.For and Save treat the copy as VELLAFEN's; without it
        // the copy could never be saved in place.
        var stamped = GeneratedDrawingMarker.Stamp(moved, StampFor(DrawingProvenance.Copied));
        if (stamped is not null)
            return new DrawingEditStart.CopyNotReady(copy.Original, copy.Path, $"it could not be stamped as VELLAFEN's ({stamped})");

        // The title block keeps showing the drawing the copy was made from.
        var notices = new List<string>();
        TitleBlockNumber.ShowOriginal(moved, copy.Original, notices);

        // Save records the ledger entry and, now that the stamp is present, sees the copy as
        // VELLAFEN's; a failure leaves the copy on disk unstamped.
        var saved = Save(swApp, copy.Path);
        return saved.Saved
            ? new DrawingEditStart.Copied(copy.Original, copy.Path, carriesUnsavedChanges) { Notices = [.. saved.Notices, .. notices] }
            : new DrawingEditStart.CopyNotReady(copy.Original, copy.Path, $"its VELLAFEN stamp was not saved ({saved.Reason})");
    }

    /// <summary>
    /// Puts a snapshot back over a drawing VELLAFEN wrote in place. The bytes are first copied to a
    /// staged name beside the drawing and only then moved over it, so a failure leaves the drawing
    /// as it was. The write is then recorded in the ledger. No COM call is made.
    /// </summary>
    public DrawingSaveResult PutBack(DrawingWriteTarget.InPlace target, string snapshotPath)
    {
        ArgumentNullException.ThrowIfNull(target);

        var refusal = ProtectedPathGuard.RefusalForPath(target.Path);
        if (refusal is not null) return DrawingSaveResult.NotAttempted(refusal);

        // The snapshot is copied here first, so the drawing is only ever replaced by a single
        // move.
        var staged = $"{target.Path}.{Guid.NewGuid():N}{StagedExtension}";
        var moved = Moved(snapshotPath, staged, target.Path);
        if (moved is not null)
        {
            // A staged copy that could not be removed is reported along with the failure.
            var remained = Removed(staged);
            // Even when the copy or the move fails, the drawing at the target path has not been
            // replaced.
            return DrawingSaveResult.NotAttempted(remained is null ? moved : moved + "; " + remained);
        }

        // Zero errors and warnings: no SolidWorks save happened, only a file move.
        return LedgeredInPlace(new DrawingSaveResult(true, target.Path, 0, 0, null), target.WrittenAs);
    }

    /// <summary>
    /// Copies the snapshot to the staged name and then moves it over the drawing, replacing it.
    /// </summary>
    private static string? Moved(string snapshotPath, string staged, string drawingPath)
    {
        try
        {
            // overwrite is false so that a name already present fails rather than being clobbered;
            // the GUID makes that unlikely.
            File.Copy(snapshotPath, staged, overwrite: false);
            // The move happens only after the full copy has been written, so the drawing is never
            // seen half-written.
            File.Move(staged, drawingPath, overwrite: true);
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { return $"{error.GetType().Name}: {error.Message}"; }
    }

    /// <summary>
    /// Best-effort cleanup of the staged copy when the move onto the drawing failed; a copy that
    /// could not be removed is reported.
    /// </summary>
    private static string? Removed(string staged)
    {
        try { File.Delete(staged); return null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { return $"the staged copy '{staged}' was left behind ({error.GetType().Name}: {error.Message})"; }
    }

    /// <summary>
    /// Writes a silent copy of the open drawing to a scratch path under the records. It fails if
    /// SolidWorks retargeted the open document to the copy, or if no copy landed.
    /// </summary>
    public SnapshotResult Snapshot(IModelDoc2 open, DrawingWriteTarget.Scratch target)
    {
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(target);

        // Taken before the save so a retargeted window can be detected afterwards.
        var before = open.GetPathName();
        // Unlike Start, a folder that cannot be made throws here instead of being returned as a
        // refusal.
        Directory.CreateDirectory(Path.GetDirectoryName(target.Path) ?? Records.Root);
        // A scratch path lies under Records.Root, so a leftover file there is VELLAFEN's own and is
        // removed before the copy is written.
        if (File.Exists(target.Path)) File.Delete(target.Path);
        int errs = 0, warns = 0;
        var ok = open.Extension.SaveAs(target.Path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
            CopyOptions, null, ref errs, ref warns);

        var after = open.GetPathName();
        // The path comparison ignores case because Windows paths do.
        if (!string.Equals(after, before, StringComparison.OrdinalIgnoreCase))
            return new SnapshotResult(null, $"SaveAs(Silent|Copy) retargeted the open drawing from '{before}' to '{after}', so every later " +
                                                 "operation would write the copy rather than the drawing");
        var landed = File.Exists(target.Path);
        // Both conditions are needed: the return value alone is not believed, and a file that
        // exists alone could be stale.
        if (!(ok && landed))
            return new SnapshotResult(null, $"SaveAs(Silent|Copy) returned {ok} (errors={errs}, warnings={warns}) and the copy {(landed ? "exists" : "does not exist")} at '{target.Path}'");
        return new SnapshotResult(target.Path, null);
    }

    /// <summary>
    /// Saves a drawing VELLAFEN wrote that is open under <paramref name="drawingPath"/>, and records
    /// the save in the ledger. A drawing VELLAFEN did not write is refused.
    /// </summary>
    public DrawingSaveResult Save(ISldWorks swApp, string drawingPath)
    {
        if (swApp is null) return DrawingSaveResult.NotAttempted("no SolidWorks session");
        if (string.IsNullOrWhiteSpace(drawingPath)) return DrawingSaveResult.NotAttempted("no drawing path");

        // A protected path is refused before anything is written.
        var refusal = ProtectedPathGuard.RefusalForPath(drawingPath);
        if (refusal is not null) return DrawingSaveResult.NotAttempted(refusal);
        try
        {
            var doc = OpenDocument.At(swApp, drawingPath);
            if (doc is null) return DrawingSaveResult.NotAttempted($"drawing '{Path.GetFileName(drawingPath)}' is not open");
            var writeInsteadOfSaving = DrawingWriteTarget.InPlace.For(doc);
            // A document that is not VELLAFEN's is never saved, so drawings made by hand stay
            // untouched.
            if (writeInsteadOfSaving is null)
            {
                // When authorship gives no refusal, the document was not VELLAFEN's because it is
                // not a drawing at all.
                var hand = DrawingAuthorship.RefusalForSavingInPlace(doc) ??
                           $"'{Path.GetFileName(drawingPath)}' is open as a model, not as a drawing";
                return DrawingSaveResult.NotAttempted(hand);
            }

            // Save3's return value is not trusted alone: a save counts as failed only when it
            // returned false and the file on disk did not change.
            var previous = File.Exists(drawingPath) ? File.GetLastWriteTimeUtc(drawingPath) : DateTime.MinValue;
            int errs = 0, warns = 0;
            var ok = doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errs, ref warns);
            var now = File.Exists(drawingPath) ? File.GetLastWriteTimeUtc(drawingPath) : DateTime.MinValue;
            // A save that returned false but still changed the file is taken as written and is
            // recorded.
            if (!ok && now <= previous)
                return new DrawingSaveResult(false, null, errs, warns,
                    $"Save3 returned false and the file on disk did not change (errors={errs}, warnings={warns}) " +
                    "— the drawing may be read-only or open elsewhere");

            // The save is recorded as a write in place of the drawing as it stood.
            return LedgeredInPlace(new DrawingSaveResult(true, drawingPath, errs, warns, null),
                writeInsteadOfSaving.WrittenAs);
        }
        catch (Exception ex) { return DrawingSaveResult.NotAttempted($"{ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Writes the drawing open in SolidWorks to <paramref name="exportPath"/> as a PDF, DXF or DWG
    /// copy, chosen by the extension. The save runs silent, and whether it worked is judged by the
    /// file being written, not by the call's return value; the save errors only word the reason.
    /// </summary>
    public static DrawingSaveResult Export(ISldWorks swApp, string? drawingPath, string exportPath)
    {
        if (swApp is null) return DrawingSaveResult.NotAttempted("no SolidWorks session");
        if (string.IsNullOrWhiteSpace(drawingPath)) return DrawingSaveResult.NotAttempted("no drawing path");
        if (string.IsNullOrWhiteSpace(exportPath)) return DrawingSaveResult.NotAttempted("no export path");

        // An export is still a write, so the protected-path stance gates it like a save.
        var refusal = ProtectedPathGuard.RefusalForPath(exportPath);
        if (refusal is not null) return DrawingSaveResult.NotAttempted(refusal);

        // The extension is the format; anything but .pdf, .dxf or .dwg is refused.
        if (SaveExportInputNormalizer.MapExtensionToFormat(Path.GetExtension(exportPath)) is not
                (SaveExportFormat.Pdf or SaveExportFormat.Dxf or SaveExportFormat.Dwg))
            return DrawingSaveResult.NotAttempted(
                $"'{Path.GetFileName(exportPath)}' is not a .pdf, .dxf or .dwg path — the extension chooses the format");

        try
        {
            var doc = OpenDocument.At(swApp, drawingPath);
            if (doc is null) return DrawingSaveResult.NotAttempted($"drawing '{Path.GetFileName(drawingPath)}' is not open");
            if (doc is not IDrawingDoc)
                return DrawingSaveResult.NotAttempted($"'{Path.GetFileName(drawingPath)}' is open as a model, not as a drawing");

            var before = FileWriteCheck.Before(exportPath);

            int errs = 0, warns = 0;
            // The return value is ignored on purpose; only the file written at the path decides
            // the outcome, through Landed.
            doc.Extension.SaveAs(exportPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                                 (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errs, ref warns);

            // The file is what is asked: a copy that did not land is a failure whatever the call said.
            if (!before.Landed())
                return new DrawingSaveResult(false, null, errs, warns,
                    ExportFault(exportPath, SaveExportInputNormalizer.MapExtensionToFormat(Path.GetExtension(exportPath))!.Value, errs, new FileInfo(exportPath)));

            return new DrawingSaveResult(true, exportPath, errs, warns, null);
        }
        catch (Exception ex) { return DrawingSaveResult.NotAttempted($"{ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Why SolidWorks did not write the copy, worded from what can be seen: the save errors first,
    /// then the folder, then what was left at the path.
    /// </summary>
    private static string ExportFault(string exportPath, SaveExportFormat format, int errs, FileInfo written)
    {
        var name = Path.GetFileName(exportPath);

        // The checks run in order and the first match wins: read-only, then locked, then a refused
        // format, then folder checks.
        if ((errs & (int)swFileSaveError_e.swReadOnlySaveError) != 0)
            return $"the drawing is open read-only, so SolidWorks would not write '{name}'";
        if ((errs & (int)swFileSaveError_e.swFileLockError) != 0)
            return $"'{name}' is locked by another process — close it and export again";
        if ((errs & FormatRefusedMask) != 0)
            return $"SolidWorks refused the {SaveExportInputNormalizer.DescribeFormat(format)} format for this drawing";

        var folder = Path.GetDirectoryName(Path.GetFullPath(exportPath)) ?? string.Empty;
        if (!Directory.Exists(folder)) return $"the folder '{folder}' does not exist";
        // Probes the folder with a real write, so that a folder the process can write in points to
        // SolidWorks as the one refusing.
        if (!FolderTakesAWrite(folder)) return $"the folder '{folder}' is not writable";
        // A zero-length file is checked before the general existing-file case so that it gets its
        // own, more specific reason.
        if (written.Exists && written.Length == 0)
            return $"SolidWorks wrote '{name}' as a 0-byte file";
        if (written.Exists)
            return $"SolidWorks did not rewrite '{name}'; the file already in that folder is unchanged " +
                   $"({SaveExportInputNormalizer.DescribeSaveErrors(errs)})";

        return $"SolidWorks did not write '{name}' ({SaveExportInputNormalizer.DescribeSaveErrors(errs)})";
    }

    /// <summary>Whether the process itself can write in the folder, so a refused save is SolidWorks's refusal.</summary>
    private static bool FolderTakesAWrite(string folder)
    {
        // The random name keeps the probe from hitting an existing file; it is deleted right after
        // it is created.
        var probe = Path.Combine(folder, $"{Guid.NewGuid():N}.vellafen-write-probe");
        try
        {
            using (File.Create(probe)) { }
            File.Delete(probe);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        { return false; }
    }

    /// <summary>
    /// Records a delivered drawing as a drawing of its model, with the drawings passed over and the
    /// one replaced. A drawing that was not saved is returned as it is.
    /// </summary>
    private DrawingSaveResult Delivered(DrawingSaveResult saved, DrawingWriteTarget.Generated target,
                                        List<KeptDrawing> kept, ProvenDrawing? replaced) =>
        saved.Saved
            ? Ledgered(saved, Written.DrawingOf(target.ModelPath)) with { PassedOver = kept, Replaced = replaced }
            : saved;

    /// <summary>
    /// A drawing landing at its own proven path replaces it — but only when that file is actually
    /// there to replace.
    /// </summary>
    private static bool ReplacesItsOwnDrawing(DrawingWriteTarget.Generated landing) =>
        landing.Replacing is not null && File.Exists(landing.Path);

    /// <summary>
    /// Saves the built drawing into a claimed name; if the save fails the claim is released, and a
    /// failure to release it is added to the reason.
    /// </summary>
    private static DrawingSaveResult SavedInto(IModelDoc2 built, DrawingNameClaim claim)
    {
        var saved = SavedAs(built, claim.Path);
        if (saved.Saved) return saved;
        var released = claim.Released();
        return released is null ? saved : saved with { Reason = saved.Reason + "; " + released };
    }

    /// <summary>
    /// Records what was just saved in the ledger. A write that could not be recorded is reported on
    /// the result rather than thrown, because the drawing itself was saved.
    /// </summary>
    private DrawingSaveResult Ledgered(DrawingSaveResult saved, Written what)
    {
        var path = saved.Path;
        // A failed save has a null path and is never recorded.
        if (path is null) return saved;
        var unrecorded = DrawingWriteLedger.Record(Records, path, what, DateTimeOffset.UtcNow, _version);
        return unrecorded is null ? saved : saved with { Unrecorded = unrecorded };
    }

    /// <summary>
    /// <see cref="Ledgered"/>, for a drawing written over its own file: it is recorded as the kind
    /// of write the ledger gives for a save in place.
    /// </summary>
    private DrawingSaveResult LedgeredInPlace(DrawingSaveResult saved, WrittenAs writtenAs)
    {
        var path = saved.Path;
        if (path is null) return saved;
        var what = DrawingWriteLedger.SavedInPlace(Records, path, writtenAs);
        // A null kind from SavedInPlace means the save is not recorded, and the result comes back
        // without an Unrecorded notice.
        return what is null ? saved : Ledgered(saved, what);
    }

    /// <summary>
    /// Advances past slots holding drawings to keep, and records why each of them was kept.
    /// </summary>
    private DrawingWriteTarget.Generated? Landing(ISldWorks swApp, IModelDoc2 built,
                                                  DrawingWriteTarget.Generated? target,
                                                  List<KeptDrawing> kept)
    {
        var landing = target;
        // Each kept slot advances to Next; a null from Next ends the walk and means every name is
        // used.
        while (landing is not null && WhyKeptAtWrite(swApp, built, landing) is { } why)
        {
            kept.Add(new KeptDrawing(landing.Path, why));
            landing = landing.Next();
        }

        return landing;
    }

    /// <summary>
    /// Why the drawing in this slot will not be written over, judged at the moment of the write: a
    /// document open there with unsaved changes is kept; an empty slot is free; a slot holding the
    /// drawing this build proved, still matching the ledger, is replaced; anything else is judged
    /// by the slot rules.
    /// </summary>
    private WhyKept? WhyKeptAtWrite(ISldWorks swApp, IModelDoc2 built, DrawingWriteTarget.Generated slot)
    {
        var open = OpenElsewhere(swApp, built, slot.Path);
        // Unsaved work at a slot is kept even when the slot's file is missing, so an unsaved new
        // document is never written over.
        if (open is not null && WorkNotOnDisk.In(open)) return WhyKept.OpenWithUnsavedChanges;
        if (!File.Exists(slot.Path)) return null;

        var proven = slot.Replacing;
        if (proven is not null)
        {
            var ledger = DrawingWriteLedger.Proven(Records, slot.Path);
            // Replacement needs the ledger hash to match the proven hash; a file rewritten since
            // it was proven falls through to the slot rules.
            if (ledger is not null && string.Equals(ledger.Sha256, proven.Sha256, StringComparison.OrdinalIgnoreCase)) return null;
        }
        return GeneratedDrawingSlots.WhyNotReplaced(Records, slot.Path, slot.ModelPath);
    }

    /// <summary>
    /// A document open at the path about to be written is closed first — and if it cannot be closed
    /// the refusal says so, because nothing was written and the document stays open.
    /// </summary>
    private static string? ClosedWhereItLands(ISldWorks swApp, IModelDoc2 built, string path)
    {
        var open = OpenElsewhere(swApp, built, path);
        if (open is null) return null;

        OpenDocument.Close(swApp, open);

        // Checked again after Close, because closing can be declined and the document left open.
        return OpenElsewhere(swApp, built, path) is null
            ? null
            : $"'{Path.GetFileName(path)}' is open in SolidWorks and could not be closed, so nothing was written over it";
    }

    /// <summary>
    /// A document open at the path that is not the drawing being built.
    /// </summary>
    private static IModelDoc2? OpenElsewhere(ISldWorks swApp, IModelDoc2 built, string path)
    {
        var open = OpenDocument.At(swApp, path);
        // The built drawing itself is not counted as open elsewhere, so it never blocks its own
        // save.
        return open is null || ReferenceEquals(open, built) ? null : open;
    }

    private static DrawingSaveResult SavedAs(IModelDoc2 doc, string path)
    {
        // Checked here too, so every path that reaches SavedAs goes through the guard, including
        // Start.
        var refusal = ProtectedPathGuard.RefusalForPath(path);
        if (refusal is not null) return DrawingSaveResult.NotAttempted(refusal);
        try
        {
            // A save reported as successful still has to have written the file.
            var before = FileWriteCheck.Before(path);
            int errs = 0, warns = 0;
            // Silent without Copy: the built document moves onto the path it was saved to.
            if (!doc.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errs, ref warns))
                return new DrawingSaveResult(false, null, errs, warns, SaveExportInputNormalizer.DescribeSaveErrors(errs));

            return before.Landed()
                ? new DrawingSaveResult(true, path, errs, warns, null)
                : new DrawingSaveResult(false, null, errs, warns,
                    $"SolidWorks reported '{Path.GetFileName(path)}' saved, but nothing was written there");
        }
        catch (Exception ex) { return DrawingSaveResult.NotAttempted($"{ex.GetType().Name}: {ex.Message}"); }
    }
}
