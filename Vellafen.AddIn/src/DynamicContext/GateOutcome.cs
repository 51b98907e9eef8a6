using System;
using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What one controller's <c>OnBeforeNextStep</c> decided about ending the turn here.</summary>
/// <remarks>
/// Every outcome that carries something to read holds it as a factory, so it is read once, at its
/// single place in the pass.
/// </remarks>
internal abstract record GateOutcome
{
    /// <summary>Say nothing — the loop step and the next run at once.</summary>
    internal static GateOutcome Pass { get; } = new Passed();

    /// <summary>
    /// Resolve the turn on the model's behalf, once the cap has allowed it.
    /// </summary>
    internal static GateOutcome HostResolved(Func<IReadOnlyList<HostFinding>> resolve) => new HostResolution(resolve);

    /// <summary>Ask the generator to continue, compelling exactly one action.</summary>
    internal static GateOutcome Nudge(EndTurnNudge nudge) => new NudgeAsked(nudge);

    /// <summary>Withhold one finding from this turn, for the next one.</summary>
    internal static GateOutcome Disclose(Func<HostFinding> finding) => new Disclosure(finding);

    /// <summary>
    /// End the turn against the named controller's verdict.
    /// </summary>
    internal static GateOutcome Terminate(Func<LoopStepVerdict> verdict) => new Termination(verdict);

    /// <summary>A controller that had nothing to say at this gate.</summary>
    internal sealed record Passed : GateOutcome;

    /// <inheritdoc cref="HostResolved(Func{IReadOnlyList{HostFinding}})"/>
    internal sealed record HostResolution(Func<IReadOnlyList<HostFinding>> Resolve) : GateOutcome;

    /// <inheritdoc cref="Nudge(EndTurnNudge)"/>
    internal sealed record NudgeAsked(EndTurnNudge Ask) : GateOutcome;

    /// <inheritdoc cref="Disclose(Func{HostFinding})"/>
    internal sealed record Disclosure(Func<HostFinding> Finding) : GateOutcome;

    /// <inheritdoc cref="Terminate(Func{LoopStepVerdict})"/>
    internal sealed record Termination(Func<LoopStepVerdict> Verdict) : GateOutcome;
}
