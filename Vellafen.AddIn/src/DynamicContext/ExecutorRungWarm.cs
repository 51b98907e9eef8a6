using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One decision about warming the executor rung while the planner's round is still on the
/// wire, separated from the round itself. While that round is in flight, the speculative
/// re-issue below writes the tool block and the assembled messages under the executor
/// rung's effort tier, so the executor's first round can read that prefix instead of
/// writing it. The transport is injected, so this is unit-testable with no network.
/// </summary>
internal static class ExecutorRungWarm
{
    /// <summary>
    /// Whether a tool round is due to warm the executor rung: only for a mutating turn that is
    /// not a structured authoring turn, on a model with prompt caching, whose effort differs
    /// from the executor rung's effort.
    /// </summary>
    public static bool IsDue(ModelHop roundHop, ActivePlanState? plan, string modelId)
    {
        // Every other hop returns false, whatever the plan or model.
        if (roundHop == ModelHop.AgentMutatingTurn)
        {
            // Equal efforts would make the re-issue write and read its own bytes; a structured
            // authoring turn already carries its own write.
            if (plan?.StructuredAuthoring != true
                && ModelCatalog.ModelSupportsPromptCaching(modelId)
                && !string.Equals(
                    ModelRegistry.EffortFor(ModelHop.AgentExecution, modelId),
                    ModelRegistry.EffortFor(roundHop, modelId),
                    StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Send the executor-rung re-issue beside the planner's round. The work runs on the
    /// ThreadPool, which keeps the caller's synchronization context off the transport's
    /// calls, and the request is built before the task starts.
    /// </summary>
    public static Task SendBesideAsync(
        IToolRoundTransport transport,
        ToolRoundRequest planner,
        CancellationToken cancellationToken)
    {
        // The request is built from the planner's request now, before the task starts, so the
        // re-issue carries the same messages as the planner's round.
        ToolRoundRequest warm = planner.SpeculativelyResent(planner.Messages);
        // Passing the token to Task.Run means a cancellation before the task starts leaves the
        // task cancelled and sends nothing.
        return Task.Run(async () =>
        {
            // Routes the request's model choice and effort to the executor seat.
            using IDisposable _hop = UsageRequestContext.EnterModelHop(ModelHop.AgentExecution);
            StreamedConverseResult warmed;
            try
            {
                warmed = await transport.ExecuteAsync(warm, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Nothing was attached; there is nothing to record and nothing to report.
                return;
            }

            // Usage may be null, in which case the token counts log as blanks.
            Logger.Info(
                $"[Agent] Step {warm.Step}: warmed the executor rung " +
                $"({UsageRequestContext.Current?.ReasoningEffortFor(warm.VellafenModelId)}) beside the " +
                $"planner round, so the first executor round reads this prefix instead of writing it: " +
                $"success={warmed.Success} cacheRead={warmed.Usage?.CachedInputTokens} " +
                $"cacheWrite={warmed.Usage?.CacheWriteTokens} input={warmed.Usage?.InputTokens}.");
        }, cancellationToken);
    }
}
