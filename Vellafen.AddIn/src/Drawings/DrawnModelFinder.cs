using System.Collections.Concurrent;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Finds, on this computer, the model a reference drawing was drawn from: the replica store's copy first, else the
/// model an earlier-read reference record names. A model file that no longer exists, is not a model, or was reported
/// as one that cannot be typed is never returned.
/// </summary>
internal sealed class DrawnModelFinder
{
    /// <summary>
    /// Downloaded records go under a fresh subfolder of this transient folder and are deleted after
    /// reading.
    /// </summary>
    private const string RecordsFolder = "reference-records";

    // The format of the per-read folder name.
    private const string FolderNameFormat = "N";

    /// <summary>A read reference record: its fingerprint and the model it names, if any.</summary>
    private sealed record RecordedModel(string Fingerprint, string? ModelPath)
    {
        /// <summary>
        /// Stored in place of a record that could not be read, so ReadRecordsAsync sees its id and
        /// does not download it again.
        /// </summary>
        public static readonly RecordedModel Unreadable = new(string.Empty, null);
    }

    /// <summary>Every reference record read so far, by artifact id; an unreadable one is kept so it is not read again.</summary>
    private static readonly ConcurrentDictionary<string, RecordedModel> ReadRecords = new(StringComparer.Ordinal);

    /// <summary>Models reported this session as ones that cannot be typed, by path and file state: asking again answers the same.</summary>
    private static readonly ConcurrentDictionary<string, bool> CouldNotType = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The replica store's model path, by standard and fingerprint.</summary>
    private static readonly ConcurrentDictionary<string, string> ReplicatedModels = new(StringComparer.Ordinal);

    private readonly IReferenceTypingClient _client;
    private readonly ReplicaStore _replicas;

