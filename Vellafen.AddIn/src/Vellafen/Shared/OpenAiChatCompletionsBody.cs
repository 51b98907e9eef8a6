using System.Text.Json.Nodes;

namespace Vellafen.Shared;

/// <summary>
/// The chat-completions request body for a turn, built from the request and the row that will serve
/// it
/// </summary>
public static class OpenAiChatCompletionsBody
{
    public const string ModelField = "model";
    public const string MessagesField = "messages";
    public const string StreamField = "stream";
    public const string StreamOptionsField = "stream_options";
    public const string IncludeUsageField = "include_usage";
    public const string ToolsField = "tools";
    public const string ToolChoiceField = "tool_choice";
    public const string MaxTokensField = "max_tokens";
    public const string MaxCompletionTokensField = "max_completion_tokens";
    public const string TemperatureField = "temperature";
    public const string ReasoningEffortField = "reasoning_effort";
    public const string PromptCacheKeyField = "prompt_cache_key";

    public static JsonObject Build(string deployment, ModelTurnRequest request, ModelCapabilities? capabilities, string? effort)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Reasoning is judged by the row's declared control only; a null row counts as
        // non-reasoning.
        bool reasoning = capabilities?.Reasoning == ReasoningControl.OpenAiEffort;
        bool off = ModelEffortPolicy.IsOff(effort);

        string instructions = PromptPrefixWire.Instructions(request.System);
        var body = new JsonObject
        {
            [ModelField] = deployment,
            [MessagesField] = OpenAiModelMessageConverter.BuildOpenAiMessages(instructions, request.Messages)
        };

        var loaded = ModelFacingToolWire.LoadedFromTools(request.Tools, request.Messages);
        // No loaded tools means neither tools nor tool_choice is sent.
        JsonArray? tools = loaded.Count == 0
            ? null
            : OpenAiModelMessageConverter.BuildToolsArray(
                loaded, request.Messages, capabilities?.NativeStructuredOutput == true);

        bool sendsTools = tools is not null && tools.Count > 0;
        if (sendsTools)
        {
            // Checked before the array is attached, so an oversized turn never produces a body.
            RefuseAToolArrayTheRowCannotCarry(deployment, capabilities, tools!.Count);
            body[ToolsField] = tools;
            body[ToolChoiceField] = OpenAiModelMessageConverter.MapToolChoice(request.Tools);
        }

        // Reasoning rows take max_completion_tokens, others max_tokens; only one of the two is
        // ever set. The effort passes to the budget only when reasoning and not off.
        body[reasoning ? MaxCompletionTokensField : MaxTokensField] =
            MaxOutputTokens(request, capabilities, reasoning && !off ? effort : null);

        // A model that reasons declares no temperature: they are mutually exclusive
        if (!reasoning && request.Inference?.Temperature is { } temperature)
        {
            body[TemperatureField] = temperature;
        }

        // Whether effort is sent also depends on tools being sent, as decided by the policy.
        if (reasoning && ModelEffortPolicy.ReachesTheWire(
                ModelProtocol.OpenAiChatCompletions, effort, sendsTools))
        {
            body[ReasoningEffortField] = effort!;
        }

        // Only where the row caches an implicit prefix
        if (capabilities?.Caching == CachingControl.ImplicitPrefix)
        {
            // The key derives from deployment and conversation, so turns of one conversation share
            // it.
            body[PromptCacheKeyField] = PromptPrefixWire.CacheKey(deployment, request.ConversationId);
        }

        return body;
    }

    public static JsonObject Streaming(JsonObject body)
    {
        ArgumentNullException.ThrowIfNull(body);

        // Mutates and returns the same body; include_usage asks for usage on the streamed reply.
        body[StreamField] = true;
        body[StreamOptionsField] = new JsonObject { [IncludeUsageField] = true };

        return body;
    }

    /// <summary>
    /// The chat-completions wire refuses a tools array past its maximum with array_above_max_length
    /// before inference runs, so a row whose MaxTools is below the tool count is refused here, with
    /// the counts
    /// </summary>
    private static void RefuseAToolArrayTheRowCannotCarry(
        string deployment, ModelCapabilities? capabilities, int tools)
    {
        // A null row has no declared cap, so the count is not checked.
        if (capabilities is not { } budget || tools <= budget.MaxTools)
        {
            return;
        }

        throw new InvalidOperationException(
            $"the turn carries {tools} tools and the row for '{deployment}' declares a capacity of {budget.MaxTools}. The chat-completions wire refuses an array past its own cap with " +
            "array_above_max_length, so the level is stopped here, where the lineup can be corrected, rather than at the vendor in the middle of a turn.");
    }

    /// <summary>
    /// The request's own positive token limit, else the row's, else the Low tier's; passed through the
    /// effort policy when a reasoning rung is given
    /// </summary>
    private static int MaxOutputTokens(ModelTurnRequest request, ModelCapabilities? capabilities, string? reasoningRung)
    {
        // A zero or negative request limit is ignored. Example: MaxTokens 0 with a row of 32000
        // gives 32000; with no row, the Low tier's value.
        int budget = request.Inference?.MaxTokens is { } asked && asked > 0
            ? asked
            : (capabilities?.MaxOutputTokens ?? ModelRegistry.For(ModelTier.Low).Capabilities.MaxOutputTokens);

        return reasoningRung is null
            ? budget
            : ModelEffortPolicy.OutputTokensFor(budget, reasoningRung, request.Speculative);
    }
}
