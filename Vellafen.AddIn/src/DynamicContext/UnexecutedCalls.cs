using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The calls a round carried past the per-step cap: they never execute, the pane stops showing
/// them as proposed, and each gets a result saying it was not run, so every tool call in the
/// history keeps its matching result.
/// </summary>
internal static class UnexecutedCalls
{
    private static ToolFailure PastTheRoundCap => new(ToolFailureCodes.PastTheRoundCap);

    /// <summary>Settles the overflow calls' open proposals on the pane as skipped.</summary>
    internal static void WithdrawFromThePane(
        AgentActivityFeed feed, IReadOnlyList<ModelToolCall> executed, IReadOnlyList<ModelToolCall> overflow)
    {
        if (overflow.Count == 0)
            return;
        var ran = new HashSet<string>(executed.Select(call => call.ToolCallId), StringComparer.Ordinal);
        var withdrawn = new HashSet<string>(
            overflow.Select(call => call.ToolCallId).Where(id => !ran.Contains(id)), StringComparer.Ordinal);
        feed.WithdrawProposals(PastTheRoundCap, withdrawn.Contains);
    }

    /// <summary>One "not executed" result per overflow call, in the model's order.</summary>
    internal static IEnumerable<ModelPart> ResultsFor(IReadOnlyList<ModelToolCall> overflow, StepScratchState step)
    {
        foreach (var call in overflow)
        {
            // A call cut off mid-arguments was never complete, so it says so rather than naming the cap.
            var why = step.CutOffMidArguments.Contains(call.ToolCallId)
                ? $"Not executed — {call.Name}'s arguments were cut off before they were complete."
                : $"Not executed — {call.Name} was past this round's limit of tool calls. Reissue it in the next round if it is still needed.";
            yield return new ModelPart
            {
                ToolResult = new ModelToolResult
                {
                    ToolCallId = call.ToolCallId,
                    Status = ModelToolResultStatus.Error,
                    Parts =
                    [
                        new ModelPart
                        {
                            Json = ModelJson.From(new
                            {
                                success = false,
                                status = "not_executed",
                                errorType = ToolFailureCodes.PastTheRoundCap,
                                userFacingMessage = why,
                            }),
                        },
                    ],
                },
            };
        }
    }

    /// <summary>The sentence naming the calls that were written and never run.</summary>
    internal static string Describe(IReadOnlyList<string> dropped)
    {
        var names = dropped.Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return names.Count == 1
            ? $"The call to {names[0]} was written after the round's tool-call limit and never executed."
            : $"{names.Count} calls ({string.Join(", ", names)}) were written after the round's tool-call limit and never executed.";
    }
}
