using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

internal sealed class MessageCompactor
{
    private readonly int _maxConversationMessages;
    private readonly int _messagesToKeepAfterCompaction;
    // Mutable so the conversation can be made to fit the model it will be served by (see
    // SetTokenBudgets).
    private int _maxConversationTokensBudget;
    private readonly int _maxHistoryMessages;
    private readonly int _historyMessagesToKeepAfterCompaction;
    private int _maxHistoryTokensBudget;
    private readonly string _modelId;

    // The configured budget, and the prompt ceiling of the serving surface that can lower it
    // once the prefix overhead is taken off.
    private int _configuredConversationBudget;
    private long? _promptCeilingTokens;
    private int _prefixOverheadEstimate;
    private int _estimateAtLastCheck;
    // chars/4 can misjudge a conversation. This learns the factor from the model's own count.
    private double _realTokensPerEstimatedToken = 1.0;

    private readonly PrefixCacheHitRate _prefixCache = new PrefixCacheHitRate();

    // Below this the estimate drives nothing, so a stale reading after a compaction cannot
    // strand a conversation that fits again.
    private const int SmallestUsefulConversationBudget = 8000;

    // The share of a refused request's estimate that becomes the new budget.
    private const double ShareKeptWhenTheModelRefusedTheRequest = 0.6;

    // The share of the conversation budget the retained tail may spend.
    internal const double RetainedTailShareOfBudget = 0.5;

    // Below this share of the budget a collapsed prefix cache does not trigger compaction: the
    // request is already small.
    internal const double CacheCollapseFloorShareOfBudget = 0.5;

    // How many of the most recent observations a summary carries forward. The summary is
    // resent on every round after it.
    internal const int ObservationsCarriedForward = 20;

    // A compaction summary restates every step it preserves, so an unbounded step would
    // survive compaction at its original size.
    private const int CompactedPlanStepTextChars = 120;

    private const int ProseSummaryHeadChars = 200;
    private const int ProseSummaryTailChars = 100;
    private const int ErrorSummaryMaxChars = 120;

    internal MessageCompactor(
        int maxConversationMessages,
        int messagesToKeepAfterCompaction,
        int maxConversationTokensBudget,
        int maxHistoryMessages,
        int historyMessagesToKeepAfterCompaction,
        int maxHistoryTokensBudget,
        string modelId)
    {
        _maxConversationMessages = maxConversationMessages;
        _messagesToKeepAfterCompaction = messagesToKeepAfterCompaction;
        _maxConversationTokensBudget = maxConversationTokensBudget;
        _configuredConversationBudget = maxConversationTokensBudget;
        _maxHistoryMessages = maxHistoryMessages;
        _historyMessagesToKeepAfterCompaction = historyMessagesToKeepAfterCompaction;
        _maxHistoryTokensBudget = maxHistoryTokensBudget;
        _modelId = modelId;
    }

    internal void SetTokenBudgets(int maxConversationTokensBudget, int maxHistoryTokensBudget)
    {
        _configuredConversationBudget = maxConversationTokensBudget;
        _maxHistoryTokensBudget = maxHistoryTokensBudget;
        // The ceiling is applied again, so a new configured budget cannot exceed what the ceiling
        // allows.
        _maxConversationTokensBudget = ConversationBudgetUnderThePromptCeiling();
    }

    // The ceiling is a property of the surface the request will cross, which this constructor
    // cannot know. An absent value keeps the configured budget.
    internal void SetPromptCeiling(long? promptCeilingTokens, int prefixOverheadEstimate)
    {
        _promptCeilingTokens = promptCeilingTokens;
        _prefixOverheadEstimate = System.Math.Max(0, prefixOverheadEstimate);
        // A new ceiling belongs to a different serving surface, so the factor learned against the
        // old one no longer applies.
        _realTokensPerEstimatedToken = 1.0;
        _maxConversationTokensBudget = ConversationBudgetUnderThePromptCeiling();
    }

