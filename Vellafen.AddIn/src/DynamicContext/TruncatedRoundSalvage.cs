using System.Collections.Generic;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// What the output cap takes inside the ROUND that hit it.
///
/// <para>A truncated conservative-mode round comes back with NO answer — the provider reports an
/// empty blocked final message — and between 2026-06-03 and vertex-manager 2026.07.27 the gateway
/// salvaged ZERO of its tool calls from that round, charging the operator's tokens for nothing.
/// vertex-manager 2026.07.28 packs the COMPLETE <c>tool_use</c> blocks of a truncated round (a
/// block cut mid-arguments is never one) into an opaque <c>toolUseSalvage</c> envelope riding the
/// wire's <see cref="ModelMessage.Extensions"/> bag; the client echoes it back verbatim as an
/// ASSISTANT message.</para>
///
/// <para>Echoing them is the correct side of the loop: the calls directly above this line really
/// executed against SOLIDWORKS and the turn asks nothing of the model in exchange, so the next
/// round proceeds at what the host already did — NEVER at what the model dreamt it had done. The
/// echoed message carries no prose, so it also serves as the next user turn: the conservative
/// tape's cap is exactly twice the host's 8-round conversation budget, which makes a salvaged
/// final alternation-legal at every NON-final round (its message after it is the result turn) —
/// and the final round's answer is built BY that turn.</para>
///
/// <para>Older wires emit neither the envelope nor an answer, so every caller below degrades to
/// the text-only handling the loop always had.</para>
/// </summary>
internal static class TruncatedRoundSalvage
{
    /// <summary>
    /// Logs that a truncated round still carried complete calls, and records the ids of the
    /// calls it cut mid-arguments both in the ledger's <c>DroppedPastTheRoundCap</c> set and in
    /// the step's <c>CutOffMidArguments</c>, so neither reads them as run. A round with no such
    /// ids records nothing.
    /// </summary>
    internal static void Record(
        LoopExecutionContext ctx,
        IReadOnlyList<string>? cutOffMidArguments,
        int step,
        AgentPhase phase)
    {
        // An empty list is normalised to null so the log line and the early return treat it
        // exactly like a missing one.
        var ids = cutOffMidArguments is { Count: > 0 } ? cutOffMidArguments : null;
        Logger.Warn(
            $"[Agent] Step {step} ({phase}): truncated output still has complete tool_use block(s) — salvaging " +
            (ids is null
                ? "them."
                : "them; " + string.Join(", ", ids) + " was cut mid-arguments and is recorded as never run."));

        // The warning is logged either way; only the bookkeeping depends on having cut-off ids.
        if (ids is null)
            return;

        // The same ids go into both sets, so the ledger and the step agree on which calls never
        // ran.
        ctx.Ledger.DroppedPastTheRoundCap.AddRange(ids);
        ctx.Step.CutOffMidArguments.AddRange(ids);
    }
}
