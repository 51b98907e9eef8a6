using Vellafen.AddIn.Core.DynamicContext;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// The plan the user approved in the approval conversation, carried onto the
    /// request that builds it so the model treats it as already reviewed.
    /// </summary>
    internal static class ApprovedPlan
    {
        private const string PayloadKey = "approvedPlan";

        private const string Directive = "The user reviewed and approved the plan below before this build started, "
            + "and pressed Build in Agent Mode. Build exactly this plan, in this order, without asking the user "
            + "to sketch or select anything by hand. If a step cannot be built as approved, stop at that step "
            + "and say which one and why instead of substituting a different approach.";

        /// <summary>Sets — or, for an empty plan, removes — the carried plan text on a run envelope's payload.</summary>
        internal static void Attach(JObject payload, string? planText)
        {
            // A null, empty or whitespace plan clears any earlier carried plan instead of leaving
            // a stale one.
            if (string.IsNullOrWhiteSpace(planText))
            {
                payload.Remove(PayloadKey);
                return;
            }
            payload[PayloadKey] = planText;
        }

        /// <summary>True when an envelope payload carries an approved plan.</summary>
        internal static bool IsCarriedBy(JObject? payload) => PlanIn(payload) != null;

        /// <summary>The request with the approved plan attached as host context; unchanged when none is carried.</summary>
        internal static TurnRequest Onto(TurnRequest request, JObject? payload)
        {
            // A whitespace-only stored value counts as no plan, matching the rule Attach uses.
            var plan = PlanIn(payload);
            return plan == null
                ? request
                : request.WithHostContext(
                    "[APPROVED_PLAN]",
                    Directive + "\n\n" + PromptSanitizer.SanitizeUserRequest(plan, 24000));
        }

        private static string? PlanIn(JObject? payload)
        {
            var text = payload?[PayloadKey]?.ToString();
            // ToString on a non-string token, such as an object, yields its JSON text, which is
            // then taken as the plan.
            return text == null || string.IsNullOrWhiteSpace(text) ? null : text;
        }
    }
}
