namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Lineage memo: a key used in a native tool call -> the located entity (pid and, when it
/// belongs to a component inside an assembly, that component's name) to rebind to before
/// that call.
///
/// Entries are scoped to one document and one revision: remembering under a different
/// document or revision clears everything held before, and recalling under anything other
/// than the current document and revision is a miss.
/// </summary>
internal sealed class LocateResolutionMemo
{
    /// <summary>
    /// A single lock guards the dictionary and the document/revision pair together, so a reader
    /// never sees entries from one revision matched against another revision's stamp.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, LocatedEntity> _pidByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// -1 stands for "no revision yet", so the first Remember always differs and resets scope.
    /// Guid.Empty is refused on every call and so never matches.
    /// </summary>
    private const long NoRevision = -1;
    private Guid _document;
    private long _revision = NoRevision;

    internal int Count
    {
        get { lock (_lock) return _pidByKey.Count; }
    }

    internal LocatedEntity? Recall(Guid document, long revision, string key)
    {
        // An empty document id is always a miss, even though _document starts as Guid.Empty.
        if (document == Guid.Empty) return null;
        // A hit requires the same document, the same revision and the key. A stale revision
        // returns null without clearing anything; clearing happens only on Remember.
        lock (_lock) return _document == document && _revision == revision &&
            _pidByKey.TryGetValue(key, out var e) ? e : null;
    }

    internal void Remember(
        Guid document, long revision, string key, string pid, string? componentName = null)
    {
        // A blank pid or an empty document is ignored, so the memo never holds an entity that
        // cannot be rebound.
        if (document == Guid.Empty || string.IsNullOrWhiteSpace(pid)) return;
        lock (_lock)
        {
            // A new document or revision drops every earlier entry before storing, so the memo
            // only ever spans one scope.
            if (_document != document || _revision != revision)
            { _pidByKey.Clear(); _document = document; _revision = revision; }
            // An existing key is overwritten, so the latest locate for a key wins.
            _pidByKey[key] = new LocatedEntity(pid, componentName);
        }
    }

    /// <summary>
    /// Forget removes the key without checking scope; a missing key is a no-op.
    /// </summary>
    internal void Forget(string key) { lock (_lock) _pidByKey.Remove(key); }
}