    // The only point a request's size is knowable: the model reports its input tokens and
    // the conversation it was counted from is still this one. The estimate at the moment of
    // that reply is what the estimator considered, so the ratio between the two is the factor
    // it is missing.
    internal void ObserveMeasuredPrompt(int? promptTokens)
    {
        // The prefix overhead is added back because the model counts the whole request, while
        // _estimateAtLastCheck covers only the conversation after item 0.
        int estimate = _prefixOverheadEstimate + _estimateAtLastCheck;
        // A missing or zero count, or a zero estimate, would give no ratio or a division by zero,
        // so the factor learned so far is kept.
        if (promptTokens is not > 0 || estimate <= 0)
        {
            return;
        }

        // For example, 60000 reported tokens against a 48000 estimate gives a factor of 1.25. This
        // factor replaces the previous one and is not averaged with it.
        _realTokensPerEstimatedToken = (double)promptTokens.Value / estimate;
        _maxConversationTokensBudget = ConversationBudgetUnderThePromptCeiling();
    }

    internal int ConversationTokensBudget => _maxConversationTokensBudget;

    private bool ThePromptCeilingBinds => _maxConversationTokensBudget < _configuredConversationBudget;

    /// <summary>
    /// Fits the conversation budget under the prompt ceiling after correcting for the learned
    /// real-to-estimated ratio. With a ceiling of 100000, a ratio of 1.25 and a prefix overhead of
    /// 5000, the headroom is 100000 / 1.25 - 5000 = 75000, which is then clamped between 8000 and
    /// the configured budget.
    /// </summary>
    private int ConversationBudgetUnderThePromptCeiling()
    {
        if (_promptCeilingTokens is not long continued)
        {
            return _configuredConversationBudget;
        }

        // The ceiling is in real tokens while the budget is in estimated ones, so the division
        // converts it before the prefix overhead is taken off.
        long headroom = (long)(continued / _realTokensPerEstimatedToken) - _prefixOverheadEstimate;
        // The floor of SmallestUsefulConversationBudget stops a large overhead or ratio from
        // driving the budget to zero or below. The configured budget caps the result, so the
        // ceiling can only lower it.
        return (int)System.Math.Min(
            _configuredConversationBudget,
            System.Math.Max(SmallestUsefulConversationBudget, headroom));
    }

    // A request the model has refused as too large cannot be retried as it stands: the budget
    // drops to a share of its estimate and the conversation is compacted against it.
    internal bool ShrinkPastWhatTheModelRefused(
        List<ModelMessage> messages, AgentSession session, ref int turnStartMessageCount)
    {
        if (messages is null)
        {
            return false;
        }

        // What the refused request is priced at, then — deliberately not
        // ConversationTokensBudget, which at this point in the turn still holds the figure
        // that priced it.
        int refused = EstimateConversationTokens(messages.Skip(1));

        // With a refused estimate of 50000 the new budget is 30000. The floor of 8000 keeps a
        // small refused request from collapsing the budget.
        int shrunk = System.Math.Max(
            SmallestUsefulConversationBudget,
            (int)(refused * ShareKeptWhenTheModelRefusedTheRequest));

        Logger.Warn(
            $"[Agent] the model refused the request as too large at an estimated {refused} tokens " +
            $"against a {_maxConversationTokensBudget}-token budget for model={_modelId}. " +
            $"The estimate is optimistic for this transcript, so the budget drops to {shrunk} for " +
            $"the rest of this run and the conversation is compacted against it.");

        // This replaces the configured budget, so the lowered figure persists until
        // SetTokenBudgets or SetPromptCeiling run again.
        SetTokenBudgets(shrunk, _maxHistoryTokensBudget);
        return CompactMessagesIfNeeded(messages, session, ref turnStartMessageCount);
    }

    // Records the cached-token count a reply reported.
    internal void ObservePrefixCacheRead(int? cacheReadTokens)
    {
        _prefixCache.Observe(cacheReadTokens);
    }

    // A turn begins with its own history in view and this instance shared across turns, so
    // the readings from the last turn are forgotten here rather than at the first compaction
    // of this one.
    internal void ForgetPrefixCacheHistory()
    {
        _prefixCache.ResetForNewTurn();
    }

    internal bool PrefixCacheHasCollapsed => _prefixCache.HasCollapsed;

    // Below this the prefix is small enough that rewriting it costs more than it saves.
    private long CacheCollapseFloorTokens => (long)(_maxConversationTokensBudget * CacheCollapseFloorShareOfBudget);

    // The retained tail is bounded in tokens as well as in count, scanning from the newest end.
    internal long RetainedTailTokenBudget => (long)(_maxConversationTokensBudget * RetainedTailShareOfBudget);

