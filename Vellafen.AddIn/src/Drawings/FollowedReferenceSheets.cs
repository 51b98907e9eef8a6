using System;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The reference sheets offered against a learned standard: the stored
/// record of a reference is fetched once, within a time budget, and each
/// sheet format is offered from it.
///
/// <para>
/// A stored record is followed only when its fingerprint matches the
/// sheet's; when it does not hold every sheet format, or could not be
/// read, this machine's copy is followed instead, if it has one. When
/// the fetch does not arrive in time, the last record this machine
/// verified is used.
/// </para>
/// </summary>
internal sealed class FollowedReferenceSheets
{
    private readonly ReferenceRecordStore _records;
    private readonly ReferenceRecordCache _cache;
    private readonly ReplicaStore _replicas;
    private readonly TimeSpan _budget;

    public FollowedReferenceSheets(
        ReferenceRecordStore records,
        ReferenceRecordCache cache,
        ReplicaStore replicas,
        TimeSpan budget)
    {
        _records = records ?? throw new ArgumentNullException(nameof(records));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _replicas = replicas ?? throw new ArgumentNullException(nameof(replicas));
        _budget = budget;
    }

    /// <summary>
    /// The sheet offerer of the planning request of one learned
    /// reference. The record is fetched once, when the request is
    /// assembled, and every sheet format of the planning is offered from
    /// that one fetch.
    /// </summary>
    public async Task<Func<string, LearnedSheetRole, ReferenceSheet?>?> ForAsync(
        string standardId,
        ReferenceCandidate reference,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // Fetched once, before the offerer is returned, so every sheet format of the planning
        // shares this one fetch.
        var held = await HeldAsync(standardId, reference, ct).ConfigureAwait(false);

        return (fingerprint, role) => Followed(
            held, standardId, reference.DisplayName, fingerprint, role);
    }

    private ReferenceSheet? Followed(
        HeldRecord? held,
        string standardId,
        string reference,
        string fingerprint,
        LearnedSheetRole role)
    {
        var fromRecord = Uploaded(held, standardId, fingerprint, role);

        // The stored record wins only when it holds every sheet format; otherwise this machine's
        // copy is preferred.
        if (fromRecord is not null && held!.HoldsEverySheetFormat)
            return Said(fromRecord, $"from its stored record ({ReadBy(held.Document)})");

        var local = ReferenceSheet.Stored(_replicas, standardId, fingerprint, role);
        if (local is not null)
        {
            return Said(local, fromRecord is null
                ? "from this machine's copy, since its stored record could not be read"
                : "from this machine's copy, since its stored record's sheet format could not be fetched");
        }

        // A record without its sheet format is still used when this machine has no copy, rather
        // than offering nothing.
        if (fromRecord is not null)
            return Said(fromRecord, "from its stored record without its sheet format, which could not be fetched");

        Logger.Info(
            $"[DrawingPlan] '{reference}' has no stored record to follow and no copy on this machine");

        return null;
    }

    /// <summary>
    /// The reader version of the document, with the reader generations it
    /// was read before.
    /// </summary>
    private static string ReadBy(DrawingDocumentModel document)
    {
        // Lists the reader generations this document's reader version lacks, so the log tells how
        // current the record's reading is.
        var lacked = DdmReaderGenerations.LackedBy(document.ReaderVersion);

        return lacked is { Count: > 0 }
            ? $"{document.ReaderVersion}, read before {string.Join(", ", lacked)} were"
            : document.ReaderVersion;
    }

    private static ReferenceSheet Said(ReferenceSheet sheet, string source)
    {
        Logger.Info(
            $"[DrawingPlan] '{sheet.Reference}' is followed {source}");

        return sheet;
    }

    private async Task<HeldRecord?> HeldAsync(
        string standardId,
        ReferenceCandidate reference,
        CancellationToken ct)
    {
        try
        {
            return await HeldWithinBudgetAsync(standardId, reference, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Logger.Error(
                $"[DrawingPlan] the stored record of '{reference.DisplayName}' could not be read; this machine's copy is followed if it has one",
                ex);

            return null;
        }
    }

    private async Task<HeldRecord?> HeldWithinBudgetAsync(
        string standardId,
        ReferenceCandidate reference,
        CancellationToken ct)
    {
        var fetch = _records.HeldAsync(standardId, reference.Fingerprint, reference.DisplayName, ct);
        // The timer shares ct, so a cancelled learn ends the wait at once instead of running out
        // the budget.
        var timer = Task.Delay(_budget, ct);

        var winner = await Task.WhenAny(fetch, timer).ConfigureAwait(false);

        // A wait cancelled WITH the request is the learn being cancelled,
        // not the budget running out.
        ct.ThrowIfCancellationRequested();

        if (ReferenceEquals(winner, fetch))
            return await fetch.ConfigureAwait(false);

        // A late fetch that fails is logged; nothing else awaits it.
        _ = fetch.ContinueWith(late =>
            Logger.Warn(
                $"[DrawingPlan] the late fetch of '{reference.DisplayName}''s stored record failed: {late.Exception?.GetBaseException().Message}"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);

        Logger.Warn(
            $"[DrawingPlan] the stored record of '{reference.DisplayName}' did not arrive within {_budget.TotalSeconds:0} s; "
            + "the last record this machine verified is used, and the fetch goes on for the next drawing");

        // Can be null when this machine has never verified a record for this fingerprint.
        return _cache.Held(reference.Fingerprint);
    }

    /// <summary>
    /// The sheet format a stored record offers, when the record's
    /// fingerprint matches the sheet's. The record's model measure is
    /// used, or this machine's own when the record has none.
    /// </summary>
    private ReferenceSheet? Uploaded(
        HeldRecord? held,
        string standardId,
        string fingerprint,
        LearnedSheetRole role)
    {
        if (held is null || !DrawingFingerprintKey.Matches(held.Record.Fingerprint, fingerprint))
            return null;

        return ReferenceSheet.Of(
            held.AsReplica(held.Record.Model?.Measure ?? LocalMeasureOf(standardId, fingerprint)),
            role);
    }

    private ModelMeasure? LocalMeasureOf(string standardId, string fingerprint)
        => _replicas.ReplicaOf(standardId, fingerprint)?.Identity.Measure;
}
