/*
 * Bundles an opening turn's request, payload and mode policy with the flags that decide whether a
 * concept set may open.
 */
using Vellafen.AddIn.Core.DynamicContext;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Concepts
{
    public sealed record AgentOpeningTurn(
        string UserRequest,
        JObject Payload,
        TurnExecutionPolicy TurnPolicy,
        bool HasUploads,
        bool IsApprovalPlanPass,
        bool ConceptsWithheldByTheHost);
}
