namespace Vellafen.FeatureEngine.Operations.CombineBodies;

/// <summary>The result of <see cref="BodyBooleanEngine.Run"/>.</summary>
/// <remarks>
/// Bodies are tracked by NAME here because that is what the visible vocabulary
/// speaks: <c>list_bodies</c>, the topology report and every refusal message
/// all name a body, and a name still identifies it after SolidWorks has
/// replaced the body object beneath it.
/// </remarks>
internal sealed record BodyBooleanOutcome(
    bool Success,
    IReadOnlyList<string> CreatedFeatures,
    IReadOnlyList<string> ConsumedBodies,
    IReadOnlyList<string> UntouchedTools,
    int SolidBodiesBefore,
    int SolidBodiesAfter,
    string? Failure = null,
    string? Resolution = null)
{
    /// <summary>
    /// A refusal changes nothing, so the body count after is reported as the count before and all
    /// lists are empty.
    /// </summary>
    public static BodyBooleanOutcome Failed(string failure, string resolution, int before) =>
        new(
            Success: false,
            CreatedFeatures: Array.Empty<string>(),
            ConsumedBodies: Array.Empty<string>(),
            UntouchedTools: Array.Empty<string>(),
            SolidBodiesBefore: before,
            SolidBodiesAfter: before,
            Failure: failure,
            Resolution: resolution);
}
