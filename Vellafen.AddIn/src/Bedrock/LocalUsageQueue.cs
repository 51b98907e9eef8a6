/*
 * Holds an in-memory list of pending usage reports that is loaded lazily from LocalRowStore on
 * first use and written back whole after every change, all under one lock. Each report is stamped
 * with the current user's sub when it is enqueued. Count and Peek see only reports whose tag
 * matches that sub or that carry no tag. Rehydrate makes the next access reload the list from the
 * store, while Forget empties both the list and the store.
 */
using System.Text.Json.Nodes;
using Vellafen.AddIn.Core.Auth;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>
/// Local usage reports waiting for the gateway, persisted with the local rows and tagged with
/// the user who ran them so that only the signed-in user's reports are sent.
/// </summary>
internal static class LocalUsageQueue
{
    private const string QueuedForKey = "queuedFor";

    private static readonly object Gate = new();
    private static readonly List<JsonObject> Pending = new();

    private static bool _hydrated;

    internal static int Count
    {
        get
        {
            lock (Gate)
            {
                Hydrate();
                // Reports that another user left queued stay in the list but are not counted.
                return Pending.Count(OwnedBySignedInUser);
            }
        }
    }

    /// <summary>The report as the gateway receives it, without the local owner tag.</summary>
    internal static string WireBody(JsonObject report)
    {
        var wire = report.DeepClone().AsObject();
        // The tag is removed from a deep clone, so the queued object keeps its owner.
        wire.Remove(QueuedForKey);
        return wire.ToJsonString();
    }

    private static bool OwnedBySignedInUser(JsonObject report)
    {
        var owner = (report[QueuedForKey] as JsonValue)?.GetValue<string>();
        // A report with no tag counts as owned, so untagged rows are still sent.
        return owner is null || string.Equals(owner, UserAuthService.CurrentSub, StringComparison.Ordinal);
    }

    internal static void Enqueue(JsonObject report)
    {
        lock (Gate)
        {
            Hydrate();
            // This overwrites any existing tag, because ownership always goes to whoever is signed
            // in at enqueue time.
            report[QueuedForKey] = UserAuthService.CurrentSub;
            Pending.Add(report);
            Persist();
        }
    }

    internal static JsonObject? Peek()
    {
        lock (Gate)
        {
            Hydrate();
            return Pending.FirstOrDefault(OwnedBySignedInUser);
        }
    }

    internal static void Drop(JsonObject report)
    {
        lock (Gate)
        {
            Hydrate();
            // JsonObject is matched by reference here, so only the same instance that Peek
            // returned is removed.
            Pending.Remove(report);
            Persist();
        }
    }

    internal static void Forget()
    {
        lock (Gate)
        {
            // Marking the list hydrated keeps the next Hydrate from loading the stored rows back
            // over the cleared list.
            _hydrated = true;
            Pending.Clear();
            Persist();
        }
    }

    internal static void Rehydrate()
    {
        lock (Gate)
        {
            _hydrated = false;
        }
    }

    private static void Hydrate()
    {
        if (_hydrated)
        {
            return;
        }

        // Callers hold Gate, so the flag and the list are changed together.
        _hydrated = true;
        Pending.Clear();
        Pending.AddRange(LocalRowStore.Load().Queued);
    }

    private static void Persist()
    {
        var queued = Pending.ToArray();
        // The snapshot array replaces the stored Queued rows entirely rather than merging with
        // them.
        LocalRowStore.Update(cached => cached with { Queued = queued });
    }
}
