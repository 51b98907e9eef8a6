using System.Text;
using System.Text.Json.Nodes;

namespace Vellafen.Shared;

// Reads a chat-completions server-sent-events response and forwards its text, reasoning, tool calls and usage to a stream sink.
public static class OpenAiChatCompletionsStream
{
    // Only `data:` lines are read; every other SSE line is skipped.
    private const string DataLinePrefix = "data:";

    /// <summary>
    /// On this sentinel the stream is finalized at once, without waiting for the body to end and
    /// even if no finish reason was seen.
    /// </summary>
    private const string DoneSentinel = "[DONE]";

    // The chat-completions keys.
    private const string ChoicesKey = "choices";
    private const string DeltaKey = "delta";
    private const string ContentKey = "content";
    private const string RefusalKey = "refusal";
    private const string ReasoningContentKey = "reasoning_content";
    private const string ToolCallsKey = "tool_calls";
    private const string IndexKey = "index";
    private const string IdKey = "id";
    private const string FunctionKey = "function";
    private const string NameKey = "name";
    private const string ArgumentsKey = "arguments";
    private const string FinishReasonKey = "finish_reason";
    private const string UsageKey = "usage";
    private const string PromptTokensKey = "prompt_tokens";
    private const string CompletionTokensKey = "completion_tokens";
    private const string PromptTokensDetailsKey = "prompt_tokens_details";
    private const string CachedTokensKey = "cached_tokens";
    private const string ErrorKey = "error";

    // Reported when a tool call streamed arguments but never a function name.
    private const string UnnamedToolCallCode = "invalid_tool_call";

    private static string UnnamedToolCallMessage(int toolIndex) =>
        $"tool call {toolIndex} streamed arguments but never named a function, so the call cannot be replayed and " +
        "the round has to be re-sent rather than continued from a result nothing asked for";

    // prompt_tokens includes cached_tokens, so input is the remainder; a missing count reads as zero, and nothing is reported when all counts are zero
    private static void ReportUsage(IModelStreamSink sink, JsonObject usage)
    {
        // Example: prompt_tokens 1200 with cached_tokens 1000 reports 200 input and 1000 cached.
        // Math.Max keeps input at zero if cached ever exceeds the prompt count.
        var cachedInputTokens = usage[PromptTokensDetailsKey]?[CachedTokensKey]?.GetValue<int?>() ?? 0;
        var inputTokens = Math.Max(0, (usage[PromptTokensKey]?.GetValue<int?>() ?? 0) - cachedInputTokens);
        var outputTokens = usage[CompletionTokensKey]?.GetValue<int?>() ?? 0;
        if (inputTokens == 0 && outputTokens == 0 && cachedInputTokens == 0) return;
        sink.ReportUsage(inputTokens, outputTokens, cachedInputTokens, 0);
    }

    // A missing or non-string value reads as empty rather than throwing
    private static string ScalarText(JsonNode? node) => node is JsonValue value && value.TryGetValue<string?>(out var text) ? text ?? "" : "";

    // Arguments sent as anything but a string are passed on as their JSON text
    private static string ArgumentText(JsonNode? node) => node switch
    {
        JsonValue value => value.TryGetValue<string?>(out var text) ? text ?? "" : value.ToJsonString(),
        null => "",
        _ => node.ToJsonString(),
    };

    // A function call accumulated across chunks. Arguments that arrive before the name are held until it does
    private sealed class StreamedFunctionCall
    {
        public string Id = "";
        public string Name = "";
        public string ArgumentsBeforeTheName = "";
        public bool Started;
    }

    // Hands out block numbers in order of first use. A delta naming no tool call opens no block
    private sealed class BlockIndices
    {
        private int _next;
        private int? _text;
        private int? _reasoning;
        private readonly Dictionary<int, int> _tools = new();

        /// <summary>
        /// Numbers follow first use, not kind. If reasoning arrives before text, reasoning gets 0,
        /// text gets 1 and the first named tool call gets 2.
        /// </summary>
        public int Text => _text ??= _next++;
        public int Reasoning => _reasoning ??= _next++;
        /// <summary>
        /// The same tool index always maps back to the block it got first.
        /// </summary>
        public int Tool(int toolIndex) => _tools.TryGetValue(toolIndex, out var block) ? block : _tools[toolIndex] = _next++;
    }

    public static async Task<string> ReadAsync(Stream sseBody, IModelStreamSink sink, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sink);

        var toolCalls = new Dictionary<int, StreamedFunctionCall>();
        var blocks = new BlockIndices();

        var finishReason = (string?)null;

        using var reader = new StreamReader(sseBody, Encoding.UTF8);

