using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Process-wide warm-start store for entity aliases. Solves the cold-start regression where every new
/// SolidWorks session begins with empty entity memory and the LLM has to rediscover names already known.
/// Snapshot is per-doc, keyed by SHA-256 of the canonicalized doc path, persisted as JSON in the
/// entity-cache folder. On session start the snapshot is restored into the in-memory aliasing layer;
/// on session teardown the live state is written back. Snapshots older than 30 days or unreadable
/// are pruned lazily.
///
/// Trust model: this store caches *aliases only* (e.g. "face1" -> "Face&lt;12&gt;") — never the actual
/// geometry. Restoring an alias is safe even when the underlying entity later disappears; downstream
/// entity resolution already validates aliases against the live model and falls back to fresh
/// discovery when one goes missing.
/// </summary>
public sealed class CrossSessionEntityStore : IEntityStore
{
    /// <summary>
    /// The folder name is passed here as a literal as well as held in CacheSubfolder; the two must
    /// stay the same.
    /// </summary>
    public static readonly CrossSessionEntityStore Instance = new(
        CacheFileIo.VellafenCacheDir("entity-cache"));

    private const int MaxSnapshotAgeDays = 30;
    private const int MaxPersistedEntities = 512;
    private const string CacheSubfolder = "entity-cache";

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _cacheDir;

    internal CrossSessionEntityStore(string cacheDir)
    {
        _cacheDir = cacheDir;
    }

    public Task PurgeExpiredAsync() => Task.Run(PurgeExpired);

    private void PurgeExpired()
    {
        if (!Directory.Exists(_cacheDir))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(_cacheDir, "*.json"))
        {
            try
            {
                ReadLiveSnapshotOrDiscard(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logger.Warn($"[EntityStore] Purge could not read '{file}': {ex.Message}");
            }
        }
    }

    private static EntitySnapshot? ReadLiveSnapshotOrDiscard(string cacheFile)
    {
        var snapshot = TryDeserialize(cacheFile);
        if (snapshot is null)
        {
            TryDeleteSilently(cacheFile);
            return null;
        }

        // SavedAt is written in UTC, so the age is measured against UtcNow; a future timestamp
        // gives a negative age and is kept.
        var age = DateTime.UtcNow - snapshot.SavedAt;
        if (age.TotalDays > MaxSnapshotAgeDays)
        {
            TryDeleteSilently(cacheFile);
            return null;
        }

        return snapshot;
    }

    private static EntitySnapshot? TryDeserialize(string cacheFile)
    {
        try
        {
            return JsonSerializer.Deserialize<EntitySnapshot>(File.ReadAllText(cacheFile, Encoding.UTF8), ReadOptions);
        }
        catch (JsonException ex)
        {
            Logger.Warn($"[EntityStore] Discarding unreadable snapshot '{cacheFile}': {ex.Message}");
            return null;
        }
    }

    public void RestoreIntoSession(AgentSession session)
    {
        // The flag is set before the path check, so a session with no document path still never
        // tries a restore again.
        if (session.EntitySnapshotRestored)
        {
            return;
        }

        session.EntitySnapshotRestored = true;

        var docPath = session.LastSeenDocHandle?.FilePath;
        if (string.IsNullOrWhiteSpace(docPath))
        {
            return;
        }

        try
        {
            var cacheFile = CacheFilePath(docPath);
            if (!File.Exists(cacheFile))
            {
                return;
            }

            var snapshot = ReadLiveSnapshotOrDiscard(cacheFile);
            if (snapshot is null)
            {
                return;
            }

            // Snapshots with no recorded revision are restored without a check; a revision that
            // cannot be computed now also skips the check.
            if (!string.IsNullOrEmpty(snapshot.FileRevision))
            {
                var nowRevision = DocumentBaselineCache.ComputeDocRevision(docPath);
                // If the file changed since the snapshot, the snapshot is deleted, so a later
                // session does not try the same outdated aliases.
                if (nowRevision is not null && nowRevision != snapshot.FileRevision)
                {
                    Logger.Info($"[EntityStore] Skipping restore for '{docPath}': file has changed since snapshot (was={snapshot.FileRevision} now={nowRevision})");
                    TryDeleteSilently(cacheFile);
                    return;
                }
            }

            var restored = 0;
            if (snapshot.KnownEntities is not null)
            {
                foreach (var kv in snapshot.KnownEntities)
                {
                    // Entries with a blank key or value are skipped and not counted in restored.
                    if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value))
                    {
                        continue;
                    }

                    session.Memory.RegisterPersistedEntity(kv.Key, kv.Value);
                    restored++;
                }
            }

