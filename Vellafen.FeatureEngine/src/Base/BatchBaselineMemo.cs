using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// One-call-apart memos shared across the tools of an open batch: the document's error scan
/// and its geometry counts.
///
/// An entry is reused only when it was published exactly one counted call before the current
/// one, and only for the same document, which is re-proven on read. Perf-only: every miss
/// recomputes unchanged, and <c>VELLAFEN_BATCH_BASELINE_MEMO=0</c> is the whole-feature switch.
/// </summary>
public static class BatchBaselineMemo
{
    /// <summary>
    /// One lock guards the counter and both entries. A reader must see the entry, its document and
    /// its call number from the same publish.
    /// </summary>
    private static readonly object _gate = new();
    private static bool _batchOpen;
    private static long _call;

    private static long _errorScanCall;
    private static IModelDoc2? _errorScanDoc;
    private static IReadOnlyList<RebuildDiagnostic>? _errorScan;

    private static long _geometryCall;
    private static IModelDoc2? _geometryDoc;
    private static GeometryCounts? _geometry;

    public static void BeginBatch()
    {
        lock (_gate)
        {
            // Entries are cleared on open, so an earlier batch cannot feed the new one, even
            // though the call counter keeps running.
            _batchOpen = true;
            Forget();
        }
    }

    public static void EndBatch()
    {
        lock (_gate)
        {
            _batchOpen = false;
            Forget();
        }
    }

    /// <summary>Count a call that may have changed the document; calls that cannot are not
    /// counted.</summary>
    public static void NoteToolCall(bool canChangeTheDocument)
    {
        // Read-only calls leave the counter where it is. An entry therefore survives across them
        // and still counts as one call back.
        if (!canChangeTheDocument)
        {
            return;
        }

        lock (_gate)
        {
            // Each counted call moves every entry one step further from adjacency. After two
            // counted calls, an entry published before them is stale.
            _call++;
        }
    }

    /// <summary>Drop every memo entry.</summary>
    public static void Invalidate()
    {
        lock (_gate)
        {
            Forget();
        }
    }

    /// <summary>The error scan published by the preceding call, when it was published for the
    /// same document; otherwise <c>null</c>.</summary>
    public static IReadOnlyList<RebuildDiagnostic>? ErrorScanFromPrecedingCall(IModelDoc2? doc)
    {
        IReadOnlyList<RebuildDiagnostic>? scan;
        IModelDoc2? text;
        lock (_gate)
        {
            var entry = _errorScan;
            // Adjacency is tested inside the lock, against the same counter value the entry was
            // stamped with.
            if (entry is null || !Adjacent(_errorScanCall))
            {
                return null;
            }

            scan = entry;
            text = _errorScanDoc;
        }

        // The document comparison runs outside the lock, so the document check does not run while
        // the gate is held. Only a definite true match returns the scan; null or false is a miss.
        return RunDocumentBinding.AreSameDocument(text, doc) == true ? scan : null;
    }

    /// <summary>Publish only inside an open batch, with the memo layer on; the document is
    /// re-proven on read regardless.</summary>
    public static void PublishErrorScan(
        IModelDoc2? doc, IReadOnlyList<RebuildDiagnostic> scan)
    {
        lock (_gate)
        {
            // Outside an open batch, or with the switch off, nothing is stored, so a later read
            // always misses and recomputes.
            if (!Engaged)
            {
                return;
            }
            _errorScan = scan;
            _errorScanDoc = doc;
            // The entry is stamped with the current count. It becomes usable only after exactly
            // one more counted call.
            _errorScanCall = _call;
        }
    }

    /// <summary>The gate twin of <see cref="ErrorScanFromPrecedingCall"/>.
    /// <see cref="GeometryCounts"/> carries no document of its own, so its document rides beside it.</summary>
    public static GeometryCounts? GeometryFromPrecedingCall(IModelDoc2? doc)
    {
        GeometryCounts counts;
        IModelDoc2? text;
        lock (_gate)
        {
            var entry = _geometry;
            // GeometryCounts is a value type held as nullable, so the pattern both tests for
            // presence and unwraps it.
            if (entry is not { } computed || !Adjacent(_geometryCall))
            {
                return null;
            }

            counts = computed;
            text = _geometryDoc;
        }

        return RunDocumentBinding.AreSameDocument(text, doc) == true ? counts : null;
    }

    public static void PublishGeometry(
        IModelDoc2? doc, GeometryCounts counts)
    {
        lock (_gate)
        {
            if (!Engaged)
            {
                return;
            }
            _geometry = counts;
            _geometryDoc = doc;
            _geometryCall = _call;
        }
    }

    /// <summary>
    /// Only entries are cleared, not their call stamps. A null entry is enough to force a miss.
    /// </summary>
    private static void Forget()
    {
        _errorScan = null;
        _errorScanDoc = null;
        _geometry = null;
        _geometryDoc = null;
    }

    /// <summary>An entry is adjacent when exactly one counted call has passed since it was
    /// published.</summary>
    private static bool Adjacent(long publishedAt) => Engaged && publishedAt + 1 == _call;

    /// <summary>Memo entries exist only while a batch is open and the kill switch is on —
    /// one-shot calls and disabled batches see exactly the pre-memo work.</summary>
    private static bool Engaged => _batchOpen
        && FeatureEngineEnvKeys.IsEnabled("VELLAFEN_BATCH_BASELINE_MEMO", true);
}