    private int MessagesThatFitInTheRetainedTail(List<ModelMessage> messages)
    {
        long budget = RetainedTailTokenBudget;
        long used = 0;
        int kept = 0;
        // Scans from the newest message down to index 1 and never counts item 0. Every message
        // whose estimate does not overflow the budget is counted, so at least zero and at most
        // _messagesToKeepAfterCompaction are kept.
        for (int i = messages.Count - 1; i >= 1 && kept < _messagesToKeepAfterCompaction; kept++, i--)
        {
            used += EstimateConversationTokens(new[] { messages[i] });
            // The message that pushes the total past the budget is not counted, because kept is
            // incremented only after a full pass through the loop body.
            if (used > budget)
            {
                break;
            }
        }
        return kept;
    }

    internal int TokensAtCompaction(int promptTokens, IEnumerable<ModelMessage> messages)
    {
        // Subtracting the messages a compaction removes and adding back the budget it settles on is
        // arithmetic on one estimator, so the larger of that and the measured figure is taken.
        return Math.Max(
            promptTokens,
            promptTokens - EstimateConversationTokens(messages.Skip(1)) + _maxConversationTokensBudget);
    }

    internal bool CompactMessagesIfNeeded(
        List<ModelMessage> messages,
        AgentSession session,
        ref int turnStartMessageCount)
    {
        if (messages is null)
        {
            return false;
        }

        int estimatedTokens = EstimateConversationTokens(messages.Skip(1));
        // Recorded before any compaction, so that ObserveMeasuredPrompt compares the reply's count
        // with the estimate of the request that was actually sent.
        _estimateAtLastCheck = estimatedTokens;
        bool messageCountTriggered = messages.Count > _maxConversationMessages;
        // The triggers are exclusive and checked in priority order: message count, then token
        // budget, then cache collapse. Only one log line describes a compaction.
        bool tokenBudgetTriggered = !messageCountTriggered && estimatedTokens > _maxConversationTokensBudget;

        // Fires at a fraction of the budget on purpose: a prefix cache that keeps missing is a
        // reason to compact before the budget is reached.
        bool cacheTriggered = !messageCountTriggered && !tokenBudgetTriggered
            && _prefixCache.HasCollapsed
            && estimatedTokens > CacheCollapseFloorTokens;

        if (!messageCountTriggered && !tokenBudgetTriggered && !cacheTriggered)
        {
            return false;
        }

        if (cacheTriggered)
        {
            Logger.Info(
                $"[Agent] Intra-turn compaction triggered by a collapsed prefix cache: only " +
                $"{_prefixCache.HitsInWindow} of the last {_prefixCache.RoundsInWindow} rounds read " +
                $"cache, at est. {estimatedTokens} tokens — well under the {_maxConversationTokensBudget} " +
                $"token budget for model={_modelId}. The budget is sized against the context window; the " +
                "binding constraint is where the provider stops serving the prefix, and that is lower.");
        }
        else if (tokenBudgetTriggered)
        {
            Logger.Info(
                $"[Agent] Intra-turn compaction triggered by token budget (est. " +
                $">{_maxConversationTokensBudget} tokens for model={_modelId}) at {messages.Count} messages" +
                (ThePromptCeilingBinds
                    ? $" — held under the {_promptCeilingTokens:N0}-token prompt ceiling, measured at " +
                      $"{_realTokensPerEstimatedToken:0.00} real tokens per estimated token."
                    : "."));
        }
        else
        {
            Logger.Info(
                $"[Agent] Intra-turn compaction triggered by message COUNT (>{_maxConversationMessages} " +
                $"messages) at {messages.Count} messages, est. {estimatedTokens} tokens vs budget " +
                $"{_maxConversationTokensBudget} for model={_modelId}. The count cap is the structural " +
                $"backstop — if it keeps firing well under the token budget, it is mis-sized.");
        }

        // Item 0 is held ahead of the summary only when it carries no tool_use or tool_result;
        // holding one would sever its pair.
        ModelMessage? firstUserMessage = ToolPairing.IsSafeCompactionAnchor(messages[0]) ? messages[0] : null;
        if (firstUserMessage is null)
        {
            Logger.Warn(
                "[Agent] Compaction could not hold item 0: the head of the transcript carries a " +
                "tool_use or tool_result, so holding it ahead of the summary would sever the pair. " +
                "Rewriting item 0 costs the cached prefix of the whole request, not just the " +
                "messages compaction dropped.");
        }

        // The request the retained tail reacts to is held too.
        int pinnedIndex = PinnedRequestIndex(messages, turnStartMessageCount);
        ModelMessage? pinnedMessage = ToolPairing.IsSafeCompactionAnchor(messages[pinnedIndex]) ? messages[pinnedIndex] : null;
        if (pinnedMessage is null)
        {
            Logger.Warn(
                "[Agent] Compaction dropped the pinned message instead of anchoring on it: it carries a tool_use " +
                "or tool_result, and preserving it ahead of the summary would sever the pair and leave every " +
                "later send unanswerable.");
        }

        // A count-triggered compaction keeps the fixed number of messages. Otherwise the tail is
        // also limited by tokens, so a few huge messages cannot fill the budget again.
        int keepCount = messageCountTriggered
            ? _messagesToKeepAfterCompaction
            : MessagesThatFitInTheRetainedTail(messages);

        // The tail starts after the pinned message and never at item 0. It then moves past any
        // leading tool_result, so the retained tail never opens with an orphaned result.
        int middleStart = AdvancePastOrphanedToolResults(
            messages,
            Math.Max(pinnedIndex + 1, Math.Max(1, messages.Count - keepCount)));
        List<ModelMessage> tail = messages.Skip(middleStart).ToList();

        string summary = BuildCompactionSummary(session);

        // The list is rebuilt in place because callers hold this same list. The tail was copied
        // first because Clear would otherwise lose it.
        messages.Clear();
        if (firstUserMessage is not null)
        {
            messages.Add(firstUserMessage);
        }

        if (pinnedMessage is not null && !ReferenceEquals(pinnedMessage, firstUserMessage))
        {
            messages.Add(pinnedMessage);
        }

        // When the pinned message is kept, the turn start points just past it, so
        // PinnedRequestIndex finds it again. Otherwise the turn start points past the summary, and
        // the summary becomes the pinned message.
        int newTurnStartMessageCount = pinnedMessage is not null ? messages.Count : messages.Count + 1;
        messages.Add(CompactionSummaryMessage(summary));
        messages.AddRange(tail);

        turnStartMessageCount = newTurnStartMessageCount;
        // Cache readings from before the rewrite describe a prefix that no longer exists.
        _prefixCache.Reset();
        // Refreshed so that a measured prompt count arriving later is compared with the compacted
        // conversation.
        _estimateAtLastCheck = EstimateConversationTokens(messages.Skip(1));
        return true;
    }

