using System.Collections.Concurrent;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Replica;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>Which replication holds a model, and whether the active chat is the holder.</summary>
/// <param name="Replication">
/// The holder, wherever it sits. A chat's own drawing is held in that chat's reference
/// folder, not collected for the active desk.
/// </param>
/// <param name="InChat">True when the active chat itself holds it.</param>
internal sealed record ReplicaSource(IDrawingReplication Replication, bool InChat);

/// <summary>
/// Which replication holds a drawing's reference, asked every way the add-in answers.
/// </summary>
/// <remarks>
/// A drawing opened from a chat is the chat's own: it never entered the active desk's
/// collection, so the chat's holder is asked as well.
///
/// The chat's holder answers first everywhere the active desk does.
/// </remarks>
internal sealed class ReplicaSources
{
    private readonly IDrawingReplication? _chat;
    private readonly IDrawingReplication _active;
    /// <summary>
    /// Keys ignore case, so two spellings of one model path share one lookup.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<StoredReplica?>> _ownDrawings =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Takes the chat's own holder, which may be absent.</summary>
    /// <param name="chat">The holder in the active chat, or null when there is none.</param>
    /// <param name="active">The holder in the active reference store folder.</param>
    public ReplicaSources(IDrawingReplication? chat, IDrawingReplication active)
    {
        _chat = chat;
        _active = active ?? throw new ArgumentNullException(nameof(active));
    }

    /// <summary>The holder a model's drawing lives under.</summary>
    public async Task<ReplicaSource> ForAsync(string modelPath, CancellationToken ct)
    {
        // The chat's holder is asked first; the active folder is the fallback even when it holds
        // nothing for the model.
        if (_chat is { } chat &&
            await chat.StoredForAsync(modelPath, ct).ConfigureAwait(false) is not null)
        {
            return new ReplicaSource(chat, true);
        }

        return new ReplicaSource(_active, false);
    }

    /// <summary>The same holder, when nothing is needed but its path.</summary>
    public async Task<IDrawingReplication> ReplicationForAsync(
        string modelPath, CancellationToken ct) =>
        (await ForAsync(modelPath, ct).ConfigureAwait(false)).Replication;

    /// <summary>The reference the model's own drawing was drawn from, by whichever holder keeps
    /// it.</summary>
    /// <remarks>Nothing while recreating drawings is turned off.</remarks>
    public async Task<string?> ReferenceFileAsync(string modelPath, CancellationToken ct) =>
        ReplicaPolicy.IsEnabled()
            ? (await OwnDrawingAsync(modelPath, ct).ConfigureAwait(false))?.Reference.File
            : null;

    /// <summary>The fingerprints the extension may learn from this model, wherever it's asked
    /// about.</summary>
    /// <remarks>
    /// Only its own. Another drawing's fingerprint can name this part too.
    /// </remarks>
    public async Task<IReadOnlyCollection<string>?> LearnedFingerprintsAsync(
        string modelPath, CancellationToken ct)
    {
        var own = await OwnDrawingAsync(modelPath, ct).ConfigureAwait(false);
        // An unknown model gives null rather than an empty list, so callers can tell "no own
        // drawing" from "no fingerprints".
        return own is null ? null : new[] { own.Fingerprint };
    }

    public async Task<ReplicaCandidates> CandidatesAsync(
        IReadOnlyList<AttachedReference> attached, IReadOnlyList<string> modelPaths,
        CancellationToken ct)
    {
        var active = await _active.CandidatesAsync(attached, modelPaths, ct).ConfigureAwait(false);

        // With no chat holder the active candidates are returned as they stand.
        if (_chat is not { } chat)
        {
            return active;
        }

        var inChat = await chat.CandidatesAsync(attached, modelPaths, ct).ConfigureAwait(false);

        var chatHolds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Each model is asked one at a time, so a chat holding many models costs one lookup per
        // model on top of the candidate query.
        foreach (var modelPath in modelPaths)
        {
            if (await chat.StoredForAsync(modelPath, ct).ConfigureAwait(false) is not null)
            {
                chatHolds.Add(modelPath);
            }
        }

        // The set tells ChatFirst which models the chat holds, so the chat's candidate is kept
        // over the active one for those.
        return ReplicaCandidates.ChatFirst(inChat, active, chatHolds.ToReadOnlySet());
    }

    /// <summary>The model's own drawing, resolved once per model and kept unless the lookup
    /// failed or was cancelled.</summary>
    private Task<StoredReplica?> OwnDrawingAsync(string modelPath, CancellationToken ct)
    {
        var task = _ownDrawings.GetOrAdd(modelPath, model => StoredWhereItIsAsync(model, ct));
        if (task.IsFaulted || task.IsCanceled)
        {
            _ownDrawings.TryRemove(new KeyValuePair<string, Task<StoredReplica?>>(modelPath, task));
            task = _ownDrawings.GetOrAdd(modelPath, model => StoredWhereItIsAsync(model, ct));
        }

        return task;
    }

    private async Task<StoredReplica?> StoredWhereItIsAsync(string modelPath, CancellationToken ct)
    {
        // The holder is resolved first and then asked again, so the chat's holder is queried twice
        // when it holds the model.
        var replication = await ReplicationForAsync(modelPath, ct).ConfigureAwait(false);
        return await replication.StoredForAsync(modelPath, ct).ConfigureAwait(false);
    }
}

/// <summary>A replica target paired with the reading of its reference model.</summary>
public sealed record RecordedModel(ReplicaTarget Target, ReferenceModelReading? Reading = null);
