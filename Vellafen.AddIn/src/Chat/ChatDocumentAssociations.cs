using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Vellafen.AddIn.Utils;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.DynamicContext;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Chat;

/// <summary>
///     Which CAD documents each chat belongs to. A saved document is keyed by a hash of its normalized path, an
///     unsaved one by its display name. The map is kept in a file in the per-user cache directory.
/// </summary>
public static class ChatDocumentAssociations
{
    /// <summary>
    ///     The name recorded for a document that has no display name.
    /// </summary>
    private const string UntitledDocument = "Untitled";

    private const string FileName = "chat-documents.json";

    private static readonly object _gate = new();
    private static string _path = DefaultPath();

    /// <summary>
    ///     chatId → associations, newest first. Always read and written under <see cref="_gate"/>.
    /// </summary>
    private static Dictionary<string, List<Entry>> _map = Load();

    /// <summary>
    ///     The map file, in the per-user cache directory
    ///     (<see cref="Vellafen.AddIn.Core.DynamicContext.CacheFileIo.VellafenCacheDir"/>).
    /// </summary>
    private static string DefaultPath() => CacheFileIo.VellafenCacheDir(FileName);

    /// <summary>
    ///     Test seam: swap the backing file and force a fresh load.
    /// </summary>
    internal static void ResetForTests(string path)
    {
        lock (_gate)
        {
            _path = path;
            _map = Load();
        }
    }

    /// <summary>
    ///     Record that <paramref name="chatId"/> belongs to this document. A null document records nothing.
    /// </summary>
    public static void Associate(string chatId, DocHandle doc)
    {
        Association? association = Describe(doc);

        // A null handle yields an empty list, which Record ignores, so nothing is written.
        Record(chatId, association is { } one ? new[] { one } : []);
    }

    /// <summary>
    ///     Record that <paramref name="chatId"/> worked on every document a turn touched. Documents with neither a
    ///     rooted path nor a title are skipped.
    /// </summary>
    public static void RecordTurn(string chatId, IEnumerable<BuildDocument> touched) =>
        Record(chatId, touched.Select(Of).OfType<Association>().ToArray());

    /// <summary>
    ///     The documents <paramref name="chatId"/> is associated with, newest first; empty for a blank id or an
    ///     unknown chat.
    /// </summary>
    public static IReadOnlyList<Association> Lookup(string chatId)
    {
        var key = chatId ?? "";
        if (string.IsNullOrWhiteSpace(key))
            return [];

        lock (_gate)
        {
            // Copies each stored entry into a new Association, so callers never hold the live list
            // that Record mutates under the lock.
            if (_map.TryGetValue(key, out var hit)) return [.. hit.Select(e => new Association(e.DocId, e.DocName, e.Saved))];

            return [];
        }
    }

    /// <summary>
    ///     What a handle is filed under, without writing anything: a saved document by the hash of its path and its
    ///     name, any other by its display name. Null for a null handle.
    /// </summary>
    public static Association? Describe(DocHandle doc)
    {
        if (doc == null)
            return null;

        var path = doc.FilePath;
        // Unlike Of, a handle's path is not checked for being rooted; any non-blank path is hashed
        // as a saved document.
        return path is { } rooted && !string.IsNullOrWhiteSpace(rooted)
            ? Saved(rooted, NameOf(doc.DisplayName))
            : new(DocId: "", DocName: NameOf(doc.DisplayName), Saved: false);
    }

    /// <summary>Project one build document into an association; null when it has neither a rooted path nor a title.</summary>
    private static Association? Of(BuildDocument document)
    {
        // A relative path falls through to the title, so it is filed as unsaved rather than
        // hashed.
        if (document.Path is { } rooted && !string.IsNullOrWhiteSpace(rooted) && Path.IsPathRooted(rooted))
            return Saved(rooted, Path.GetFileName(rooted.Trim()));
        if (string.IsNullOrWhiteSpace(document.Title))
            return null;

        return new(DocId: "", DocName: NameOf(document.Title), Saved: false);
    }

    /// <summary>
    ///     Forget every entry whose chat id is NOT in <paramref name="liveChatIds"/>, and rewrite only when something was
    ///     actually removed. An empty set removes nothing.
    /// </summary>
    public static void RetainOnly(IEnumerable<string> liveChatIds)
    {
        if (liveChatIds == null)
            return;

        var live = new HashSet<string>(liveChatIds, StringComparer.Ordinal);
        // Guards against wiping the whole map when the caller's list of live chats came back
        // empty.
        if (live.Count == 0)
            return;

        try
        {
            lock (_gate)
            {
                // Materialized with ToList before removing, since removing keys while enumerating
                // the dictionary would throw.
                var dead = _map.Keys.Where(k => !live.Contains(k)).ToList();
                if (dead.Count == 0)
                    return;

                foreach (var id in dead)
                    _map.Remove(id);

                // Save runs only when at least one chat was removed, so an all-live set never
                // touches the file.
                Save();
            }
        }
        catch (Exception e)
        {
            Logger.Warn($"[ChatDocMap] prune failed: {e.Message}");
        }
    }

    /// <summary>
    ///     Path normalization: trim, backslash→slash, lowercase.
    /// </summary>
    internal static string NormalizePath(string path) => path.Trim().Replace('\\', '/').ToLowerInvariant();

