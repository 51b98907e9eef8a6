using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The company's own stored references, read from the account before the copy already held in the cache.
/// An account that cannot be reached costs a warning in the log, and the cache answers instead.
/// </summary>
internal sealed class ReferenceRecordStore
{
    /// <summary>
    /// The planners' time allowance for this work; nothing in this class reads it.
    /// </summary>
    public static readonly TimeSpan PlanningBudget = TimeSpan.FromSeconds(20);

    private readonly IReferenceTypingClient _artifacts;
    private readonly ReferenceRecordCache _cache;

    /// <summary>
    /// The path of the company's record for each drawing already found here, by {standard}|{fingerprint} — kept with the standard so a record found
    /// for one standard is never resolved against another's.
    ///
    /// A <i>miss</i> is not held. The next use asks again.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _found = new(StringComparer.Ordinal);

    /// <summary>
    /// Both dependencies are required; a null one fails here rather than at the first fetch.
    /// </summary>
    public ReferenceRecordStore(IReferenceTypingClient artifacts, ReferenceRecordCache cache)
    {
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    /// <summary>
    /// The held record for a drawing, with every sheet format it names brought into the cache — from the cache alone when the account cannot be listed,
    /// <c>null</c> when the account has no record for it.
    /// </summary>
    public async Task<HeldRecord> HeldAsync(string standardId, string fingerprint, string? referenceFile, CancellationToken ct)
    {
        // A null list means the account could not be reached, which is different from an empty
        // list that holds no record.
        var listed = await ListAsync(standardId, ct).ConfigureAwait(false);
        if (listed == null)
        {
            // When offline, the cache's copy answers, and no formats are fetched for it.
            return _cache.Held(fingerprint);
        }

        var found = await RecordAsync(standardId, fingerprint, referenceFile, listed, ct).ConfigureAwait(false);
        if (found == null)
        {
            // The account was reached and has no record, so a stale cached copy is not used.
            return null;
        }

        // Get them all here, rather than stopping at the first: a format the cache already holds is not downloaded again.
        foreach (var format in found.Record.SheetFormats.Where(asset => _cache.Find(asset.Sha256, asset.FileName) == null))
        {
            // A format that cannot be fetched is skipped quietly; the record is still returned,
            // and that format is missing from the cache.
            await FirstAsync(standardId, listed, artifact => IsTheFormat(artifact, format), static _ => true, static path => path, ct).ConfigureAwait(false);
        }

        return _cache.Holding(found.Record, found.Path);
    }

    /// <summary>
    /// The stored record for a drawing: the one already found, else the account's, else the cache's copy when the account cannot be reached.
    /// </summary>
    public async Task<Vellafen.Drawings.Contracts.Ddm.ReferenceRecord?> RecordAsync(
        string standardId, string fingerprint, string? referenceFile, CancellationToken ct)
    {
        // A remembered path counts only while the cache still has a readable record there;
        // otherwise the account is asked again.
        if (_found.TryGetValue(Key(standardId, fingerprint), out var path)
            && _cache.RecordAt(path) is { } cached)
        {
            return cached;
        }

        var listed = await ListAsync(standardId, ct).ConfigureAwait(false);
        if (listed != null)
        {
            // A null here is the account's answer that it has no record; the cache is not asked in
            // that case.
            return (await RecordAsync(standardId, fingerprint, referenceFile, listed, ct).ConfigureAwait(false))?.Record;
        }

        // Unreachable, but the file may already be here, so the copy in the cache is what answers.
        return _cache.Held(fingerprint)?.Record;
    }

    /// <summary>
    /// The first eligible artifact whose bytes <c>read</c> accepts, the likeliest ones tried first.
    /// </summary>
    public async Task<T?> FirstAsync<T>(
        string standardId, Func<ListedArtifact, bool> eligible, Func<ListedArtifact, bool> likeliest,
        Func<string, T?> read, CancellationToken ct) where T : class
    {
        var listed = await ListAsync(standardId, ct).ConfigureAwait(false);
        return listed == null ? null : await FirstAsync(standardId, listed, eligible, likeliest, read, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The bytes of a sheet capture the record names, matched by its file name.
    /// </summary>
    public Task<byte[]?> RenderAsync(string standardId, Vellafen.Drawings.Contracts.Ddm.ReferenceRecordAsset render, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(render, nameof(render));
        return FirstAsync(standardId, artifact => artifact.ArtifactType == "sheet_capture"
            && string.Equals(artifact.FileName, render.FileName, StringComparison.OrdinalIgnoreCase),
            _ => true, File.ReadAllBytes, ct);
    }

    /// <summary>
    /// Finds a record by its fingerprint. A file named after the reference is tried first, but only
    /// a matching fingerprint is accepted.
    /// </summary>
    private async Task<ReferenceRecordStore.Recorded?> RecordAsync(
        string standardId, string fingerprint, string? referenceFile,
        IReadOnlyList<ListedArtifact> listed, CancellationToken ct)
    {
        // Only the file name without its extension is used, so "C:\a\Part.SLDDRW" is looked up as
        // the record name built from "Part".
        var named = referenceFile == null ? null : ReferenceRecordFiles.RecordFileName(Path.GetFileNameWithoutExtension(referenceFile));

        {
            var found = await FirstAsync(standardId, listed,
                artifact => artifact.ArtifactType == "reference_record",
                artifact => named != null && string.Equals(artifact.FileName, named, StringComparison.OrdinalIgnoreCase),
                path =>
                {
                    var record = _cache.RecordAt(path);
                    return record == null || !DrawingFingerprintKey.Matches(record.Fingerprint, fingerprint) ? null : new ReferenceRecordStore.Recorded(record, path);
                }, ct).ConfigureAwait(false);

            if (found != null)
            {
                // Only hits are remembered; a miss is never stored here.
                _found[Key(standardId, fingerprint)] = found.Path;
            }
            return found;
        }
    }

    /// <summary>
    /// The first eligible artifact whose bytes the read accepts — eligibility narrows the set to the kind, <c>read</c> decides per file.
    /// </summary>
    private async Task<T?> FirstAsync<T>(
        string standardId, IReadOnlyList<ListedArtifact> listed,
        Func<ListedArtifact, bool> eligible, Func<ListedArtifact, bool> likeliest, Func<string, T?> read, CancellationToken ct) where T : class
    {
        // This computer's own copy before any download.
        foreach (var artifact in listed.Where(eligible).OrderBy(artifact => likeliest(artifact) ? 0 : 1))
        {
            var path = _cache.Find(artifact.Fingerprint, artifact.FileName)
                ?? await DownloadAsync(standardId, artifact, ct).ConfigureAwait(false);
            // A file that is present but that read rejects, by returning null, moves the loop on
            // to the next artifact instead of ending it.
            if (path != null && Opened(path, read, ct) is { } data)
            {
                return data;
            }
        }
        return null;
    }

    private static T? Opened<T>(string path, Func<string, T?> read, CancellationToken ct) where T : class
    {
        try
        {
            // Only read failures counted as unreachable are swallowed; any other exception, such
            // as a parse error thrown by read, reaches the caller.
            return read(path);
        }
        catch (Exception ex) when (Unreachable(ex, ct))
        {
            Logger.Warn($"[ReferenceRecords] '{Path.GetFileName(path)}' could not be opened: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private async Task<IReadOnlyList<ListedArtifact>?> ListAsync(string standardId, CancellationToken ct)
    {
        try
        {
            return await _artifacts.ListArtifactsAsync(standardId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (Unreachable(ex, ct))
        {
            Logger.Warn($"[ReferenceRecords] the stored references of '{standardId}' could not be listed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private async Task<string?> DownloadAsync(string standardId, ListedArtifact artifact, CancellationToken ct)
    {
        // A fresh incoming folder is used for each download, and it is always discarded in the
        // finally block, whether the download succeeds or fails.
        var incoming = _cache.Incoming();
        try
        {
            // Into a folder of its own, which is removed afterwards; the cache keeps the file under its own name.
            var downloaded = await _artifacts.DownloadArtifactAsync(standardId, artifact.ArtifactId, artifact.FileName, incoming, ct).ConfigureAwait(false);
            // The artifact's fingerprint is the key the cache keeps the file under, and the same
            // key Find uses at line 150.
            return downloaded == null ? null : _cache.Keep(downloaded, artifact.FileName, artifact.Fingerprint);
        }
        catch (Exception ex) when (Unreachable(ex, ct))
        {
            Logger.Warn($"[ReferenceRecords] '{artifact.FileName}' could not be fetched: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
        finally
        {
            Discard(incoming);
        }
    }

    private static bool IsTheFormat(ListedArtifact artifact, Vellafen.Drawings.Contracts.Ddm.ReferenceRecordAsset format) =>
        // The sha256 is the identity, and the file name the fallback.
        artifact.ArtifactType == "sheet_format"
        && (DrawingFingerprintKey.Matches(artifact.Fingerprint, format.Sha256)
            || string.Equals(artifact.FileName, format.FileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Failing to remove the folder only logs a warning, so cleanup never hides the download's own
    /// result.
    /// </summary>
    private static void Discard(string incoming)
    {
        try
        {
            if (Directory.Exists(incoming))
            {
                Directory.Delete(incoming, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn($"[ReferenceRecords] the download folder '{incoming}' could not be removed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private sealed record Recorded(Vellafen.Drawings.Contracts.Ddm.ReferenceRecord Record, string Path);

    /// <summary>
    /// The fingerprint is normalised through Bare, so different spellings of the same fingerprint
    /// share one key under each standard.
    /// </summary>
    private static string Key(string standardId, string fingerprint) => standardId + '|' + DrawingFingerprintKey.Bare(fingerprint);

    private static bool Unreachable(Exception ex, CancellationToken ct) =>
        // A request that fails, a file the drive will not take, or a timeout that is not the caller's own cancellation.
        ex is HttpRequestException or IOException or UnauthorizedAccessException
        || ex is OperationCanceledException && !ct.IsCancellationRequested;
}
