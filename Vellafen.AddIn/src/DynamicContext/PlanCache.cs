using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Restart-durable mirror of the <see cref="PlanMemory"/> store. There is one keyed
/// file per chat, so a chat cannot read another's plan.
/// <see cref="PurgeExpiredAsync"/> removes an entry only when it is older than the
/// snapshot bound, rather than clearing the directory.
/// </summary>
public static class PlanCache
{
    /// <summary>
    /// A snapshot older than this is deleted on restore and on purge; 48 hours back from now is the
    /// cutoff.
    /// </summary>
    private const double MaxSnapshotAgeHours = 48.0;
    private const string CacheSubfolder = "plan-cache";

    /// <summary>
    /// When set, every path resolves under this directory instead of the shared cache folder.
    /// </summary>
    internal static string? CacheDirOverride;
    private static string CacheDir => CacheDirOverride ?? CacheFileIo.VellafenCacheDir(CacheSubfolder);

    /// <summary>
    /// Null members are omitted, so an absent plan or document list reads back as null and restore
    /// substitutes an empty list.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Reading is lenient about property casing and trailing commas, so a hand-edited file still
    /// restores.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
    };

    private sealed class PlanCacheEntry
    {
        [JsonPropertyName("savedAt")] public DateTime SavedAt { get; set; }
        [JsonPropertyName("chatId")] public string? ChatId { get; set; }
        [JsonPropertyName("plan")] public ActivePlanState.PlanSnapshot? Plan { get; set; }
        [JsonPropertyName("documents")] public List<BuildDocument>? Documents { get; set; }
    }

    /// <summary>
    /// A restored plan together with the documents stored alongside it.
    /// </summary>
    public sealed record RestoredPlan(ActivePlanState Plan, IReadOnlyList<BuildDocument> Documents);

    /// <summary>
    /// Persist the chat's current plan, or delete the chat's file when there is no plan
    /// to snapshot.
    /// </summary>
    public static void Save(string chatId, ActivePlanState? plan, IReadOnlyList<BuildDocument> documents)
    {
        // A blank chat id has no file of its own, so nothing is written or deleted.
        if (string.IsNullOrWhiteSpace(chatId)) return;
        try
        {
            var snapshot = plan?.ToSnapshot();
            // With no snapshot, an old file is removed so a later restore cannot bring back a plan
            // that no longer exists.
            if (snapshot == null)
            {
                CacheFileIo.TryDeleteSilently(CacheFilePath(chatId));
                return;
            }

            var entry = new PlanCacheEntry
            {
                SavedAt = DateTime.UtcNow,
                ChatId = chatId,
                Documents = documents.ToList(),
                Plan = snapshot,
            };
            // The write is atomic, so a crash mid-save does not leave a half-written file for
            // restore to read.
            CacheFileIo.WriteAtomic(CacheFilePath(chatId), JsonSerializer.Serialize(entry, WriteOptions));
        }
        catch (Exception ex)
        {
            // Saving never throws to the caller; even a failing logger is swallowed.
            try { Logger.Warn($"[PlanCache] Persist failed for chat '{chatId}': {ex.Message}"); } catch { }
        }
    }

    /// <summary>Drop a chat's persisted plan.</summary>
    public static void Delete(string chatId)
    {
        if (string.IsNullOrWhiteSpace(chatId)) return;
        try { CacheFileIo.TryDeleteSilently(CacheFilePath(chatId)); } catch { }
    }

    /// <summary>
    /// The chat's plan as it was last written down, provided it is young enough and
    /// is still for this chat. Returns null — and removes the file it came from — for
    /// a missing, corrupt, stale, or foreign snapshot.
    /// </summary>
    public static RestoredPlan? TryRestore(string chatId)
    {
        if (string.IsNullOrWhiteSpace(chatId)) return null;
        try
        {
            var path = CacheFilePath(chatId);
            if (!File.Exists(path)) return null;

            PlanCacheEntry? entry;
            // An unparseable file is deleted here so the next restore does not fail on it again.
            try { entry = JsonSerializer.Deserialize<PlanCacheEntry>(File.ReadAllText(path, System.Text.Encoding.UTF8), ReadOptions); }
            catch { CacheFileIo.TryDeleteSilently(path); return null; }

            if (entry == null
                || (DateTime.UtcNow - entry.SavedAt).TotalHours > MaxSnapshotAgeHours
                || !string.Equals(entry.ChatId?.Trim(), chatId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                CacheFileIo.TryDeleteSilently(path);
                return null;
            }

            var plan = ActivePlanState.FromSnapshot(entry.Plan);
            // A snapshot with no step left open has nothing to resume, so it is
            // treated as stale.
            if (plan == null || !plan.Steps.Any(s => s.Status is PlanStepStatus.Pending or PlanStepStatus.RequirementUnmet))
            {
                CacheFileIo.TryDeleteSilently(path);
                return null;
            }

            return new RestoredPlan(plan, entry.Documents ?? new List<BuildDocument>());
        }
        catch (Exception ex)
        {
            try { Logger.Warn($"[PlanCache] Restore failed for chat '{chatId}': {ex.Message}"); } catch { }
            return null;
        }
    }

    /// <summary>
    /// Drop every cached plan that is unreadable or older than the snapshot bound.
    /// </summary>
    public static Task PurgeExpiredAsync()
    {
        // The directory is captured before the background task starts, so an override changed
        // later does not redirect this purge.
        var cacheDir = CacheDir;
        return Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(cacheDir)) return;
                foreach (var file in Directory.GetFiles(cacheDir, "*.json"))
                {
                    try
                    {
                        var entry = JsonSerializer.Deserialize<PlanCacheEntry>(File.ReadAllText(file, System.Text.Encoding.UTF8), ReadOptions);
                        // Unlike restore, purge does not check the chat id or open steps; it
                        // removes only null or expired entries, and a file that fails to parse is
                        // skipped, not deleted.
                        if (entry == null || (DateTime.UtcNow - entry.SavedAt).TotalHours > MaxSnapshotAgeHours)
                            File.Delete(file);
                    }
                    catch { }
                }
            }
            catch { }
        });
    }

    internal static string CacheFilePath(string chatId)
    {
        // Trimming and lower-casing before hashing gives " Chat1" and "chat1" the same file, which
        // matches the case-insensitive id check on restore.
        var normalized = chatId.Trim().ToLowerInvariant();
        return Path.Combine(CacheDir, CacheFileIo.Sha256Hex(normalized) + ".json");
    }
}
