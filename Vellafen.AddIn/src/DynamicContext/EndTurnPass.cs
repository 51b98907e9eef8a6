using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One end-of-turn event: what the controllers said about ending the turn here, and what this turn
/// still had to spend.
/// </summary>
/// <remarks>
/// Findings and nudge asks are collected here rather than acted on at once; the asks are only
/// bought when <see cref="Settle"/> runs, and at most one correction reaches the generator.
/// </remarks>
internal sealed class EndTurnPass
{
    // Findings collected over the pass, added to the ledger once.
    private readonly List<HostFinding> _findings = [];
    // Asks held in the order the controllers entered them.
    private readonly List<EndTurnNudge> _asked = [];

    private bool _disclosed;

    /// <summary>
    /// Records one controller's outcome.
    /// </summary>
    /// <remarks>
    /// A <see cref="GateOutcome.Termination"/> comes back instead of being recorded, because which
    /// one wins turns on the budget the pass has not yet spent.
    /// </remarks>
    internal GateOutcome.Termination? Collect(GateOutcome outcome)
    {
        switch (outcome)
        {
            case GateOutcome.Passed:
                return null;
            // Factories are invoked here, at collection, and not later.
            case GateOutcome.HostResolution { Resolve: var resolve }:
                _findings.AddRange(resolve());
                return null;
            case GateOutcome.Disclosure { Finding: var finding }:
                _findings.Add(finding());
                return null;
            case GateOutcome.NudgeAsked { Ask: var ask }:
                _asked.Add(ask);
                return null;
            case GateOutcome.Termination termination:
                return termination;
            default:
                // Any GateOutcome subtype not listed here fails loudly rather than being ignored.
                throw new ArgumentOutOfRangeException(nameof(outcome), outcome.GetType().Name);
        }
    }

    /// <summary>
    /// Buy the asks the budget admits and return what to do about the turn ending.
    /// </summary>
    /// <remarks>
    /// The admission is by <b>nudge</b>: asks are bought in order until the budget's number of
    /// nudges per turn end is reached.
    /// </remarks>
    internal LoopStepVerdict? Settle(EndTurnGateContext gate, TurnEndBudget budget)
    {
        // Buying happens before any fallback is read, so whether a terminating fallback can end
        // the turn is known once every ask has had its chance.
        var bought = BuyUpTo(gate, budget.NudgesPerTurnEnd);

        // The list is copied because Collect on a fallback can add to the pass while this loop
        // runs. A fallback that is itself a nudge is refused, so an unbought ask never queues
        // another ask.
        foreach (var nudge in _asked.Where(nudge => !bought.ContainsKey(nudge.Bid.Name)).ToList())
        {
            var fallback = nudge.WhenUnbought();
            if (fallback is GateOutcome.NudgeAsked)
            {
                throw new InvalidOperationException(
                    $"'{nudge.Bid.Name}' asks for a second nudge when its first was not bought");
            }

            // A fallback that terminates only ends the turn when no nudge was bought.
            if (Collect(fallback) is { } termination && bought.Count <= 0)
            {
                return Terminated(gate, termination);
            }
        }

        // Flush runs before the correction is built, so the same findings are both logged and
        // appended to the message.
        Flush(gate);

        // Only one correction enters the generator, with the collected findings appended to it.
        return bought.Count == 0
            ? null
            : gate.Correct(OneMessage(string.Join("\n\n", bought.Values.Select(static result => result.Message))));
    }

    /// <summary>The turn is decided; what this turn said still has to be seen, and logged.</summary>
    internal LoopStepVerdict Terminated(EndTurnGateContext gate, GateOutcome.Termination termination)
    {
        // Flush comes before reading the verdict, so an early end still records what the
        // controllers found.
        Flush(gate);
        return termination.Verdict();
    }

    /// <summary>
    /// Buy the held asks in place order until there are enough.
    /// </summary>
    private Dictionary<string, NudgeResult> BuyUpTo(EndTurnGateContext gate, int howMany)
    {
        var bought = new Dictionary<string, NudgeResult>(StringComparer.Ordinal);

        foreach (var nudge in _asked)
        {
            // Checked before each purchase: with a limit of 1, the first ask that TryBuy accepts
            // stops the loop. A null from TryBuy spends nothing and the next ask is tried.
            if (bought.Count >= howMany)
            {
                break;
            }

            var result = gate.State.NudgeController.TryBuy(nudge.Bid, gate.EndTurnCtx);
            if (result is null)
            {
                continue;
            }

            // Keyed by bid name, which is how Settle later tells bought asks from unbought ones.
            bought[nudge.Bid.Name] = result;
            // OnBought and Subject run only after a successful purchase, which keeps the deferral
            // the nudge record promises.
            nudge.OnBought?.Invoke();
            Logger.Warn($"[Agent] Step {gate.Step} ({gate.Phase}): [{result.Name}] #{result.FireCount}: {nudge.Subject()}");
        }

        return bought;
    }

    /// <summary>
    /// For example, the judgment "J" with two findings "A" and "B" becomes "J\n\nA\n\nB".
    /// </summary>
    private string OneMessage(string judgment) => _findings.Count == 0
        ? judgment
        : judgment + "\n\n" + string.Join("\n\n", _findings.Select(static finding => finding.Transcript));

    /// <summary>
    /// Puts every finding into the ledger once, so the turn can be decided by it.
    /// </summary>
    private void Flush(EndTurnGateContext gate)
    {
        // The flag makes a second call a no-op, so findings enter the ledger at most once per
        // pass. An empty pass returns without setting the flag.
        if (_disclosed || _findings.Count == 0)
        {
            return;
        }

        _disclosed = true;
        gate.Ctx.Ledger.FindingsTheTurnEndedOn.AddRange(_findings);

        // Logs count and step, never the finding itself.
        Logger.Warn($"[Agent] Step {gate.Step} ({gate.Phase}): {_findings.Count} finding(s) the turn ends on.");
    }
}