        // ReadLineAsync yields null at end of body, which ends the loop and falls through to the
        // finish-reason check.
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } rawLine)
        {
            if (!rawLine.StartsWith(DataLinePrefix, StringComparison.Ordinal)) continue;

            // Trim accepts both "data: x" and "data:x".
            var payload = rawLine[DataLinePrefix.Length..].Trim();

            if (string.Equals(payload, DoneSentinel, StringComparison.Ordinal))
            {
                return FinalizeAndResolveStopReason();
            }

            JsonObject? chunk;

            try
            {
                // A payload that parses to an array or scalar becomes null and is skipped below,
                // like a malformed one.
                chunk = JsonNode.Parse(payload) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                // A malformed chunk is dropped instead of failing the whole stream.
                continue;
            }

            if (chunk is null) continue;

            // A chunk carrying an error object is raised as a stream error with the provider's details
            if (chunk[ErrorKey] is JsonObject) throw ModelStreamError.Reported(chunk, chunk);

            // Usage is read before the choices check, so a usage-only chunk with no choices is
            // still reported.
            if (chunk[UsageKey] is JsonObject usage) ReportUsage(sink, usage);

            // Only the first choice is read; any others are ignored.
            if (chunk[ChoicesKey] is not JsonArray choices || choices.FirstOrDefault() is not JsonObject choice) continue;

            var finishText = ScalarText(choice[FinishReasonKey]);
            // An empty or missing finish reason keeps the earlier one, and a later non-empty one
            // replaces it.
            if (finishText.Length > 0) finishReason = finishText;

            if (choice[DeltaKey] is not JsonObject delta) continue;

            var content = ScalarText(delta[ContentKey]);
            if (content.Length > 0) await sink.AppendTextAsync(blocks.Text, content).ConfigureAwait(false);

            // Refusals are appended as text too
            var refusal = ScalarText(delta[RefusalKey]);
            if (refusal.Length > 0) await sink.AppendTextAsync(blocks.Text, refusal).ConfigureAwait(false);

            var reasoning = ScalarText(delta[ReasoningContentKey]);
            if (reasoning.Length > 0) await sink.AppendReasoningAsync(blocks.Reasoning, reasoning).ConfigureAwait(false);

            // Tool calls are accumulated by their index
            var toolCallsDelta = delta[ToolCallsKey] as JsonArray ?? [];

            foreach (var call in toolCallsDelta.OfType<JsonObject>())
            {
                // A call without an index is treated as index 0.
                var toolIndex = call[IndexKey]?.GetValue<int?>() ?? 0;

                if (!toolCalls.TryGetValue(toolIndex, out var accumulated)) toolCalls[toolIndex] = accumulated = new StreamedFunctionCall();

                var callId = ScalarText(call[IdKey]);
                // An id is only replaced by a non-empty one, so later chunks that omit it keep the
                // first.
                if (callId.Length > 0) accumulated.Id = callId;

                var function = call[FunctionKey] as JsonObject;
                // Name fragments are concatenated across chunks.
                accumulated.Name += ScalarText(function?[NameKey]);
                var arguments = ArgumentText(function?[ArgumentsKey]);

                // Until a name exists, arguments are only buffered. No block number is taken and
                // nothing is sent to the sink.
                if (accumulated.Name.Length == 0)
                {
                    accumulated.ArgumentsBeforeTheName += arguments;
                    continue;
                }

                // Block numbers are assigned only once a call is named, so a call that never gets
                // a name consumes none.
                var block = blocks.Tool(toolIndex);

                // The start is sent exactly once per call. Buffered arguments go first so their
                // order is kept.
                if (!accumulated.Started)
                {
                    accumulated.Started = true;
                    await sink.StartToolCallAsync(block, accumulated.Id, accumulated.Name).ConfigureAwait(false);
                    arguments = accumulated.ArgumentsBeforeTheName + arguments;
                    accumulated.ArgumentsBeforeTheName = "";
                }

                await sink.AppendToolArgumentsAsync(block, arguments).ConfigureAwait(false);
            }
        }

        // A stream that ends without a finish reason is reported as ended early
        if (finishReason is { Length: > 0 }) return FinalizeAndResolveStopReason();
        // A body that ends with neither [DONE] nor a finish reason throws instead of returning.
        throw ModelStreamError.EndedEarly();

        // A tool call whose arguments streamed without any name fails the round
        string FinalizeAndResolveStopReason()
        {
            // Only calls that got arguments but never a name fail. A call that received neither
            // passes silently.
            foreach (var (toolIndex, accumulated) in toolCalls)
                if (!accumulated.Started && accumulated.ArgumentsBeforeTheName.Length > 0)
                    throw new ModelStreamError(UnnamedToolCallCode, UnnamedToolCallMessage(toolIndex));

            // The stop reason depends on both the provider's finish reason and whether the sink
            // saw any tool call.
            return ModelStopReason.FromOpenAiFinishReason(finishReason, sink.SawToolCall);
        }
    }
}
