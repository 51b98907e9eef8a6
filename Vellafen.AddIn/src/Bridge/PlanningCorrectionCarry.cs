/*
 * Appends a turn's planning corrections to the text that ends the turn: onto the verification
 * summary when it has non-blank text, otherwise onto the execution target's final user summary,
 * never onto both.
 */
using Vellafen.AddIn.Core.DynamicContext;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The planning corrections travel in <see cref="BridgeMessageHandler.GenerateMacroTurn"/> rather
/// than living on the handler.
/// </summary>
internal static class PlanningCorrectionCarry
{
    internal static void IntoTerminalText(BridgeMessageHandler.GenerateMacroTurn turn)
    {
        if (turn.PlanningCorrections.Count == 0) return;
        if (!string.IsNullOrWhiteSpace(turn.VerificationSummaryText))
        {
            turn.VerificationSummaryText = HostCorrections.AppendTo(turn.VerificationSummaryText, turn.PlanningCorrections);
            return;
        }
        var target = turn.ExecutionTarget;
        // When there is neither a non-blank summary nor an execution target, the corrections are
        // appended nowhere.
        if (target != null) target.FinalUserSummary = HostCorrections.AppendTo(target.FinalUserSummary, turn.PlanningCorrections);
    }
}
