/*
 * Lists the model-mutating tool calls in a round that did not land as intended. Each is a phrase
 * such as "name (feature) was blocked". Calls that do not mutate the model are skipped, and so are
 * calls for which WhatHappenedTo reports nothing.
 */
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static class RoundChanges
{
    internal static IReadOnlyList<string> ThatDidNotLand(IEnumerable<ToolCallState> round, IReadOnlyDictionary<string, MutationReceipt> receipts)
    {
        var blocked = new List<string>();
        foreach (var call in round)
        {
            if (!AgentToolRegistry.IsModelMutating(call.Name)) continue;

            var what = WhatHappenedTo(call, receipts);
            if (what == null) continue;

            var name = AgentRunOrchestrator.TryExtractResultFeatureName(call.Result);
            // The feature name appears only when it can be extracted from the call's result.
            blocked.Add(name != null ? $"{call.Name} ({name}) {what}" : $"{call.Name} {what}");
        }

        return blocked;
    }

    /// <summary>
    /// Maps the call's settled stage to a phrase, or to null when there is nothing to report. A
    /// succeeded call is reported only when a receipt contradicts its result.
    /// </summary>
    private static string WhatHappenedTo(ToolCallState call, IReadOnlyDictionary<string, MutationReceipt> receipts)
    {
        switch (call.Settlement(call.ResultOrEmpty).Stage)
        {
            case ToolCallStage.Failed:
                {
                    return "failed";
                }
            case ToolCallStage.Skipped:
                {
                    return "was skipped";
                }
            case ToolCallStage.Blocked:
                {
                    return "was blocked";
                }
            case ToolCallStage.Succeeded:
                {
                    var contradicted = ToolCallReceipt.ContradictedReceiptOf(call.Result, receipts);
                    return contradicted != null ? "landed, but the host's readback contradicts it" : null;
                }
            default:
                {
                    return null;
                }
        }
    }
}
