using System;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>A nudge the end-of-turn gate has proposed and not yet paid for.</summary>
/// <remarks>
/// <para>
/// The ask is held until the budget is taken and the pass is done, so a correction is only applied
/// once it has actually been bought.
/// </para>
/// <para>
/// <see cref="Subject"/> is deferred like <see cref="WhenUnbought"/>: it is only read once the nudge
/// has been bought.
/// </para>
/// </remarks>
internal sealed record EndTurnNudge(
    NudgeBid Bid,
    Func<string> Subject,
    Func<GateOutcome> WhenUnbought,
    Action? OnBought = null);
