using System.Diagnostics.CodeAnalysis;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Bridge;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// A set of options the user has been asked to choose between. While the set is
/// parked, the next turn in that chat can carry the labels the add-in drew from it
/// as quick replies.
/// </summary>
/// <remarks>
/// This record remembers, between turns, that for this brief these are the framings
/// on offer, so a click can be told apart, by name, from anything the engineer typed.
/// Sets are parked per request; see <see cref="ConceptSetMemory.Park"/>.
/// </remarks>
internal sealed record ParkedConceptSet(
    TurnStart Turn,
    string Brief,
    ObjectToBuild BriefAsks,
    IReadOnlyList<ConceptsApiClient.ConceptOption> Concepts,
    DateTimeOffset ParkedAt,
    Task Settled)
{
    /// <summary>The chat the set is offered in.</summary>
    public string? ChatId => Turn.ChatId;

    /// <summary>
    /// Whether the set has outlived its welcome.
    /// <see cref="ConceptSetMemory.AwaitingAnAnswer(string)"/> asks this on every
    /// look. The clock was taken when the set was parked.
    /// </summary>
    public bool HasExpired(DateTimeOffset now)
        => ParkedAt < now - ConceptSetMemory.Ttl;
}

/// <summary>
/// An option the engineer has picked from a parked set, so a later rebuild of the
/// gate that set belongs to can be told apart from a brand-new instruction.
/// </summary>
/// <remarks>
/// Remembered per set: picking again from the same set overwrites the record.
/// </remarks>
internal sealed record PickedConcept(
    ParkedConceptSet Set,
    ConceptsApiClient.ConceptOption Concept,
    DateTimeOffset PickedAt);

/// <summary>
/// The add-in's memory of the concept sets it has drawn options from, and the option
/// picked from each. Process memory, idempotent keyed writes, no locking of its own.
/// </summary>
internal sealed class ConceptSetMemory
{
    /// <summary>
    /// How long an offer stays live. The clock discards an offer the engineer has
    /// walked away from, so a quick reply does not outlive its own choice.
    /// </summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Every expiry check and timestamp in this class reads this one clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>Requests the add-in has offered options under — awaiting the engineer's answer.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ParkedConceptSet> _awaitingAnAnswer
        = new(StringComparer.Ordinal);

    /// <summary>The option each gate is currently built from — for rebuilds the brief does not ask for.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PickedConcept> _picked = new(StringComparer.Ordinal);

    /// <summary>
    /// Tests can pass a fixed clock; otherwise UTC time is used, so expiry does not shift with the
    /// local time zone.
    /// </summary>
    public ConceptSetMemory(Func<DateTimeOffset>? now = null) => _now = now ?? (() => DateTimeOffset.UtcNow);

    /// <summary>
    /// Remember the set the user was just offered options from. No-op — returns null —
    /// for an empty set.
    /// </summary>
    public ParkedConceptSet? Park(
        TurnStart turn,
        string brief,
        ObjectToBuild briefAsks,
        IReadOnlyList<ConceptsApiClient.ConceptOption> concepts,
        Task settled)
    {
        // An empty list is never parked, so any parked set always holds at least one option to
        // pick from.
        if (concepts.Count == 0) return null;
        // The park time comes from the injected clock, and HasExpired measures the thirty-minute
        // window against it.
        var parked = new ParkedConceptSet(turn, brief, briefAsks, concepts, _now(), settled);
        // Parking again under the same request id replaces the earlier set, so the later offer and
        // its clock win.
        _awaitingAnAnswer[turn.RequestId] = parked;
        return parked;  // keyed by REQUEST, not chat id: the add-in may fire two requests in one chat
    }

    /// <summary>The set a request was offered options under, while it is still awaiting the engineer and has not expired.</summary>
    public ParkedConceptSet? AwaitingAnAnswer(string? requestId)
    {
        // Null, empty or whitespace ids are never looked up, so such a request never matches a
        // parked set.
        if (string.IsNullOrWhiteSpace(requestId)) return null;
        // An expired set stays in the dictionary and is only reported as absent. It is removed by
        // DropExpired, TryTakeTheAnswer or a forget call.
        return _awaitingAnAnswer.TryGetValue(requestId, out var parked) && !parked.HasExpired(_now())
            ? parked
            : null;
    }

    /// <summary>
    /// Take the offer a request was carrying, whether or not the engineer then picked
    /// one of its options. Removal makes the write the claim: a second take for the
    /// same id finds nothing.
    /// </summary>
    public bool TryTakeTheAnswer(string? requestId, [MaybeNullWhen(false)] out ParkedConceptSet parked)
    {
        // The out value is set first so the blank-id path still leaves it null when false is
        // returned.
        parked = null;
        // TryRemove is the claim: when two callers race for the same request id, only one gets
        // true and the set, and the other sees false with parked left null.
        return !string.IsNullOrWhiteSpace(requestId) && _awaitingAnAnswer.TryRemove(requestId, out parked);
    }

    /// <summary>
    /// Forget everything: every unanswered set and every remembered pick.
    /// </summary>
    public void ForgetEverySet()
    {
        // Picks are cleared after the unanswered sets, so this call also clears what
        // ForgetEveryUnansweredSet would leave.
        ForgetEveryUnansweredSet();
        _picked.Clear();
    }

    /// <summary>
    /// Forget every parked set still waiting on an answer, leaving what the engineer
    /// has already picked from.
    /// </summary>
    public int ForgetEveryUnansweredSet()
        => HeldGates.ForgetEvery(_awaitingAnAnswer);

    /// <summary>
    /// Record which option a set's gate is now being built from, so an automatic
    /// rebuild of that gate can build from the same plan.
    /// </summary>
    public void RememberThePick(ParkedConceptSet set, ConceptsApiClient.ConceptOption concept)
        => _picked[set.Turn.RequestId] = new PickedConcept(set, concept, _now());

    /// <summary>
    /// The option a gate's most recent pick is built from, or null when that choice
    /// is stale (older than <see cref="Ttl"/>), was made in another chat, or names a
    /// different option than the rebuild.
    /// </summary>
    public PickedConcept? ThePickToRebuild(ConceptRebuild rebuild, string? chatId)
    {
        // Picks are keyed by the gate's request id, the same key RememberThePick wrote from the
        // set's turn.
        if (!_picked.TryGetValue(rebuild.GateRequestId, out var picked)) return null;
        // A pick lives thirty minutes from when it was made, not from when its set was parked. A
        // set parked at 10:00 and picked at 10:25 keeps its pick until 10:55.
        if (picked.PickedAt < _now() - Ttl) return null;
        // The set remembers which chat it was offered in; a click from a DIFFERENT chat
        // lands on a brief the model never saw.
        if (!string.Equals(picked.Set.ChatId, chatId, StringComparison.Ordinal)) return null;
        // And the rebuild must still be about THAT option.
        return string.Equals(picked.Concept.Id, rebuild.ConceptId, StringComparison.Ordinal) ? picked : null;
    }

    /// <summary>Drop every remembered set older than the window.</summary>
    public void DropExpired()
    {
        // A taken offer is already removed, so only the untaken ones can come due here.
        foreach (var (key, value) in _awaitingAnAnswer)
            if (value.HasExpired(_now())) _awaitingAnAnswer.TryRemove(key, out _);

        // Picks have their own window, so an answered gate's pick is swept separately from the
        // unanswered sets above.
        foreach (var (key, value) in _picked)
            if (value.PickedAt < _now() - Ttl) _picked.TryRemove(key, out _);
    }
}
