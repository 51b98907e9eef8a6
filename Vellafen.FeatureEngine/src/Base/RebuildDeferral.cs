using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Scopes one logical operation so that the regenerations the wrapped SolidWorks calls would have
/// triggered are collected per document and run together, instead of once per call.
///
/// Outside a scope every request is served immediately, exactly as before. Inside a scope mutation
/// rebuilds are deferred and coalesced by document; they are run every
/// <see cref="WritesBeforeSettling"/> deferred requests, on <see cref="SettleNow"/>, and when the
/// outermost scope closes. Read-back rebuilds always run immediately. Deferral changes WHEN a
/// rebuild runs, never WHETHER one runs.
/// </summary>
public static class RebuildDeferral
{
    [ThreadStatic] private static int _depth;
    [ThreadStatic] private static List<IModelDoc2>? _pending;
    [ThreadStatic] private static List<(object Target, Action Exit)>? _pendingExits;
    [ThreadStatic] private static int _opsSinceSettle;
    [ThreadStatic] private static int _immediateRebuilds;
    [ThreadStatic] private static int _readBackRebuilds;
    [ThreadStatic] private static int _deferredOperations;
    [ThreadStatic] private static int _settleCount;

    /// <summary>
    /// Regenerate the pending documents after this many deferred requests inside a scope.
    /// </summary>
    public const int WritesBeforeSettling = 8;

    /// <summary>True while a deferral scope is open on this thread.</summary>
    public static bool IsActive => _depth > 0;

    /// <summary>Requests served immediately because no deferral scope was open.</summary>
    public static int ImmediateRebuilds { get => _immediateRebuilds; private set => _immediateRebuilds = value; }

    /// <summary>
    /// Read-back rebuilds which ran immediately even INSIDE an open deferral scope. Counted
    /// separately so a reader can see how many full regenerations were run on purpose.
    /// </summary>
    public static int ReadBackRebuilds { get => _readBackRebuilds; private set => _readBackRebuilds = value; }

    /// <summary>Rebuild requests that a scope absorbed instead of serving.</summary>
    public static int DeferredOperations { get => _deferredOperations; private set => _deferredOperations = value; }

    /// <summary>How many times a scope settled before it closed.</summary>
    public static int SettleCount { get => _settleCount; private set => _settleCount = value; }

    /// <summary>Zeros all five counters on the current thread.</summary>
    public static void ResetCounters()
    {
        ImmediateRebuilds = 0;
        ReadBackRebuilds = 0;
        DeferredOperations = 0;
        SettleCount = 0;
        _opsSinceSettle = 0;
    }

    /// <summary>Opens a scope. Dispose once; exiting the outermost scope runs pending exits and rebuilds.</summary>
    public static IDisposable Begin() => new Scope();

    /// <summary>
    /// Queues an exit to run when the outermost scope closes. Returns false, without running the
    /// exit, when no scope is open.
    /// </summary>
    public static bool TryDeferExit(Action exit) => TryDeferExit(new object(), exit);

    /// <summary>
    /// Per-target form. At most one exit is queued per target, compared by reference, so a later
    /// request for the same target does not add a second one.
    /// </summary>
    public static bool TryDeferExit(object target, Action exit)
    {
        if (!IsActive)
        {
            // The counter goes up even though nothing runs here; the caller is expected to run the
            // exit itself.
            ImmediateRebuilds++;
            return false;
        }
        // The exit list is created lazily and set back to null on flush, so an empty scope
        // allocates nothing.
        _pendingExits ??= new List<(object, Action)>();
        // A duplicate target keeps the first exit and drops the later one, yet the request is
        // still counted below.
        if (!AlreadyQueuedFor(target)) _pendingExits.Add((target, exit));
        DeferredOperations++;
        CountTowardSettle();
        return true;
    }

    private static bool AlreadyQueuedFor(object target)
    {
        foreach (var entry in _pendingExits!)
        {
            if (ReferenceEquals(entry.Target, target)) return true;
        }
        return false;
    }

    /// <summary>
    /// Records a write that dirtied the model exactly as an immediate rebuild would have, without
    /// paying for one. Callers pass the SAME document they would otherwise have passed to
    /// <see cref="Rebuild"/>, so the counters measure the count that actually moved.
    /// </summary>
    public static void NoteWrite(IModelDoc2? doc, IModelDoc2? alsoRebuild = null)
    {
        if (!IsActive) return;
        // Track coalesces, so noting the same document twice still leaves one pending rebuild.
        if (doc is not null) Track(doc);
        if (alsoRebuild is not null) Track(alsoRebuild);
        DeferredOperations++;
        CountTowardSettle();
    }

