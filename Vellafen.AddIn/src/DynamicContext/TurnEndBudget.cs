namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>The turn-end budget, stated in nudges rather than controllers bought.</summary>
/// <remarks>
/// <para>
/// The generator only ever sees one message at the end-of-turn gate, so the limit is a
/// <b>count of nudges</b>, which is what this names.
/// </para>
/// <para>
/// <see cref="OfTheTurn"/> allows one nudge per turn end and carries a correction lifetime cap of three.
/// </para>
/// </remarks>
internal sealed record TurnEndBudget(int NudgesPerTurnEnd, int CorrectionLifetimeCap)
{
    /// <summary>
    /// With one nudge per turn end, the pass buys the first ask TryBuy accepts and no further ones.
    /// </summary>
    internal static TurnEndBudget OfTheTurn { get; } = new(NudgesPerTurnEnd: 1, CorrectionLifetimeCap: 3);
}
