using Vellafen.AddIn.Core.Api;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// What of a concept set reached the user and when each moment of its arrival happened, in milliseconds on the
/// landing's own clock; a moment that was never reached is null.
/// </summary>
internal sealed record ConceptCardsOnScreen(
    IReadOnlyList<ConceptsApiClient.ConceptOption> Cards,
    IReadOnlyCollection<string> RendersOnScreen,
    long? FirstCardMs,
    long? FirstRenderMs,
    long? LandedMs);
