// The session's snapshots. They hold live COM references into a host document, so they cannot be
// persisted or serialized — they live only inside the current agent session's loop-execution context.
namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Snapshot bookkeeping kept apart from the tool surface: the store that outlives the temp files a
/// screenshot writes, and the fresh id an answer is keyed under.
/// </summary>
internal static class ModelSnapshotStore
{
    /// <summary>
    /// Ids are unique across documents, since one counter serves them all, and restart from snap-1
    /// only after Clear.
    /// </summary>
    private static int _counter;

    // Each document keeps its last couple of snapshots, not only the newest: a containment capture is
    // taken one step before the one action that may follow it, and an agent that backs off a surprising
    // read still means to go back to the state it knew. Bounded per document and across documents, so a
    // long session cannot grow into the COM objects the host is still holding.
    internal const int MaxSnapshotsPerDocument = 3;
    private const int MaxDocuments = 4;
    private static readonly object Gate = new();

    private static readonly Dictionary<string, List<Vellafen.FeatureEngine.Context.ModelSnapshot>> ByDocument = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<string> DocumentOrder = new();

    internal static string NextId()
    {
        lock (Gate)
        {
            return "snap-" + ++_counter;
        }
    }

    internal static void Store(string documentKey, Vellafen.FeatureEngine.Context.ModelSnapshot snapshot)
    {
        lock (Gate)
        {
            if (!ByDocument.TryGetValue(documentKey, out var snapshots))
            {
                snapshots = new List<Vellafen.FeatureEngine.Context.ModelSnapshot>();
                ByDocument[documentKey] = snapshots;
                DocumentOrder.Add(documentKey);
                // Documents are evicted oldest first by when they were first stored, not by last
                // use, so a fifth new document drops the first even if it is busy.
                while (DocumentOrder.Count > MaxDocuments)
                {
                    ByDocument.Remove(DocumentOrder[0]);
                    DocumentOrder.RemoveAt(0);
                }
            }
            snapshots.Add(snapshot);
            // Per document the oldest snapshot goes first, e.g. a fourth store leaves the second,
            // third and fourth.
            while (snapshots.Count > MaxSnapshotsPerDocument)
                snapshots.RemoveAt(0);
        }
    }

    internal static Vellafen.FeatureEngine.Context.ModelSnapshot? Latest(string documentKey)
    {
        lock (Gate)
            return ByDocument.TryGetValue(documentKey, out var snapshots) && snapshots.Count > 0
                ? snapshots[^1]
                : null;
    }

    /// <summary>The snapshot an earlier answer planned against — looked up by the id that answer carried,
    /// so a containment capture behind it in the same plan cannot be substituted for it.</summary>
    internal static Vellafen.FeatureEngine.Context.ModelSnapshot? ById(string documentKey, string snapshotId)
    {
        // An id evicted from the last three, or under another document key, yields null instead of
        // a different snapshot.
        lock (Gate)
            return ByDocument.TryGetValue(documentKey, out var snapshots)
                ? snapshots.LastOrDefault(s => string.Equals(s.Id, snapshotId, StringComparison.OrdinalIgnoreCase))
                : null;
    }

    internal static IReadOnlyList<string> Ids(string documentKey)
    {
        lock (Gate)
            return ByDocument.TryGetValue(documentKey, out var snapshots)
                ? snapshots.Select(s => s.Id).ToList()
                : Array.Empty<string>();
    }

    /// <summary>Drops every handle — called when a session resets, before its host bridge is disposed.</summary>
    internal static void Clear()
    {
        lock (Gate)
        {
            ByDocument.Clear();
            DocumentOrder.Clear();
            // The counter resets with the handles, so ids from a cleared session may recur in the
            // next one.
            _counter = 0;
        }
    }
}