    private static ModelMessage CompactionSummaryMessage(string summary) => new()
    {
        Role = ModelRole.User,
        Parts = new List<ModelPart> { new() { Text = summary } }
    };

    // The message that opened the current turn, or item 0 when the count is out of range.
    private static int PinnedRequestIndex(List<ModelMessage> messages, int turnStartMessageCount)
    {
        // turnStartMessageCount is a count, so the message that opened the turn sits one position
        // before it.
        int messageIndex = turnStartMessageCount - 1;
        if (messageIndex < 0 || messageIndex >= messages.Count)
        {
            return 0;
        }

        return messageIndex;
    }

    internal bool CompactConversationHistoryIfNeeded(AgentSession session)
    {
        var historyCount = session.Memory.HistoryCount;
        bool historyMessageCountTriggered = historyCount > _maxHistoryMessages;
        bool tokenBudgetTriggered = false;
        if (!historyMessageCountTriggered && historyCount > 0)
        {
            // Item 0 is an anchor the compactor never shrinks, so it must price zero here.
            IReadOnlyList<ModelMessage> snapshot = session.Memory.SnapshotHistory();
            tokenBudgetTriggered = EstimateConversationTokens(snapshot.Skip(1)) > _maxHistoryTokensBudget;
        }

        if (!historyMessageCountTriggered && !tokenBudgetTriggered)
        {
            return false;
        }

        if (tokenBudgetTriggered)
        {
            Logger.Info(
                $"[Agent] Cross-turn compaction triggered by token budget (est. >{_maxHistoryTokensBudget} tokens for model={_modelId}) at {historyCount} messages.");
        }

        IReadOnlyList<ModelMessage> history = session.Memory.SnapshotHistory();
        // When the history has no more messages than the keep count, the start is 0 and the whole
        // history is kept behind the summary.
        int candidateStart = Math.Max(0, history.Count - _historyMessagesToKeepAfterCompaction);
        int compactedStartIndex = AdvancePastOrphanedToolResults(history, candidateStart);

        List<ModelMessage> compacted = history.Skip(compactedStartIndex).ToList();
        string summaryText = BuildCompactionSummary(session);
        // This summary becomes the anchor of the next execution's request.
        var newMessages = new List<ModelMessage>(compacted.Count + 1)
        {
            new()
            {
                Role = ModelRole.User,
                Parts = new List<ModelPart>
                {
                    new() { Text = summaryText }
                }
            }
        };

        newMessages.AddRange(compacted);
        session.Memory.ReplaceHistory(newMessages);
        return true;
    }

