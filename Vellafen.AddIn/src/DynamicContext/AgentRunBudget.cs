using System;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Bounds an agent run by a round cap and a cumulative-token cap. The Bedrock-round cap stops a
/// model loop that never ends from running unbounded; the cumulative-token cap is the backstop for
/// runs whose individual calls are large. Neither is a quota — a normal multi-step build completes
/// inside both.
/// </summary>
public sealed class AgentRunBudget
{
    /// <summary>
    /// Exists only to stop a loop the model never ends, so the count is generous.
    /// </summary>
    public const int DefaultMaxBedrockCalls = 400;

    /// <summary>
    /// Used when the turn policy is effectively read-only.
    /// </summary>
    public const int DefaultReadOnlyMaxBedrockCalls = 40;
    /// <summary>Cumulative working-context tokens recorded across the run's rounds.</summary>
    public const int DefaultMaxCumulativeTokens = 12_000_000;

    public int MaxBedrockCalls { get; }
    public int MaxCumulativeTokens { get; }

    public int BedrockCalls { get; private set; }
    public long CumulativeTokens { get; private set; }

    public static int DefaultMaxRoundsFor(TurnExecutionPolicy turnPolicy) =>
        turnPolicy.IsEffectivelyReadOnly ? DefaultReadOnlyMaxBedrockCalls : DefaultMaxBedrockCalls;

    /// <summary>
    /// Reads the same variable as FromEnvironment, so a configured value overrides both the
    /// read-only and the build default.
    /// </summary>
    public static int MaxRoundsFor(TurnExecutionPolicy turnPolicy) =>
        ReadIntEnv("VELLAFEN_AGENT_MAX_BEDROCK_CALLS", DefaultMaxRoundsFor(turnPolicy));

    public static AgentRunBudget FromEnvironment(TurnExecutionPolicy turnPolicy)
    {
        var maxCalls = ReadIntEnv("VELLAFEN_AGENT_MAX_BEDROCK_CALLS", DefaultMaxRoundsFor(turnPolicy));
        var maxTokens = ReadIntEnv("VELLAFEN_AGENT_MAX_TOKENS", DefaultMaxCumulativeTokens);
        return new AgentRunBudget(maxCalls, maxTokens);
    }

    public AgentRunBudget(int maxBedrockCalls, int maxCumulativeTokens)
    {
        // A non-positive cap falls back to the build default, even for a read-only turn.
        MaxBedrockCalls = maxBedrockCalls > 0 ? maxBedrockCalls : DefaultMaxBedrockCalls;
        MaxCumulativeTokens = maxCumulativeTokens > 0 ? maxCumulativeTokens : DefaultMaxCumulativeTokens;
    }

    public void RecordCall(int newTokens, int wireAttempts = 1)
    {
        // Each wire attempt counts as a round, so retries use up the cap. Zero or negative
        // attempts still count as one.
        BedrockCalls += Math.Max(1, wireAttempts);
        // Negative token counts are ignored, so the total never goes down.
        if (newTokens > 0) CumulativeTokens += newTokens;
    }

    /// <summary>What remains before the round cap, never below zero.</summary>
    public int CallsRemaining => Math.Max(0, MaxBedrockCalls - BedrockCalls);

    /// <summary>What remains before the cumulative token cap, never below zero.</summary>
    public long TokensRemaining => Math.Max(0, MaxCumulativeTokens - CumulativeTokens);

    /// <summary>
    /// How the remaining budget is described to the model: as a fraction of the whole rather than
    /// as a raw count.
    /// </summary>
    private static readonly (int MinRemainingPercent, string Description)[] RunwayBands =
    {
        (75, "most of its runway left"),
        (50, "over half its runway left"),
        (25, "under half its runway left"),
        (10, "under a quarter of its runway left"),
        (0, "almost no runway left"),
    };

    /// <summary>
    /// Bands are checked from highest to lowest, and the first minimum reached wins. For example,
    /// 60 gives "over half". Negative input falls through to the last band.
    /// </summary>
    internal static string RunwayDescription(int remainingPercent)
    {
        foreach (var (minimum, description) in RunwayBands)
            if (remainingPercent >= minimum) return description;
        return RunwayBands[RunwayBands.Length - 1].Description;
    }

    /// <summary>The worse of the two caps, as a percentage remaining — the one the run actually ends on.</summary>
    private int RunwayRemainingPercent =>
        Math.Min(Percent(CallsRemaining, MaxBedrockCalls),
                 Percent(TokensRemaining, MaxCumulativeTokens));

    /// <summary>
    /// Integer division rounds down. For example, 150 of 400 calls left is 37%, which is "under
    /// half". A non-positive total reads as 0%.
    /// </summary>
    private static int Percent(long remaining, long total)
    {
        if (total <= 0) return 0;
        var value = remaining * 100 / total;
        return (int)Math.Clamp(value, 0, 100);
    }

    /// <summary>
    /// The head of the budget block: how much runway the run has left.
    /// </summary>
    public string BuildPromptBudgetHead() =>
        "This run has " + RunwayDescription(RunwayRemainingPercent) + ". ";

    /// <summary>
    /// Guidance on how to spend the budget: for a build, put everything a round can carry into one
    /// round; for a read-only turn, answer completely.
    /// </summary>
    public static string PromptBudgetGuidance(bool mutatingBuild)
        => mutatingBuild
            ? "This is runway to USE — build everything the request and the selected concept need, at the depth they deserve; do not cut the work short or downscope to save calls. Depth is not the same as extra ROUNDS, though: every round re-sends the whole conversation, so a round is the expensive unit and the work in it is nearly free. Put every call a round can carry into that round — sketch and extrude together, all the inserts together, the tool lookups alongside the work that needs them — and never spend a round on bookkeeping alone. Re-running a probe whose answer you already have spends budget for nothing. If the build genuinely will not fit the runway, finish a coherent portion and state exactly what remains — never silently reduce scope to fit.\n\n"
            : "The ANSWER is the deliverable. Spend the probes and searches the question needs and then answer it completely — a round that adds evidence the user asked for is never wasted, and shortening the answer or the list to save one is a worse answer, not a cheaper one. What does waste a round is re-reading something this conversation already carries.\n\n";

    public bool IsExceeded(out string reason)
    {
        // Checked with >=, so the run is over as soon as a cap is reached. The call cap is
        // reported first when both are hit.
        if (BedrockCalls >= MaxBedrockCalls)
        {
            reason = $"Bedrock call cap reached ({BedrockCalls}/{MaxBedrockCalls})";
            return true;
        }
        if (CumulativeTokens >= MaxCumulativeTokens)
        {
            reason = $"token cap reached ({CumulativeTokens}/{MaxCumulativeTokens})";
            return true;
        }
        reason = "";
        return false;
    }

    public string BuildExceededUserMessage() =>
        $"This build hit VELLAFEN's per-run safety limit — " +
        $"{BedrockCalls} model round(s) and about {CumulativeTokens:N0} tokens of working context — before finishing. " +
        $"Large multi-step parts are supported; this cap only stops runaway loops. " +
        $"Retry the same prompt to continue, or send the next chunk (e.g. \"continue from the last step\").";

    private static int ReadIntEnv(string name, int fallback)
    {
        var raw = EnvLoader.GetEnv(name, "")?.Trim();
        // An unparsable, missing, zero or negative value falls back to the default.
        if (NumberTokens.TryReadCount(raw, out var v) && v > 0) return v;
        return fallback;
    }
}
