using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vellafen.Drawings.Contracts;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Planning;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// One batch that ended before it finished every drawing it planned.
/// </summary>
/// <remarks>
/// Survives a restart as JSON, so a later session can offer to continue it.
/// </remarks>
internal sealed record UnfinishedBatch(
    string Id,
    string Assembly,
    AssemblyBatchSelection Selection,
    DrawingRequest Request,
    string Words,
    IReadOnlyList<string> PickBasis)
{
    /// <summary>The assembly's file name without its folder, as the offer names it.</summary>
    public string AssemblyName => Path.GetFileName(Assembly);

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Null when the stored text cannot be read — an upgrade can change the record's shape, and a
    /// batch left over from before it must not fail the connect that reads it.
    /// </summary>
    public static UnfinishedBatch FromJson(string json)
    {
        // Only a JsonException is caught; a null string passed in still throws.
        try { return JsonSerializer.Deserialize<UnfinishedBatch>(json); }
        catch (JsonException ex)
        {
            Logger.Warn($"[Drawings] the batch the last session left unfinished could not be read, so it is not offered: {ex.Message}");
            return null;
        }
    }
}

/// <summary>
/// The live batch of this session: what is running now, and what the chat is offering to continue.
/// One slot for each.
/// </summary>
internal sealed class UnfinishedBatches
{
    private readonly System.Action<string> _hold;
    private readonly object _gate = new();
    private string _running;
    private UnfinishedBatch _offered;

    public UnfinishedBatches(System.Action<string> hold)
    {
        _hold = hold ?? throw new System.ArgumentNullException(nameof(hold));
    }

    /// <summary>The one recovery record this session keeps, published where the last session looks for it.</summary>
    public static UnfinishedBatches OfThisSession { get; } =
        new(SessionSentinel.HoldUnfinishedBatch);

    /// <summary>
    /// A plan is starting. Continuable only when it was scoped from the stored standard and is not
    /// referenced-only. Returns the batch's id, or null when it is not continuable.
    /// </summary>
    public string Started(
        string assembly,
        AssemblyBatchSelection selection,
        DrawingRequest request,
        string words,
        IReadOnlyList<string> pickBasis,
        bool fromTheStoredStandard)
    {
        System.ArgumentNullException.ThrowIfNull(selection);
        // A batch that is not continuable never replaces the running id or the held record, so an
        // earlier running batch keeps its slot.
        if (!fromTheStoredStandard || selection.ReferencedOnly) return null;

        UnfinishedBatch batch = new(
            System.Guid.NewGuid().ToString("N"), assembly, selection, request, words, pickBasis);
        // The running id is set before the record is held, so a Finished for this id that arrives
        // meanwhile can already clear it.
        lock (_gate) { _running = batch.Id; }
        // Holding the record outside the lock keeps the session callback from running under the
        // gate.
        _hold(batch.ToJson());
        return batch.Id;
    }

    /// <summary>
    /// The batch finished, was dismissed, or failed: what it held has been handled. Ids that no
    /// longer match are left alone, so a late "done" cannot clear a newer batch's record.
    /// </summary>
    public void Finished(string id)
    {
        lock (_gate)
        {
            // Ordinal match on the running id only; a null id or an older batch's id returns
            // without clearing anything.
            if (id == null || !string.Equals(_running, id, System.StringComparison.Ordinal)) return;
            _running = null;
        }
        // Clearing the held record follows the lock release, the same order Started uses.
        _hold(null);
    }

    /// <summary>
    /// Offer the most recent unfinished batch that the earlier sessions left behind.
    /// </summary>
    public void OfferFrom(IReadOnlyList<SessionExit> exits)
    {
        System.ArgumentNullException.ThrowIfNull(exits);
        // Newest heartbeat first, with a missing heartbeat sorted last; blank or unreadable
        // records are skipped, so an older readable batch is offered when the newest cannot be
        // read.
        UnfinishedBatch offered = exits
            .OrderByDescending(exit => exit.LastHeartbeatUtc ?? System.DateTime.MinValue)
            .Select(exit => exit.UnfinishedBatch)
            .Where(json => !string.IsNullOrWhiteSpace(json))
            .Select(UnfinishedBatch.FromJson)
            .OfType<UnfinishedBatch>()
            .FirstOrDefault();
        // Replaces any earlier offer, including with null when no exit left a readable batch.
        lock (_gate) { _offered = offered; }
        if (offered != null)
            Logger.Info($"[Drawings] the last session ended before the batch for '{offered.AssemblyName}' finished; continuing it is offered");
    }

    /// <summary>The batch to offer in the chat, or null.</summary>
    public UnfinishedBatch ToShow()
    {
        lock (_gate) { return _offered; }
    }

    /// <summary>
    /// The user dismissed the offer, so the batch is no longer offered.
    /// </summary>
    public void Dismissed(string id)
    {
        UnfinishedBatch dismissed;
        lock (_gate)
        {
            // Only the batch currently offered can be dismissed; a stale id leaves the offer in
            // place.
            dismissed = _offered is { } offer && string.Equals(offer.Id, id, System.StringComparison.Ordinal)
                ? offer
                : null;
            if (dismissed != null) _offered = null;
        }
        if (dismissed != null)
            Logger.Info($"[Drawings] continuing the batch for '{dismissed.AssemblyName}' was dismissed, so it is no longer offered");
    }

    /// <summary>
    /// Apply a continuation the operator asked for. A stale id is refused rather than guessed at,
    /// because the assembly and request behind it are what the turn runs on.
    /// </summary>
    public UnfinishedBatch Resume(JObject turn, Vellafen.Drawings.Session.DrawingChatSessions sessions, string chatId)
    {
        System.ArgumentNullException.ThrowIfNull(sessions);
        string id = turn?["continueBatch"]?.ToString();
        // Take clears the offer, so one offered batch can be resumed only once.
        if (string.IsNullOrEmpty(id) || Take(id) is not { } batch) return null;

        // The turn is rewritten to keep the drawings already made and to aim at the batch's own
        // assembly, whatever the turn named.
        turn["keepExisting"] = true;
        turn["targetModelPath"] = batch.Assembly;
        // A batch with no pick basis leaves the chat's part pick list as it was.
        if (batch.PickBasis is { } basis) sessions.RememberPartPickList(chatId, basis);
        Logger.Info($"[Drawings] continuing the batch for '{batch.AssemblyName}' and keeping the drawings it already made");
        return batch;
    }

    private UnfinishedBatch Take(string id)
    {
        lock (_gate)
        {
            // Comparison and clearing happen under one lock, so two turns racing for the same id
            // cannot both take the batch.
            if (_offered is not { } offer || !string.Equals(offer.Id, id, System.StringComparison.Ordinal))
            {
                Logger.Info("[Drawings] a turn asked to continue a batch this session does not offer, so it is routed like any request");
                return null;
            }
            _offered = null;
            return offer;
        }
    }
}