    // Runs after the model's final reply and before the next user turn, so the snapshot
    // captures the complete closing exchange.
    internal static void FinalizePostTurnObservations(AgentSession session)
    {
        if (session.ToolObservations.Count == 0)
        {
            // A turn that never ran a tool has nothing to say happened this turn, so the
            // previous turn's record is the most recent evidence there is and stays.
            return;
        }

        session.Memory.LastTurnObservationsSummary = MostRecentObservations(session);
        session.Memory.LastTurnObservationsGoal = session.Goal;
    }

    private static string MostRecentObservations(AgentSession session)
        => string.Join(
            "\n",
            session.ToolObservations.TakeLast(ObservationsCarriedForward).Select(line => $"- {line}"));

    // Walks forward past messages that carry a tool_result. Used for both compaction paths
    // because the API rejects a tool_result turn whose preceding tool_use no longer exists.
    internal static int AdvancePastOrphanedToolResults(IReadOnlyList<ModelMessage> messages, int candidateStart)
    {
        int index = Math.Max(0, candidateStart);
        while (index < messages.Count && MessageCarriesToolResult(messages[index]))
        {
            index++;
        }

        return index;
    }

    private static string BuildCompactionSummary(AgentSession session)
    {
        string observations;
        // Observations from this turn take priority. The previous turn's record is reused only
        // when it was recorded under the same goal, compared after trimming and ignoring case.
        if (session.ToolObservations.Count > 0)
        {
            observations = MostRecentObservations(session);
        }
        else
        {
            string? carryForward = session.Memory.LastTurnObservationsSummary;
            observations = carryForward is not null
                && !string.IsNullOrWhiteSpace(carryForward)
                && GoalsMatchForObservations(session.Goal, session.Memory.LastTurnObservationsGoal)
                ? carryForward
                : "(none)";
        }

        IReadOnlyList<KeyValuePair<string, string>> knownEntities =
            session.Memory.SnapshotKnownEntitiesMostRecentFirst(maxCount: 24);

        string entitiesBlock = string.Empty;
        if (knownEntities.Count > 0)
        {
            IEnumerable<string> entityLines = knownEntities.Select(kv => $"  {kv.Key}: {kv.Value}");
            entitiesBlock = "Known entities (most-recent first):\n" + string.Join("\n", entityLines) + "\n\n";
        }

        IReadOnlyCollection<string> modifiedFeatures = session.Memory.SnapshotModifiedFeatures();
        string modifiedBlock = string.Empty;
        if (modifiedFeatures.Count > 0)
        {
            modifiedBlock = "Modified features this session:\n  " + string.Join(", ", modifiedFeatures.Take(16)) + "\n\n";
        }

        return "[COMPACTED_AGENT_CONTEXT]\n"
               + "Earlier tool calls were compacted to control token cost. Preserve these facts and continue from the latest messages.\n"
               + $"CURRENT TASK (authoritative — ignore unrelated earlier chat topics such as prior Ask-mode Q&A): {session.Goal}\n\n"
               + $"Goal: {session.Goal}\n"
               + $"Tool executions so far: {session.ToolExecutionCount}\n\n"
               + entitiesBlock
               + modifiedBlock
               + BuildPlanSection(session)
               + "Recent observations:\n"
               + observations;
    }

