using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
///     Closes the cache position that a request leaves open when its last message ends on images. This
///     applies to models whose catalog row says images void the trailing checkpoint. The settling
///     request re-sends the conversation, ending on the model's own signed reasoning. It is sent only
///     when one prevented re-buy of the prefix costs more than the exchange adds (MessagesFor).
/// </summary>
internal static class ImageCheckpointSettle
{
    /// <summary>
    ///     Whether the request that just left ended on images after the last assistant message, for a
    ///     model whose row says images void the trailing checkpoint.
    /// </summary>
    public static bool LeavesNoCheckpoint(ToolRoundRequest sent) =>
        (ModelCatalog.CapabilitiesOf(sent.VellafenModelId)?.ImagesVoidTrailingCheckpoint == true) &&
        ImagesFollowTheLastModelItem(sent.Messages);

    /// <summary>
    ///     A request that speculatively re-sends the sent messages, closed by the model's reasoning.
    ///     Null when MessagesFor declines.
    /// </summary>
    public static ToolRoundRequest? RequestFor(
        ToolRoundRequest sent, StreamedConverseResult answered, bool thePreviousRequestLeftNoCheckpoint)
    {
        // MessagesFor makes every decision here; this method only supplies the model's row and
        // rates.
        var messages = MessagesFor(
            ModelCatalog.CapabilitiesOf(sent.VellafenModelId),
            QuotaBasis.RatesFor(sent.VellafenModelId),
            sent.Messages,
            answered,
            thePreviousRequestLeftNoCheckpoint);
        // A null from MessagesFor passes straight through, so a declined settle builds no request
        // at all.
        return messages == null ? null : sent.SpeculativelyResent(messages);
    }

    /// <summary>
    ///     Sends the settling request and logs what it returned. A cancelled exchange is dropped
    ///     without a log line.
    /// </summary>
    public static async Task SendAsync(
        IToolRoundTransport transport, ToolRoundRequest settle, CancellationToken cancellationToken)
    {
        StreamedConverseResult result;
        try
        {
            // Only cancellation is swallowed; any other exception from the transport reaches the
            // caller.
            result = await transport.ExecuteAsync(settle, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled settle leaves nothing to report, so no log line is written.
            return;
        }

        Logger.Info(
            $"[Agent] Step {settle.Step}: this request and the one before it both ended on images, which " +
            "leaves this row no readable checkpoint, and one re-buy of its unread tail costs more than " +
            "reading it again, so it was re-sent closed by the model's own reasoning: " +
            $"success={result.Success} cacheRead={result.Usage?.CachedInputTokens} " +
            $"cacheWrite={result.Usage?.CacheWriteTokens} output={result.Usage?.OutputTokens}.");
    }

    /// <summary>
    ///     The messages the settling request sends, or null when none is warranted. All of these must
    ///     hold: the row voids trailing checkpoints on images; the previous request left no
    ///     checkpoint; this request ends on images; the answer carries a tool call and usage; and one
    ///     prevented re-buy pays for the exchange. The appended assistant message holds the answer's
    ///     leading reasoning parts, and it is sent only when at least one of them carries a signature.
    /// </summary>
    public static List<ModelMessage>? MessagesFor(
        ModelCapabilities? row,
        ModelRates rates,
        IReadOnlyList<ModelMessage> sent,
        StreamedConverseResult answered,
        bool thePreviousRequestLeftNoCheckpoint)
    {
        // The pricing check runs last, after the row, the previous request, the message tail and
        // the answer all qualify. Usage must be present because the pricing reads its token
        // counts. Any failed condition means no settling request.
        if (row?.ImagesVoidTrailingCheckpoint != true ||
            !thePreviousRequestLeftNoCheckpoint ||
            !ImagesFollowTheLastModelItem(sent) ||
            answered.ReconstructedMessage is not { } parts ||
            !parts.Any(part => part.ToolCall != null) ||
            answered.Usage is not { } usage ||
            !OnePreventedRebuyPaysForIt(rates, usage))
        {
            return null;
        }

        // Only the unbroken run of reasoning parts at the start of the answer is kept. The tool
        // call and everything from the first non-reasoning part on are dropped, so the re-sent
        // conversation ends on reasoning alone.
        var verified = parts.TakeWhile(part => part.Reasoning != null).ToList();
        // Without at least one non-empty signature among the kept parts, nothing is sent.
        if (!verified.Any(part => !string.IsNullOrEmpty(part.Metadata?.ReasoningSignature)))
        {
            return null;
        }

        // A new list is built, so the sent messages themselves are not changed.
        return [.. sent, ModelMessage.From(ModelRole.Assistant, verified)];
    }

    /// <summary>
    ///     Whether the saving from one prevented re-buy of the prefix is larger than what the
    ///     settling exchange adds. Both sides are priced at the row's rates for the prompt's length.
    /// </summary>
    internal static bool OnePreventedRebuyPaysForIt(ModelRates rates, ModelUsage answered)
    {
        // The prompt length adds cached reads to the billed prefix, so the rate tier is chosen
        // from the whole prompt and not just its uncached part.
        var prefixTokens = PrefixBillingDiagnostics.BilledPrefixTokens(answered.InputTokens, answered.CacheWriteTokens);
        var promptTokens = prefixTokens + answered.CachedInputTokens;
        var rowRates = rates.ForPrompt(promptTokens);
        // The exchange's extra cost is its output plus the whole prompt, placed in the same slot
        // the saving subtracts below.
        var paidOnTop = QuotaBasis.MicrodollarsFor(
            rowRates, MeteredSpend.Tokens(0L, answered.OutputTokens, promptTokens, 0L));
        // The saving is the price gap between the prefix in the fourth slot and the same prefix in
        // the third.
        var saved = QuotaBasis.MicrodollarsFor(
                        rowRates, MeteredSpend.Tokens(0L, 0L, 0L, prefixTokens)) -
                    QuotaBasis.MicrodollarsFor(
                        rowRates, MeteredSpend.Tokens(0L, 0L, prefixTokens, 0L));
        // Strictly greater, so a tie sends nothing.
        return saved > paidOnTop;
    }

    /// <summary>
    ///     Whether any message after the last assistant message carries an image, either directly
    ///     or inside a tool result.
    /// </summary>
    internal static bool ImagesFollowTheLastModelItem(IReadOnlyList<ModelMessage> messages)
    {
        // The walk goes backward and stops at the newest assistant message, so images before it
        // never count. An empty list gives false.
        for (var index = messages.Count - 1; index >= 0; index--)
        {
            if (messages[index].Role == ModelRole.Assistant)
            {
                return false;
            }

            // A message with null parts is treated as having none.
            foreach (var part in messages[index].Parts ?? [])
            {
                if (part.File is { Kind: ModelFileKind.Image } ||
                    part.ToolResult?.Parts?.Any(piece => piece.File is { Kind: ModelFileKind.Image }) == true)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