    /// <summary>
    ///     Add the associations newest first, replacing entries for the same document. Once any saved entry exists,
    ///     unsaved entries are dropped. Nothing is written when the list did not change.
    /// </summary>
    private static void Record(string chatId, IReadOnlyList<Association> incoming)
    {
        var key = chatId ?? "";
        if (string.IsNullOrWhiteSpace(key) || incoming.Count == 0)
            return;

        try
        {
            lock (_gate)
            {
                var list = _map.TryGetValue(key, out var existing) ? existing : [];
                // Taken before the mutation so a turn that re-records the same documents in the
                // same order leaves the file untouched.
                var before = Signature(list);
                foreach (var association in incoming)
                {
                    // Removing first, then inserting at 0, moves a repeated document to the front
                    // instead of duplicating it. With incoming [A, B] the result starts B, A.
                    list.RemoveAll(entry => SameDocument(entry, association));
                    // The list is mutated in place even when it came from the map, so a later
                    // unchanged signature returns early and the map is already correct.
                    list.Insert(0, new()
                    {
                        DocId = association.DocId,
                        DocName = association.DocName,
                        Saved = association.Saved,
                    });
                }

                // Once a document has been saved, its earlier unsaved entry (by display name) is
                // taken as superseded and dropped.
                if (list.Any(entry => entry.Saved))
                    list.RemoveAll(entry => !entry.Saved);

                if (Signature(list) == before)
                    return;

                // Needed for a new chat, whose list was created locally and is not yet in the map.
                _map[key] = list;
                Save();
            }
        }
        catch (Exception e)
        {
            Logger.Warn($"[ChatDocMap] record failed: {e.Message}");
        }
    }

    private static bool SameDocument(Entry entry, Association association)
    {
        // Unsaved documents are matched by name ignoring case; saved ones by exact path hash. A
        // saved entry never matches an unsaved one.
        if (!association.Saved)
            return !entry.Saved && string.Equals(entry.DocName, association.DocName, StringComparison.OrdinalIgnoreCase);

        return entry.Saved && string.Equals(entry.DocId, association.DocId, StringComparison.Ordinal);
    }

    private static string Signature(IEnumerable<Entry> entries) =>
        string.Join("|", entries.Select(entry => $"{entry.Saved}:{entry.DocId}:{entry.DocName}"));

    /// <summary>
    /// Two spellings of one path, e.g. "C:\A\b.SLDPRT" and " c:/a/b.sldprt ", normalize alike and
    /// share one id.
    /// </summary>
    private static Association Saved(string path, string name) =>
        new(DocId: HashKey(NormalizePath(path)), DocName: NameOf(name), Saved: true);

    private static string NameOf(string? name) => string.IsNullOrWhiteSpace(name) ? UntitledDocument : name.Trim();

    /// <summary>
    ///     One document a chat belongs to: the path hash for a saved document (empty otherwise), its name, and whether
    ///     it is saved.
    /// </summary>
    public readonly record struct Association(string DocId, string DocName, bool Saved);

    /// <summary>
    ///     First 16 lowercase hex chars of SHA256 over the UTF-8 of the <paramref name="normalized"/> path
    ///     (<see cref="NormalizePath"/>) — a hash of the path string, not of the file bytes.
    /// </summary>
    private static string HashKey(string normalized)
    {
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized));
        var hex = new System.Text.StringBuilder(capacity: 16);
        foreach (var b in bytes)
        {
            // Stops after 8 bytes: each byte adds 2 hex chars, so the key is 16 chars of the
            // 32-byte digest.
            if (hex.Length >= 16)
                break;
            hex.Append(b.ToString("x2"));
        }

        return hex.ToString();
    }

    /// <summary>
    ///     The inverse of <see cref="Save"/>. A key holding a single object instead of a list is read as a
    ///     single-entry list.
    /// </summary>
    private static Dictionary<string, List<Entry>> Load()
    {
        var map = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(_path))
                return map;

            var json = JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(_path)) ?? [];
            foreach (var (path, token) in json)
            {
                var entries = token switch
                {
                    JArray array => array.ToObject<List<Entry>>(),
                    JObject obj => new() { obj.ToObject<Entry>() ?? new Entry() },
                    _ => null
                };

                // Empty lists and unrecognized token kinds are skipped, so Lookup never finds a
                // key with no documents.
                if (entries is { Count: > 0 })
                    map[path] = entries;
            }
        }
        catch (Exception e)
        {
            // A corrupt file yields an empty map instead of failing the static initializer; the
            // next Save overwrites it.
            Logger.Warn($"[ChatDocMap] load failed: {e.Message}");
        }

        return map;
    }

    /// <summary>
    ///     Writes the whole map to the file, creating its directory if missing.
    /// </summary>
    private static void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Called only under _gate, so the serialized map is never modified mid-write.
            File.WriteAllText(_path, JsonConvert.SerializeObject(_map, Formatting.None));
        }
        catch (Exception e)
        {
            Logger.Warn($"[ChatDocMap] save failed: {e.Message}");
        }
    }

    /// <summary>
    ///     One stored association; the property names are the file format.
    /// </summary>
    private sealed class Entry
    {
        public string DocId { get; set; } = "";
        public string DocName { get; set; } = "";
        public bool Saved { get; set; }
    }
}