    private static void CountTowardSettle()
    {
        _opsSinceSettle++;
        // Settle resets the counter to zero, so with 8 a rebuild flush happens on the 8th, 16th,
        // 24th deferred request.
        if (_opsSinceSettle >= WritesBeforeSettling) Settle();
    }

    /// <summary>
    /// Settles now, so a stage that reads back what an earlier stage wrote sees a regenerated
    /// model. Outside a scope this is a no-op.
    /// </summary>
    public static void SettleNow()
    {
        if (!IsActive) return;
        Settle();
    }

    /// <summary>
    /// Runs the pending rebuilds: at the cadence and on <see cref="SettleNow"/>. Pending exits are
    /// left for the scope's close.
    /// </summary>
    private static void Settle()
    {
        // Settling rebuilds documents but leaves queued exits alone; those wait for the outermost
        // scope to close.
        SettleCount++;
        _opsSinceSettle = 0;
        FlushRebuilds();
    }

    /// <summary>
    /// Runs every pending exit exactly once and empties the list FIRST, so an exit cannot re-enter
    /// its own pending list. One item's failure must not strand the rest.
    /// </summary>
    private static void FlushExits()
    {
        // The field is cleared before any exit runs, so an exit that queues another one starts a
        // fresh list instead of changing the one being iterated.
        var pending = _pendingExits;
        _pendingExits = null;
        if (pending is null) return;
        foreach (var (_, exit) in pending)
        {
            // A throwing exit is swallowed so the remaining exits still run.
            try { exit(); } catch { }
        }
    }

    private static void FlushRebuilds()
    {
        // The same detach-then-iterate order as for exits, so a rebuild that triggers more
        // tracking starts a new list.
        var pending = _pending;
        _pending = null;
        if (pending is null) return;
        foreach (var doc in pending)
        {
            // One failed rebuild must not stop the other pending documents from regenerating.
            try { doc.EditRebuild3(); } catch { }
        }
    }

    /// <summary>
    /// The sanctioned routing for a MUTATION rebuild: immediate outside a scope (byte-for-byte the
    /// former behaviour, so every caller that opens no scope is unchanged), deferred inside one,
    /// coalesced by document, and counted either way.
    /// </summary>
    public static void Rebuild(IModelDoc2? doc)
    {
        if (doc is null) return;
        if (!IsActive)
        {
            ImmediateRebuilds++;
            try { doc.EditRebuild3(); } catch { }
            return;
        }
        // Like TryDeferExit and NoteWrite, this path counts toward the settle cadence after adding
        // to the pending list.
        DeferredOperations++;
        Track(doc);
        CountTowardSettle();
    }

    /// <summary>
    /// A rebuild that EXISTS to read something back. It runs immediately even inside a scope,
    /// where it is counted in <see cref="ReadBackRebuilds"/>; outside a scope it is counted in
    /// <see cref="ImmediateRebuilds"/>.
    /// </summary>
    public static void RebuildForReadBack(IModelDoc2? doc)
    {
        if (doc is null) return;
        if (!IsActive)
        {
            ImmediateRebuilds++;
            try { doc.EditRebuild3(); } catch { }
            return;
        }
        ReadBackRebuilds++;
        // The pending entry is dropped before the immediate rebuild, because this rebuild already
        // covers it.
        Untrack(doc);
        try { doc.EditRebuild3(); } catch { }
    }

    private static void Track(IModelDoc2 doc)
    {
        _pending ??= new List<IModelDoc2>();
        foreach (var existing in _pending)
        {
            // Reference identity coalesces repeated requests for the same document.
            if (ReferenceEquals(existing, doc)) return;
        }
        _pending.Add(doc);
    }

    /// <summary>
    /// Removes every pending entry for a document that is about to be rebuilt IMMEDIATELY. Without this,
    /// a read-back on a document that was dirtied earlier in the same scope would regenerate it twice:
    /// once now, once at settle.
    /// </summary>
    private static void Untrack(IModelDoc2 doc)
    {
        var pending = _pending;
        if (pending is null) return;
        // The loop walks backwards so RemoveAt does not shift entries that are still to be
        // checked.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(pending[i], doc)) pending.RemoveAt(i);
        }
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Depth is thread-static, so a scope must be disposed on the thread that opened it, or the
        /// counts drift.
        /// </summary>
        public Scope() => _depth++;

        public void Dispose()
        {
            // A repeated Dispose is ignored, so a double dispose cannot push the depth below the
            // number of scopes still open.
            if (_disposed) return;
            _disposed = true;
            _depth--;

            // A nested scope leaves the flush to the outermost one.
            if (_depth > 0) return;

            // The cadence counter starts at zero for the next scope, so leftover counts never
            // trigger an early settle.
            _opsSinceSettle = 0;
            // Exits run BEFORE the rebuilds they may themselves dirty, and both run exactly once.
            FlushExits();
            FlushRebuilds();
        }
    }
}
