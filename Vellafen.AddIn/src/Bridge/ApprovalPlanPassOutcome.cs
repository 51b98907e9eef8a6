using Vellafen.AddIn.Core.DynamicContext;

namespace Vellafen.AddIn.Core.Bridge
{
    // The three questions the host's completion sink asks about the
    // approval-gated run just finished: did the model name any work, what is
    // the plan text it returned, and what should the transcript say.
    internal static class ApprovalPlanPassOutcome
    {
        internal static bool NamesNoWork(AgentOutcome outcome)
        {
            // Only an answer counts; any other outcome, such as a precondition, never reports that
            // no work was named.
            return outcome is AnswerOutcome answer
                && ApprovalPlanSplit.Of(answer.Text).Steps.Count == 0;
        }

        internal static string? PlanOf(AgentOutcome outcome)
        {
            // Returns null for a non-answer and for an empty answer, but keeps whitespace-only
            // text.
            return outcome is AnswerOutcome answer
                && !string.IsNullOrEmpty(answer.Text)
                ? answer.Text
                : null;
        }

        internal static string TranscriptOf(AgentOutcome outcome, string hostDefault)
        {
            // A null answer text passes through as is; the host default is used only for outcomes
            // that are neither answers nor preconditions.
            return outcome switch
            {
                AnswerOutcome answer => answer.Text,
                PreconditionOutcome precondition => precondition.Guidance,
                _ => hostDefault,
            };
        }
    }
}