            // Modified features are intentionally NOT restored. They are per-session rebuild state: a stale
            // AppliedVersion from a different rebuild cycle would cause DocumentRebuildGuard to either skip
            // a needed rebuild or force one that's not needed. Persisted for diagnostics only.

            Logger.Info($"[EntityStore] Restored {restored} entities from {cacheFile}");
        }
        catch (Exception ex)
        {
            try { Logger.Warn($"[EntityStore] Restore failed for doc '{docPath}': {ex.Message}"); } catch { }
        }
    }

    public Task PersistFromSessionAsync(AgentSession session) =>
        Task.Run(() => PersistFromSession(session));

    private void PersistFromSession(AgentSession session)
    {
        var doc = session.LastSeenDocHandle;
        var docPath = doc?.FilePath;
        // Nothing is written when known entities span several documents, because a per-document
        // snapshot would mix aliases from other files.
        if (string.IsNullOrWhiteSpace(docPath) || session.KnownEntitiesSpanDocuments)
        {
            return;
        }

        try
        {
            // Capped at 512 entries, most recent first, so the least recent aliases are the ones
            // left out.
            var entities = session.Memory.SnapshotKnownEntitiesMostRecentFirst(MaxPersistedEntities);
            // No file is written for an empty memory, so an earlier snapshot for this document is
            // kept.
            if (entities.Count == 0)
            {
                return;
            }

            var snapshot = new EntitySnapshot
            {
                SavedAt = DateTime.UtcNow,
                DocPath = docPath,
                DocDisplayName = doc!.DisplayName,
                FileRevision = DocumentBaselineCache.ComputeDocRevision(docPath),
                KnownEntities = new Dictionary<string, string>(entities.Count, StringComparer.OrdinalIgnoreCase)
            };
            foreach (var kv in entities)
            {
                snapshot.KnownEntities[kv.Key] = kv.Value;
            }

            var modified = session.Memory.SnapshotModifiedFeatures();
            if (modified.Count > 0)
            {
                snapshot.ModifiedFeatures = new List<string>(modified);
            }

            var file = CacheFilePath(docPath);
            var json = JsonSerializer.Serialize(snapshot, WriteOptions);
            // The write goes through WriteAtomic, so a concurrent reader or purge should not see a
            // half-written file.
            CacheFileIo.WriteAtomic(file, json);
            Logger.Info($"[EntityStore] Persisted {snapshot.KnownEntities.Count} entities to {file}");
        }
        catch (Exception ex)
        {
            try { Logger.Warn($"[EntityStore] Persist failed for doc '{docPath}': {ex.Message}"); } catch { }
        }
    }

    private string CacheFilePath(string docFilePath)
    {
        // Lower-cased and slash-normalized before hashing, so "C:/A.sldprt" and "c:\a.sldprt" map
        // to the same cache file.
        var normalized = docFilePath.Trim().ToLowerInvariant().Replace('/', '\\');
        var hash = CacheFileIo.Sha256Hex(normalized);
        return Path.Combine(_cacheDir, hash + ".json");
    }

    private static void TryDeleteSilently(string path)
    {
        CacheFileIo.TryDeleteSilently(path);
    }

    private sealed class EntitySnapshot
    {
        [JsonPropertyName("savedAt")]
        public DateTime SavedAt { get; set; }

        [JsonPropertyName("docPath")]
        public string? DocPath { get; set; }

        [JsonPropertyName("docDisplayName")]
        public string? DocDisplayName { get; set; }

        [JsonPropertyName("fileRevision")]
        public string? FileRevision { get; set; }

        /// <summary>Entity alias to resolved entity name, compared case-insensitively.</summary>
        [JsonPropertyName("knownEntities")]
        public Dictionary<string, string>? KnownEntities { get; set; }

        /// <summary>
        /// Persisted but never restored — rebuild state is per-session and a stale AppliedVersion from a
        /// previous rebuild cycle would deceive <see cref="DocumentRebuildGuard"/> into thinking the
        /// model was already settled after a cold open. Kept for diagnostics.
        /// </summary>
        [JsonPropertyName("modifiedFeatures")]
        public List<string>? ModifiedFeatures { get; set; }
    }
}
