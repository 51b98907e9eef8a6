using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// The host's half of the set's arrival: turns the service's progress into chat messages and remembers what reached
/// the user, so the gate presents what is actually on screen rather than the final set when the two differ.
///
/// One per turn, created where the turn is and handed to the service call. State is per gate: a refinement turn is a
/// new request, so it gets a fresh landing rather than inheriting the previous set.
/// </summary>
internal sealed class ConceptSetLanding : ConceptsApiClient.IConceptSetProgress
{
    private readonly IWebViewBridge _bridge;
    private readonly string _requestId;
    private readonly string _brief;
    /// <summary>
    /// Ordinal because card identities are compared exactly, never by culture or case.
    /// </summary>
    private readonly HashSet<string> _rendersOnScreen = new(StringComparer.Ordinal);
    /// <summary>Per index, what was last sent: a card is sent once by its own completion and once more by the set landing, and re-sending an identical message would be a wasted message.</summary>
    private readonly Dictionary<int, (ConceptsApiClient.ConceptOption Card, bool RenderStillComing)> _sent = new();
    /// <summary>Every moment below reads this one clock, so the numbers in the log agree.</summary>
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Stays empty until the set lands, so a failure or cancel before then reports no cards.
    /// </summary>
    private IReadOnlyList<ConceptsApiClient.ConceptOption> _landed = [];

    public ConceptSetLanding(IWebViewBridge bridge, string requestId, string brief)
    {
        _bridge = bridge;
        _requestId = requestId;
        _brief = brief;
    }

    /// <summary>Identities whose render is on screen, as sent; a replace on an identity not in here shows the placeholder.</summary>
    public IReadOnlyCollection<string> RendersOnScreen => _rendersOnScreen;

    /// <summary>Elapsed when the first card was written to the chat; null until then.</summary>
    public long? FirstCardMs { get; private set; }

    /// <summary>Elapsed when a render first landed, on any card; null while every render is still coming or none came.</summary>
    public long? FirstRenderMs { get; private set; }

    /// <summary>Elapsed when the whole set was returned; null while a set is still assembling.</summary>
    public long? LandedMs { get; private set; }

    /// <summary>What landed, ready to carry across a macro round trip rather than re-reading the chat's messages.</summary>
    public ConceptCardsOnScreen OnScreen() => new(_landed, [.. _rendersOnScreen], FirstCardMs, FirstRenderMs, LandedMs);

    /// <summary>Sends a progress message saying the concepts are still being generated.</summary>
    public Task AliveAsync() => _bridge.SendAsync(new BridgeEnvelope
    {
        Type = "macro-progress",
        RequestId = _requestId,
        Payload = AgentProgressWire.ToJObject(new MacroProgressPayload(
            AgentProgressWire.ToWirePhase(MacroProgressPhase.ConceptsGenerating),
            string.Empty)),
    });

    public async Task CardWrittenAsync(int index, ConceptsApiClient.ConceptOption card)
    {
        // Only the first card sets this; later cards and retries leave the moment unchanged.
        if (FirstCardMs is null)
        {
            FirstCardMs = _clock.ElapsedMilliseconds;
            Logger.Info($"[Concepts] CONCEPT_FIRST_CARD requestId={_requestId} ms={FirstCardMs}");
        }
        // A card arriving without an image is shown with its render still pending.
        var awaitingRender = card.ImageDataUrl is null;
        // A replace supersedes whatever a previous try put on screen under this identity.
        if (awaitingRender) _rendersOnScreen.Remove(card.Id);
        await SendCardAsync(index, card, awaitingRender).ConfigureAwait(false);
    }

    public async Task RenderArrivedAsync(int index, ConceptsApiClient.ConceptOption card, bool rendered)
    {
        // A render that failed does not count as the first render, so FirstRenderMs stays null
        // when every render fails.
        if (rendered && FirstRenderMs is null)
        {
            FirstRenderMs = _clock.ElapsedMilliseconds;
            Logger.Info($"[Concepts] CONCEPT_FIRST_RENDER requestId={_requestId} ms={FirstRenderMs}");
        }
        if (!rendered)
        {
            // A placeholder in this concept's slot and nothing more; the rest of the set is unaffected.
            Logger.Warn($"[Concepts] CONCEPT_RENDER_UNAVAILABLE requestId={_requestId} index={index} id={card.Id} " +
                        $"title='{card.Title}' — the set will present this concept without an image.");
        }
        // Either way the render is no longer coming, so the card is resent as settled.
        await SendCardAsync(index, card, awaitingRender: false).ConfigureAwait(false);
    }

    public async Task LandAsync(IReadOnlyList<ConceptsApiClient.ConceptOption> set)
    {
        // Every card, so a replace settles even if this task was scheduled before a late render's.
        for (var index = 0; index < set.Count; index++)
            await SendCardAsync(index, set[index], awaitingRender: false).ConfigureAwait(false);
        // Recorded only after every card has been sent, so OnScreen never names a set whose cards
        // the panel has not yet received.
        _landed = set;
        LandedMs = _clock.ElapsedMilliseconds;
        Logger.Info($"[Concepts] CONCEPT_SET_LANDED requestId={_requestId} ms={LandedMs} concepts={set.Count} " +
                    $"renders={_rendersOnScreen.Count} firstCardMs={FirstCardMs} firstRenderMs={FirstRenderMs}");
    }

    /// <summary>An identical send is a no-op, so a completion racing with the landing's own pass costs one message.</summary>
    private Task SendCardAsync(int index, ConceptsApiClient.ConceptOption card, bool awaitingRender)
    {
        // Equality here is record equality on the card, so a card with any changed field is
        // resent.
        if (_sent.TryGetValue(index, out var previous)
            && previous.Card == card && previous.RenderStillComing == awaitingRender)
            return Task.CompletedTask;
        // Whether the render was already on screen is read before this send can add it, so the
        // payload reflects the prior state.
        var payload = ConceptTurnComposer.BuildArrivingCardPayload(_requestId, _brief, index, card, _rendersOnScreen.Contains(card.Id), awaitingRender);
        // Recorded before the send completes, so a concurrent duplicate for this index is dropped
        // even while the first send is in flight.
        _sent[index] = (card, awaitingRender);
        // An identity counts as showing a render only once a payload actually carried one.
        if (ConceptTurnComposer.CardCarriesARender(payload)) _rendersOnScreen.Add(card.Id);
        return _bridge.SendAsync(new BridgeEnvelope { Type = "agent-concept-card", RequestId = _requestId, Payload = payload });
    }
}
