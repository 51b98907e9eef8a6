using System;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>A contributor-submitted <i>bid</i> in the <see cref="NudgeArbitrator"/>'s auction. The arbitrator collects
/// one bid per contributor that has a nudge ready, then picks the single most important one, so at most one nudge is
/// delivered per prompt (they are ranked by the <see cref="NudgeIntent"/>, not packed together). Polymorphic rather than a
/// single flat type because the two contributor kinds deliver a nudge differently: <see cref="FromConfig"/> is the managed path (the
/// PropertyManager-page lifecycle nudges), the other a direct text contributor whose message is delivered
/// verbatim.</summary>
public abstract record NudgeBid(string Name)
{
    /// <summary>A managed nudge from a <see cref="NudgeConfig"/>: its own window / rate budget, firing policy, and message
    /// construction, with its intent taken from the config. The arbitrator checks the window and policy, then builds the
    /// message and records the fire via <see cref="NudgeRegistry.RecordFire"/>.</summary>
    public sealed record FromConfig(string Name) : NudgeBid(Name);

    /// <summary>A text contributor: it already decided whether and what to say, so there is no separate policy gate; the
    /// bid carries the text to surface, how hard to push it, and its lifetime cap.
    /// <para>
    /// <see cref="Message"/> is a lazy delegate, captured when the subsystem builds its report but not invoked by the
    /// arbitrator until this bid wins: the subsystem's snapshot is read under lock at auction time, so strings for bids
    /// that lose are never materialised. A contributor that doesn't reference any snapshot state can still pass a
    /// constant (e.g. <c>Intent == Off ? () => "" : () => "…"</c> is the existing "quiet when Off" pattern; the lambda
    /// just defers it).
    /// </para></summary>
    public sealed record FromText(string Name, NudgeIntent Intent, Func<string> Message, int LifetimeCap) : NudgeBid(Name);
}
