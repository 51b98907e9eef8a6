using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Reads the references of a standard that were learned before their
/// reading was stored, once a model is stored with them or found on
/// this computer.
///
/// A reference that still has no model stays exactly what it was: there
/// was no failure and nothing lost, and a later learn reads it.
/// </summary>
internal sealed class EarlierReferenceReading
{
    /// <summary>
    /// The transient folder the references being read are fetched into.
    /// </summary>
    private const string Folder = "earlier-references";
    private const string FolderNameFormat = "N";

    private readonly IReferenceTypingClient _stored;
    private readonly ReferencePatternLearner _learner;
    private readonly DrawnModelFinder _models;

    public EarlierReferenceReading(
        IReferenceTypingClient stored,
        ReferencePatternLearner learner,
        DrawnModelFinder models)
    {
        _stored = stored ?? throw new ArgumentNullException(nameof(stored));
        _learner = learner ?? throw new ArgumentNullException(nameof(learner));
        _models = models ?? throw new ArgumentNullException(nameof(models));
    }

    /// <summary>
    /// Reads the drawings of a standard that were learned before their
    /// reading was stored.
    ///
    /// The standard's stored artifacts are listed once; a drawing is read
    /// only when a model is stored with it or found on this computer.
    /// Each one is fetched, its fingerprint checked against the one that
    /// was recorded, and then read into a record bundle.
    ///
    /// Nothing is read while SOLIDWORKS is not answering; when the
    /// listing fails, nothing is read either, and a later learn tries
    /// again.
    /// </summary>
    public async Task<IReadOnlyList<ReferenceRecordBundle>> ReadAsync(
        string standardId,
        CompanyDrawingStandard standard,
        LearnProgress progress,
        CancellationToken ct)
    {
        if (SolidWorksComHealth.IsSuspect)
        {
            Logger.Warn(
                $"[RefLearn] the references of '{standardId}' learned earlier are left for a later learn: "
                + $"SOLIDWORKS stopped answering in this one ({SolidWorksComHealth.SuspectReason})");
            // The caller takes an empty list as "nothing to read now", the same as when nothing
            // waits, so a suspect session costs nothing but a later learn.
            return Array.Empty<ReferenceRecordBundle>();
        }

        var listed = await ListedAsync(standardId, ct).ConfigureAwait(false);
        if (listed is null)
            return Array.Empty<ReferenceRecordBundle>();

        // Only the count is kept here; the same filter runs again inside ReadInTheNextLearn, so
        // the log can tell how many wait apart from how many are read.
        var settled = EarlierReferences.WithoutAStoredReading(listed, standard).Count;
        if (settled == 0)
            return Array.Empty<ReferenceRecordBundle>();

        // The local lookup is asked only for drawings with no model stored beside them, so a
        // drawing with stored models never touches this computer's files.
        var waiting = EarlierReferences.ReadInTheNextLearn(
            listed,
            standard,
            drawing => _models.OnThisComputer(standardId, drawing));

        Logger.Info(
            $"[RefLearn] {settled} reference(s) of '{standardId}' were learned before their reading was stored; this learn "
            + $"reads the {waiting.Count} whose model is stored with them or on this computer, and the rest wait until it is");

        var read = new List<ReferenceRecordBundle>();
        try
        {
            // Bundles are added to the shared list as each one is read, so a cancellation part way
            // still knows which work directories to remove.
            await ReadEachAsync(standardId, waiting, read, progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The learn stops, and a later one reads the rest; what was
            // assembled here is not used, and its work directories are
            // removed with it.
            foreach (var readOne in read)
            {
                // Each bundle's record sits in its own work directory, so the directory of the
                // record path is the whole of what that bundle left on disk.
                ReferencePatternLearner.DeleteWorkDirectory(
                    Path.GetDirectoryName(readOne.RecordPath));
            }

            // Rethrown after the cleanup so the learn itself sees the cancellation; nothing read
            // in this pass is returned.
            throw;
        }

        Logger.Info(
            $"[RefLearn] {read.Count} of {waiting.Count} reference(s) learned earlier were read; "
            + $"{waiting.Count - read.Count} wait for a later learn");
        return read;
    }

    private async Task ReadEachAsync(
        string standardId,
        IReadOnlyList<EarlierReference> waiting,
        List<ReferenceRecordBundle> read,
        LearnProgress progress,
        CancellationToken ct)
    {
        foreach (var earlier in waiting)
        {
            // Checked before each reference so a cancellation is not swallowed by the
            // per-reference catch of transient errors in ReadOneAsync.
            ct.ThrowIfCancellationRequested();

            progress.Report(new LearnStep.Reading(
                earlier.Drawing.DisplayName, earlier.Drawing.FileName));

            try
            {
                var bundle = await ReadOneAsync(standardId, earlier, ct).ConfigureAwait(false);
                if (bundle is not null)
                    read.Add(bundle);
            }
            catch (SolidWorksStopException ex)
            {
                // The references read so far stay, and the rest wait for
                // a later learn.
                Logger.Warn(
                    $"[RefLearn] the references learned earlier are left for a later learn: {ex.Message}");
                // Once SOLIDWORKS stops, no further reference is tried in this learn; the bundles
                // already in the list are still returned.
                return;
            }
        }
    }

    /// <summary>
    /// The standard's stored references, or null when they cannot be
    /// listed because of a transient error.
    /// </summary>
    private async Task<IReadOnlyList<ListedArtifact>?> ListedAsync(
        string standardId,
        CancellationToken ct)
    {
        try
        {
            return await _stored
                .ListArtifactsAsync(standardId, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (Unreachable(ex, ct))
        {
            Logger.Warn(
                $"[RefLearn] the stored references of '{standardId}' could not be listed, so none learned earlier is read: "
                + $"{ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Fetches, verifies and reads one earlier-learned reference.
    ///
    /// The copy that comes back is the reference's own if its
    /// fingerprint matches the recorded one. A reference that cannot be
    /// fetched, whose copy is not its own, or that the learner cannot
    /// read yields no bundle; the fetched copies are removed either way.
    /// </summary>
    private async Task<ReferenceRecordBundle?> ReadOneAsync(
        string standardId,
        EarlierReference earlier,
        CancellationToken ct)
    {
        var reference = earlier.Drawing;

        // A fresh folder per reference keeps the copies of two references with the same file name
        // from overwriting each other, and lets the finally block remove exactly this reference's
        // copies.
        var directory = Path.Combine(
            VellafenFolders.Current.Transient(Folder),
            Guid.NewGuid().ToString(FolderNameFormat));

        try
        {
            var pair = await DownloadedAsync(
                    standardId, earlier, directory, ct)
                .ConfigureAwait(false);

            if (pair?.DrawingPath is not { } drawingCopy)
            {
                Logger.Warn(
                    $"[RefLearn] the stored copy of '{reference.DisplayName}' could not be fetched, so it is not read");
                return null;
            }

            // The copy must be the one that was uploaded: its own reading
            // has to match the recorded fingerprint.
            var fetched = DrawingFingerprint.FromFile(drawingCopy);
            // A stored copy that differs from the recorded fingerprint yields no bundle, so a
            // record is never written for a drawing other than the one the standard learned.
            if (!DrawingFingerprintKey.Matches(fetched, reference.Fingerprint))
            {
                Logger.Warn(
                    $"[RefLearn] the stored copy of '{reference.DisplayName}' is not the drawing that was learned, so it is not read");
                return null;
            }

            var refusals = new List<string>();
            var bundle = _learner.CaptureRecordOnly(
                pair, fetched, refusals,
                ReferenceRecordUse.UploadedOnceItsModelIsFound);

            // When the learner refuses, its reasons are joined with "; "; an empty refusal list
            // yields an empty reason.
            Logger.Info(bundle is null
                ? $"[RefLearn] '{reference.DisplayName}' still has no stored reading: {string.Join("; ", refusals)}"
                : $"[RefLearn] '{reference.DisplayName}' was read for its stored reading");
            return bundle;
        }
        catch (Exception ex) when (Unreachable(ex, ct))
        {
            Logger.Warn(
                $"[RefLearn] '{reference.DisplayName}' could not be fetched to be read: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
        finally
        {
            // Runs on success, on a null result and on any exception, cancellation included.
            Remove(directory);
        }
    }

    /// <summary>
    /// Fetches the drawing of one offered reference and the models stored
    /// with it into <paramref name="directory"/>, and pairs them. What a
    /// download fails to fetch is left out. The model falls back to the
    /// one found on this computer; a pair that still has no model is not
    /// returned.
    /// </summary>
    private async Task<ReferencePatternLearner.ReferencePair?> DownloadedAsync(
        string standardId,
        EarlierReference earlier,
        string directory,
        CancellationToken ct)
    {
        // The drawing's file name without extension is given to every fetched copy as its pair
        // key, so the drawing and its models fall into one pair.
        var pairKey = Path.GetFileNameWithoutExtension(earlier.Drawing.FileName);

        var copies = new List<StoredReference>();
        // The drawing is fetched first, then each stored model; a download that returns null is
        // skipped, not retried.
        foreach (var file in new[] { earlier.Drawing }.Concat(earlier.StoredModels))
        {
            var fetched = await _stored
                .DownloadArtifactAsync(
                    standardId,
                    file.ArtifactId,
                    file.FileName,
                    directory,
                    ct)
                .ConfigureAwait(false);

            if (fetched is not null)
            {
                copies.Add(new StoredReference(
                    file.ArtifactId,
                    fetched,
                    file.ArtifactId) { PairKeys = new[] { pairKey } });
            }
        }

        var pairs = ReferencePatternLearner.PairFiles(
            StoredReference.PackageOf(
                copies, standardId, LearnTerms.AsPicked));

        // Only the pair learned as the active preference is read; when PairFiles yields none,
        // nothing is returned.
        var pair = pairs.FirstOrDefault(p => p.Learning
            == global::Vellafen.Shared.DrawingReferenceLearning.ActivePreference);

        if (pair is null)
            return null;

        // A model fetched with the drawing wins; the local path is used only when no stored model
        // came back.
        pair.ModelPath ??= earlier.ModelOnThisComputer;
        return pair.ModelPath is null ? null : pair;
    }

    private static void Remove(string directory)
    {
        if (!Directory.Exists(directory))
            return;

        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn(
                $"[RefLearn] the copies fetched to read references learned earlier were not removed: {ex.Message}");
        }
    }

    private static bool Unreachable(Exception ex, CancellationToken ct)
    {
        // Network, file and access errors and a cancellation that ct did not ask for are treated
        // as transient; anything else propagates.
        return ex is HttpRequestException
            or IOException
            or UnauthorizedAccessException
            || (ex is OperationCanceledException && !ct.IsCancellationRequested);
    }
}