    public DrawnModelFinder(IReferenceTypingClient client, ReplicaStore replicas)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _replicas = replicas ?? throw new ArgumentNullException(nameof(replicas));
    }

    /// <summary>
    /// The model the reference was drawn from, on THIS computer, without downloading anything: the replica's
    /// recorded source, else a record read earlier on this machine.
    /// </summary>
    public string? OnThisComputer(string standardId, ListedArtifact reference)
    {
        // The replica's path is preferred over a record's; either way the result must still pass
        // Existing.
        return Existing(Replicated(standardId, reference) ?? Recorded(reference));
    }

    /// <summary>
    /// Every untyped reference's model on this computer. When a replica is missing for any of them, the listed
    /// reference records are read once first.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string?>> FindAsync(
        string standardId, IReadOnlyList<ListedArtifact> untyped, IReadOnlyList<ListedArtifact> listed, CancellationToken ct)
    {
        // First pass checks replicas only; records are downloaded only when at least one reference
        // has no replica.
        var found = untyped.ToDictionary(r => r.ArtifactId, r => Replicated(standardId, r), StringComparer.Ordinal);
        if (found.Values.Any(path => path is null))
            await ReadRecordsAsync(standardId, listed, ct).ConfigureAwait(false);

        // Recorded is called after the download, so records read just now are included.
        return untyped.ToDictionary(r => r.ArtifactId, r => Existing(found[r.ArtifactId] ?? Recorded(r)), StringComparer.Ordinal);
    }

    private string? Replicated(string standardId, ListedArtifact reference)
    {
        var fingerprint = reference.Fingerprint;
        if (string.IsNullOrEmpty(fingerprint))
            return null;

        // Keyed by standard and fingerprint, since the same fingerprint can have a different
        // replica under another standard.
        var key = standardId + "|" + fingerprint;
        if (ReplicatedModels.TryGetValue(key, out var memoised))
            return memoised;

        var drawn = _replicas.DrawnModelOf(standardId, fingerprint);
        foreach (var unreadable in drawn.Unreadable)
            Logger.Warn($"[Drawings] the stored copy of '{reference.DisplayName}' could not be read: {unreadable}");

        // Only a found path is remembered.
        var path = drawn.Path;
        // Only a found path is cached, so a miss is asked of the store again on the next call.
        if (path is not null)
            ReplicatedModels[key] = path;
        return drawn.Path;
    }

    private static string? Recorded(ListedArtifact reference)
    {
        var fingerprint = reference.Fingerprint;
        if (string.IsNullOrEmpty(fingerprint))
            return null;

        return ReadRecords.Values
            .Where(record => DrawingFingerprintKey.Matches(record.Fingerprint, fingerprint))
            .Select(record => record.ModelPath)
            .FirstOrDefault(path => path is not null);
    }

    /// <summary>
    /// Records that a model path cannot be typed on this computer, so it is not returned again while the file stays
    /// as it is.
    /// </summary>
    public static void CouldNotTypeIt(string modelPath)
    {
        // The key includes the write time, so a later save of the same file makes it eligible
        // again.
        CouldNotType[ModelKey(modelPath)] = true;
    }

    /// <summary>The file when it is still a model that exists and has not been reported as one that cannot be typed.</summary>
    private static string? Existing(string? modelPath)
    {
        // The name check runs before the file system is touched, and the could-not-type check runs
        // last.
        if (modelPath is null || !ModelFileNames.IsModel(Path.GetFileName(modelPath)) || !File.Exists(modelPath)
            || CouldNotType.ContainsKey(ModelKey(modelPath)))
            return null;

        return modelPath;
    }

    /// <summary>A file as it stands: the same file with a newer stamp is a model somebody wrote since.</summary>
    private static string ModelKey(string modelPath)
    {
        var file = new FileInfo(modelPath);
        // A missing file keys with zero ticks, so it gets a different key from any existing
        // version.
        return $"{file.FullName}|{(file.Exists ? file.LastWriteTimeUtc.Ticks : 0)}";
    }

    private async Task ReadRecordsAsync(string standardId, IReadOnlyList<ListedArtifact> listed, CancellationToken ct)
    {
        // At most 30 unread records are downloaded per call; the rest are picked up on later
        // calls.
        var untyped = listed.Where(artifact => artifact.ArtifactType == "reference_record"
                                               && !ReadRecords.ContainsKey(artifact.ArtifactId)).Take(30).ToList();
        if (untyped.Count == 0)
            return;

        // A new folder per read keeps concurrent reads from sharing or deleting each other's
        // files.
        var directory = Path.Combine(VellafenFolders.Current.Transient(RecordsFolder), Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var record in untyped)
            {
                var path = await _client.DownloadArtifactAsync(standardId, record.ArtifactId, record.FileName, directory, ct)
                    .ConfigureAwait(false);
                // A failed download is not recorded, so that record is tried again on a later
                // call.
                if (path is not null)
                    ReadRecords[record.ArtifactId] = ModelOfRecord(path, record.FileName) ?? RecordedModel.Unreadable;
            }
        }
        finally
        {
            // Runs even when the download is cancelled or throws, so partial downloads do not stay
            // behind.
            Remove(directory);
        }
    }

    /// <summary>The model and fingerprint a stored record names, or null when the record cannot be read back.</summary>
    private static RecordedModel? ModelOfRecord(string path, string fileName)
    {
        try
        {
            var record = ReferenceRecordFiles.Deserialize(File.ReadAllText(path));
            // A record with no document names no model but still keeps its fingerprint.
            return new RecordedModel(record.Fingerprint, record.Document is { } document
                ? ReplicaIdentity.DrawnModelPathOf(document) : null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException)
        {
            Logger.Warn($"[Drawings] the stored reference record '{fileName}' could not be read: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Deletion failure only logs, so cleanup never fails the lookup.
    /// </summary>
    private static void Remove(string directory)
    {
        if (!Directory.Exists(directory)) return;
        try
        { Directory.Delete(directory, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Logger.Warn($"[Drawings] the reference records read to find their models were not removed: {e.Message}");
        }
    }
}
