using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.AddIn.Core;
using Vellafen.Shared;
using Vellafen.AddIn.Core.DynamicContext;

namespace Vellafen.AddIn
{
    /// <summary>
    /// The local agent loop's end-turn gate corrections — the messages that steer a turn the model is
    /// trying to end — and the helpers the correction menu's <c>Offer</c> callbacks call. The
    /// messages themselves read from versioned prompt templates.
    /// </summary>
    internal static class EndTurnCorrections
    {
        internal static string BlankMacroSoContinueNatively => AgentPromptLibrary.EndTurnBlankMacro.Text;

        internal static string ReadOnlyModeLabel(TurnExecutionPolicy policy)
            => policy.Purpose == TurnPurpose.TheApprovalPlanPass
                ? "the approval plan pass"
                : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(policy.SelectedModeToken) + " Mode";

        internal static string ReadOnlyMode(TurnExecutionPolicy policy)
        {
            var template = AgentPromptLibrary.EndTurnReadOnlyMode;
            // The prompt is lead, then one of the approval-plan or otherwise sections, then tail,
            // joined by single spaces; the lead section receives the mode label.
            return template.Section("lead", ("modeLabel", ReadOnlyModeLabel(policy))) + " "
                + template.Section(policy.Purpose == TurnPurpose.TheApprovalPlanPass
                    ? "approval-plan"
                    : "otherwise") + " "
                + template.Section("tail");
        }
    }

    /// <summary>
    /// Everything the end-turn correction menu's <c>Offer</c> callbacks need about the turn
    /// that just ended without its due motion, gathered once at the single call site.
    /// </summary>
    internal sealed class EndTurnGateContext
    {
        public required BedrockToolAgentRunner Runner { get; init; }
        public required BedrockToolAgentRunner.AgentLoopState State { get; init; }
        /// <summary>The turn's final answer message.</summary>
        public required ModelMessage Output { get; init; }
        /// <summary>The token text, before any markdown stripping.</summary>
        public required string Text { get; init; }
        /// <summary>The token's parsed fence, so arms can tell a code fence from a file-block fence.</summary>
        public required AgentResponseParseResult Parsed { get; init; }
        public required bool HasAnswerToken { get; init; }
        /// <summary>The nudges' per-turn cadence gate.</summary>
        public required NudgeEvalContext EndTurnCtx { get; init; }
        public required TurnEndBudget Budget { get; init; }
        /// <summary>The turn's running loop context.</summary>
        public LoopExecutionContext Ctx => State.Ctx;
        public List<ModelMessage> Messages => State.Messages;
        public AgentSession Session => State.Session;
        public int Step => State.Step;
        public AgentPhase Phase => State.Phase;
        /// <summary>
        /// The unconstrained correction: keep the model's output, note the answer the user saw,
        /// send <paramref name="userText"/> as the next user message and let the model answer again.
        /// </summary>
        public LoopStepVerdict Correct(string userText)
        {
            // The model's output is kept in the history before the correction, so the next answer
            // sees what it said.
            Messages.Add(Output);
            // Only a turn that carried an answer token records the answer the user saw; without
            // one there is nothing shown to note.
            if (HasAnswerToken)
                State.NoteTheAnswerTheUserSaw(Parsed);
            Messages.Add(BedrockToolAgentRunner.UserTextMessage(userText));

            return LoopStepVerdict.Continue;
        }

        /// <summary>
        /// Asks the nudge arbiter for a correction; when it is not granted, the turn ends.
        /// </summary>
        public GateOutcome AskFor(string nudgeName, NudgeIntent intent, Func<string> different,
            int extraPerNudgeCallCap, Func<string> reason, Action? onBought = null)
            => GateOutcome.Nudge(new EndTurnNudge(
                new NudgeBid.FromText(nudgeName, intent, different, extraPerNudgeCallCap),
                reason,
                WhenUnbought: () => Refused(nudgeName),
                onBought));

        /// <summary>An ask whose prose lives on the nudge's own <see cref="IEndTurnNudge"/>.</summary>
        public GateOutcome AskConfigured(string nudgeName, Func<string> reason,
            Func<GateOutcome>? exitToAnswer = null, Action? onAccepted = null)
            => GateOutcome.Nudge(new EndTurnNudge(
                new NudgeBid.FromConfig(nudgeName),
                reason,
                exitToAnswer ?? (() => Refused(nudgeName)),
                onAccepted));

        /// <summary>What an ask that lost its contest (or exhausted its lifetime) collapses to.</summary>
        private GateOutcome Refused(string nudgeName)
        {
            Vellafen.AddIn.Utils.Logger.Info($"[Agent] Step {Step}: '{nudgeName}' end-turn correction was refused by the nudge arbiter " +
                "or its lifetime budget; the turn ends instead of buying another round.");
            // A refused ask lets the turn end rather than buying another round.
            return GateOutcome.Pass;
        }
    }
}