    private static string BuildPlanSection(AgentSession session)
    {
        ActivePlanState? plan = session.ActivePlan;
        if (plan is null || plan.Completed)
        {
            return string.Empty;
        }

        IReadOnlyList<PlanStep> steps = plan.Steps;
        if (steps.Count == 0)
        {
            return string.Empty;
        }

        // Step ids are kept exactly as they are, because update_plan.progress refers to them. Only
        // the text is shortened.
        IEnumerable<string> lines = steps.Select(s => $"  [id {s.Id}] {ActivePlanState.StatusLabel(s.Status)} — {TextTruncation.EllipsizeSingleLine(s.Text, CompactedPlanStepTextChars)}");
        return $"Active plan (revision {plan.Revision}) — these ids are what update_plan.progress needs:\n"
               + string.Join("\n", lines) + "\n\n";
    }

    private static bool GoalsMatchForObservations(string? currentGoal, string? snapshotGoal)
    {
        if (string.IsNullOrWhiteSpace(snapshotGoal))
        {
            return false;
        }

        return string.Equals(
            (currentGoal ?? string.Empty).Trim(),
            snapshotGoal.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool MessageCarriesToolResult(ModelMessage message)
    {
        if (message?.Parts == null)
        {
            return false;
        }

        foreach (ModelPart part in message.Parts)
        {
            if (part?.ToolResult is not null)
            {
                return true;
            }
        }

        return false;
    }

    // A rough token estimate of a conversation: characters at four to a token, reasoning
    // signatures at their own rate, and a fixed cost per image block.
    internal static int EstimateConversationTokens(IEnumerable<ModelMessage> messages)
    {
        // Bytes and tokens are converted at the very end, not per message.
        long textBytes = 0;
        long reasoningSignatureCharacters = 0;
        int imageBlocks = 0;
        foreach (var message in messages)
        {
            if (message.Parts is null)
            {
                continue;
            }

            foreach (var part in message.Parts)
            {
                if (part is null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(part.Text))
                {
                    // Despite the name, this counts UTF-16 characters, not encoded bytes.
                    textBytes += part.Text.Length;
                }

                if (part.Reasoning is { } reasoning)
                {
                    // The reasoning signature rides the transcript alongside the thought text.
                    textBytes += reasoning.Text?.Length ?? 0;
                    reasoningSignatureCharacters += part.Metadata?.ReasoningSignature?.Length ?? 0;
                }

                // Each image costs a fixed number of tokens whatever its bytes; documents are
                // counted by their bytes.
                if (part.File is { Kind: ModelFileKind.Image })
                {
                    imageBlocks++;
                }
                else
                {
                    textBytes += DocumentCharacterCount(part.File);
                }

                if (part.ToolCall?.Input is not null)
                {
                    textBytes += ModelJson.CharacterCount(part.ToolCall.Input);
                }

                if (part.ToolResult?.Parts != null)
                {
                    foreach (var nested in part.ToolResult.Parts)
                    {
                        if (!string.IsNullOrEmpty(nested.Text))
                        {
                            textBytes += nested.Text.Length;
                        }

                        if (nested.File is { Kind: ModelFileKind.Image })
                        {
                            imageBlocks++;
                        }
                        else
                        {
                            textBytes += DocumentCharacterCount(nested.File);
                        }

                        if (nested.Json is not null)
                        {
                            // The serialized tool_result JSON is counted too.
                            textBytes += ModelJson.CharacterCount(nested.Json);
                        }
                    }
                }
            }
        }

        // Reasoning signatures are charged at thirteen characters to a token.
        return EstimateTextTokens(textBytes)
            + (int)Math.Min(int.MaxValue, reasoningSignatureCharacters / 13L)
            + imageBlocks * ConversationVisionPruner.EstimatedTokensPerImageBlock;
    }

    private static long DocumentCharacterCount(ModelFile? document)
        => document is { Kind: ModelFileKind.Document } ? document.Bytes.Length : 0;

    /// <summary>
    /// Integer division rounds down, so text shorter than four characters costs zero tokens. For
    /// example, 10 characters gives 2.
    /// </summary>
    internal static int EstimateTextTokens(long characters) => (int)Math.Min(int.MaxValue, characters / 4L);

    internal static int EstimateTextTokens(string? text) => EstimateTextTokens(text?.Length ?? 0);

    // Shrinks a large tool result from a past iteration into one short line before the snapshot
    // is kept alive across the remaining iterations.
    internal static string SummariseObservation(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return raw;
        }

        // Shape: "{tag}: {json-payload}". The tag is everything before the first ": ", so the
        // JSON that follows it is what must shrink.
        int separator = raw.IndexOf(": ", StringComparison.Ordinal);
        if (separator < 0)
        {
            return SummariseProse(raw);
        }

        string tag = raw.Substring(0, separator);
        string json = raw.Substring(separator + 2);

        string target = json;
        try
        {
            using JsonDocument envelope = JsonDocument.Parse(json);
            // Results wrapped in an envelope are summarised from their "payload". Any other JSON
            // is summarised as a whole.
            if (envelope.RootElement.ValueKind == JsonValueKind.Object
                && envelope.RootElement.TryGetProperty("payload", out JsonElement payload))
            {
                target = payload.GetRawText();
            }
        }
        catch (JsonException)
        {
            // Conservative: if the outer JSON does not parse, summarise the whole string.
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(target ?? json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return SummariseProse(raw);
            }

            var parts = new List<string>(8) { tag };

            // A batch reports its own outcome through BatchOf.
            BatchSummary? batch = NativeToolCompletion.BatchOf(root)?.Batch;
            if (batch is not null)
            {
                parts.Add($"changed={batch.Changed} unchanged={batch.LeftUnchanged.Count} failed={batch.Failed}");
            }
            else if (root.TryGetProperty("success", out JsonElement success)
                && (success.ValueKind == JsonValueKind.True || success.ValueKind == JsonValueKind.False))
            {
                // GetBoolean throws InvalidOperationException, not JsonException, when "success"
                // is not a boolean, so only a boolean value is read here.
                parts.Add(success.GetBoolean() ? "ok" : "fail");
            }

            if (root.TryGetProperty("error", out JsonElement error)
                && error.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(error.GetString()))
            {
                parts.Add("error=" + TextTruncation.Ellipsize(error.GetString()!, ErrorSummaryMaxChars));
            }

            TryAppendString(root, "errorType", parts, 40);
            TryAppendString(root, "name", parts, 40);
            TryAppendString(root, "pid", parts, 40);
            TryAppendString(root, "type", parts, 24);
            TryAppendString(root, "featureName", parts, 40);
            TryAppendString(root, "userFacingMessage", parts, 160);

            TryAppendCount(root, "totalCount", parts);
            TryAppendCount(root, "featureCountDelta", parts);

            JsonElement collection;
            bool hasCollection =
                (root.TryGetProperty("items", out collection)
                    || root.TryGetProperty("matches", out collection)
                    || root.TryGetProperty("warnings", out collection))
                && collection.ValueKind == JsonValueKind.Array;

            if (hasCollection)
            {
                int count = collection.GetArrayLength();
                parts.Add($"count={count}");

                var names = new List<string>(3);
                // Every entry is counted in count=, but at most three names are listed.
                foreach (JsonElement entry in collection.EnumerateArray())
                {
                    if (names.Count >= 3)
                    {
                        break;
                    }

                    if (entry.ValueKind == JsonValueKind.Object
                        && entry.TryGetProperty("name", out JsonElement code)
                        && code.ValueKind == JsonValueKind.String)
                    {
                        names.Add(code.GetString() ?? string.Empty);
                    }
                }

                if (names.Count > 0)
                {
                    parts.Add("names=[" + string.Join(", ", names) + "]");
                }
            }

            // The tag leads the summary, and empty fields are dropped. An empty tag is dropped the
            // same way.
            return string.Join(" | ", parts.Where(static p => !string.IsNullOrEmpty(p)));
        }
        catch (JsonException)
        {
            return SummariseProse(raw);
        }
    }

    // Prose cannot be summarised by key, so a bounded head-and-tail excerpt is kept.
    private static string SummariseProse(string raw)
        => ToolResultRetentionPolicy.ElideMiddle(raw, ProseSummaryHeadChars, ProseSummaryTailChars);

    private static void TryAppendCount(JsonElement obj, string key, List<string> parts)
    {
        if (obj.TryGetProperty(key, out JsonElement element) && element.ValueKind == JsonValueKind.Number)
        {
            parts.Add($"{key}={element.GetRawText()}");
        }
    }

    private static void TryAppendString(JsonElement obj, string key, List<string> parts, int maxLen)
    {
        if (obj.TryGetProperty(key, out JsonElement element) && element.ValueKind == JsonValueKind.String)
        {
            string? value = element.GetString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                parts.Add($"{key}={TextTruncation.Ellipsize(value!, maxLen)}");
            }
        }
    }
}
