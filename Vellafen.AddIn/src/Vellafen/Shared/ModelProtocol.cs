using System.Text.Json.Nodes;

namespace Vellafen.Shared;

#region Protocol & enums

/// <summary>
/// The public model APIs with stable shapes: the wire formats other providers and local servers
/// mimic. Providers = endpoint + auth + model names + capability flags, resolved by a tenant
/// catalog — never by inferring protocol from a URL.
/// </summary>
public enum ModelProtocol
{
    /// <summary>
    /// OpenAI chat/completions — GPT/o-series, Azure, Mistral, Groq, OpenRouter,
    /// llama.cpp / vLLM / SGLang, and Gemini and DeepSeek via documented OpenAI-compatibility URLs.
    /// </summary>
    OpenAiChatCompletions,

    /// <summary>OpenAI Responses — native.</summary>
    OpenAiResponses,

    /// <summary>AWS Bedrock Converse.</summary>
    BedrockConverse,

    /// <summary>Google Gemini <c>generateContent</c> — native.</summary>
    Gemini,

    /// <summary>The Anthropic Messages API — native Claude.</summary>
    AnthropicMessages,
}

/// <summary>How a tool's arguments stream during generation.</summary>
public enum ToolInputStreaming
{
    /// <summary>Arguments arrive whole in the final chunk.</summary>
    None,

    /// <summary>Incremental JSON text fragments.</summary>
    JsonFragments,

    /// <summary>Typed key/value updates (Bedrock ConverseStream delta objects).</summary>
    TypedUpdates
}

/// <summary>
/// Names which ModelPart field holds a part's content.
/// </summary>
public enum ModelPartKind
{
    /// <summary>
    /// Plain text carried in ModelPart.Text.
    /// </summary>
    Text,
    /// <summary>
    /// JSON content that is neither a tool call nor a tool result.
    /// </summary>
    Json,
    /// <summary>
    /// Content held in a ModelFile, either image or document.
    /// </summary>
    File,
    /// <summary>
    /// Visible or redacted reasoning, possibly with a signature in the metadata.
    /// </summary>
    Reasoning,
    /// <summary>
    /// A model request to run a named tool.
    /// </summary>
    ToolCall,
    /// <summary>
    /// The answer to an earlier tool call, matched by id.
    /// </summary>
    ToolResult,
    /// <summary>
    /// A tool-registry search and the tools it loaded.
    /// </summary>
    ToolSearch
}

/// <summary>
/// Decides how an adapter encodes a ModelFile's bytes.
/// </summary>
public enum ModelFileKind
{
    /// <summary>
    /// Inline picture content, without a name.
    /// </summary>
    Image,
    /// <summary>
    /// An attached document, which carries a name.
    /// </summary>
    Document
}

#endregion

#region Stop reasons

/// <summary>
/// Why generation stopped, provider-agnostic. The wire word on each protocol is preserved verbatim in
/// <see cref="ModelTurnResponse.StopReason"/>; <see cref="Classify"/> maps any of them onto a meaning.
///
/// Anthropic <c>refusal</c> is a content-policy decision, so it lands on the content class
/// (<see cref="ContentFiltered"/>) rather than introducing another refusal spelling. Azure
/// <c>content_filter</c> stays in its own value and is classified as filtered as well.
/// </summary>
public static class ModelStopReason
{
    // The vocabulary each protocol already writes. Mapping these (rather than changing the provider
    // payload) is what makes stop reasons behave consistently behind one catalog.
    private const string OpenAiStop = "stop";
    /// <summary>
    /// OpenAI raw words are kept private; Classify still recognises them so a raw, unnormalised
    /// finish reason classifies the same as its mapped form.
    /// </summary>
    private const string OpenAiToolCalls = "tool_calls";
    private const string OpenAiLength = "length";
    /// <summary>
    /// Shared by the OpenAI chat and Responses mappings, and accepted raw by Classify, so both
    /// spellings of filtering land in Filtered.
    /// </summary>
    private const string ContentFilter = "content_filter"; // OpenAI chat and Azure.

    // Responses reports completion through `status` and an incomplete reason rather than a finish-reason string.
    private const string ResponsesMaxOutputTokens = "max_output_tokens";

    /// <summary>
    /// Public because callers read the Responses status field directly; FromResponses also returns
    /// this value verbatim when a run is incomplete without a reason.
    /// </summary>
    public const string ResponsesIncompleteStatus = "incomplete";

    /// <summary>The value Responses carries in <c>status</c> when the run failed.</summary>
    public const string ResponsesFailedStatus = "failed";

    /// <summary>The normalised values, for callers that match on the meaning rather than the wording.</summary>
    public const string EndTurn = "end_turn";
    /// <summary>
    /// The normalised tool value reuses the Anthropic wire word, so a raw Anthropic tool stop and a
    /// normalised one classify identically.
    /// </summary>
    public const string ToolCall = "tool_use";
    /// <summary>
    /// Truncation by the token limit; OpenAI length and Responses max_output_tokens both map here.
    /// </summary>
    public const string MaxTokens = "max_tokens";
    /// <summary>
    /// The single filtered value; Anthropic refusal and OpenAI content_filter map onto it.
    /// </summary>
    public const string ContentFiltered = "content_filtered";
    /// <summary>
    /// Classified as Completed alongside EndTurn, because a configured stop sequence is a normal
    /// finish.
    /// </summary>
    public const string StopSequence = "stop_sequence";
    /// <summary>
    /// Classified as Filtered together with content filtering.
    /// </summary>
    public const string GuardrailIntervened = "guardrail_intervened";

    /// <summary>
    /// Maps a raw OpenAI finish reason. A run that produced a tool call is a tool request when the
    /// provider wrote `stop` or nothing at all.
    /// </summary>
    public static string FromOpenAiFinishReason(string? finishReason, bool sawToolCall) => finishReason switch
    {
        OpenAiToolCalls => ToolCall,
        OpenAiLength => MaxTokens,
        ContentFilter => ContentFiltered,
        OpenAiStop => sawToolCall ? ToolCall : EndTurn,
        { Length: > 0 } other => other,
        _ => sawToolCall ? ToolCall : EndTurn,
    };

    /// <summary>Maps a Responses terminal status and reason.</summary>
    public static string FromResponses(string? status, string? incompleteReason, bool sawToolCall)
        => incompleteReason switch
        {
            ResponsesMaxOutputTokens => MaxTokens,
            ContentFilter => ContentFiltered,
            { Length: > 0 } other => other,
            _ when status == ResponsesIncompleteStatus => ResponsesIncompleteStatus,
            _ when status == ResponsesFailedStatus => ResponsesFailedStatus,
            _ => sawToolCall ? ToolCall : EndTurn,
        };

    /// <summary>
    /// Maps a raw Anthropic stop reason. A refusal is read from the reason itself and mapped to
    /// <see cref="ContentFiltered"/>. <c>pause_turn</c> is mapped like a missing reason: a tool call
    /// when one was seen, otherwise an ended turn.
    /// </summary>
    public static string FromAnthropic(string? stopReason, bool sawToolCall)
        => stopReason switch
        {
            // Refusal is a content-policy stop; a server-tool pause ends like an unnamed reason.
            AnthropicRefusal => ContentFiltered,
            AnthropicPauseTurn => sawToolCall ? ToolCall : EndTurn,
            { Length: > 0 } other => other,
            _ => sawToolCall ? ToolCall : EndTurn,
        };

    // Remaining Anthropic reasons, kept beside their mapping.
    private const string AnthropicRefusal = "refusal";
    /// <summary>
    /// pause_turn is mapped like a missing reason in FromAnthropic; passing it raw to Classify
    /// would give Unknown instead.
    /// </summary>
    private const string AnthropicPauseTurn = "pause_turn";

    /// <summary>Classifies a normalised (or raw, trimmed) stop reason.</summary>
    public static ModelTurnEnding Classify(string? stopReason)
    {
        // Null, empty and whitespace-only reasons are Unknown rather than Completed; a response
        // that never received a stop reason must not look like a clean finish.
        if (string.IsNullOrWhiteSpace(stopReason))
        {
            return ModelTurnEnding.Unknown;
        }

        // Classification ignores case and surrounding whitespace, so a raw provider word like "
        // Stop " still classifies as completed; the stored StopReason itself is never altered
        // here.
        var reason = stopReason.Trim();
        if (Is(reason, EndTurn) || Is(reason, StopSequence) || Is(reason, OpenAiStop))
        {
            return ModelTurnEnding.Completed;
        }

        if (Is(reason, ToolCall) || Is(reason, OpenAiToolCalls))
        {
            return ModelTurnEnding.ToolCall;
        }

        // The bare Responses "incomplete" status counts as truncated because FromResponses returns
        // it only when no incomplete reason was given, and that is the cutoff case.
        if (Is(reason, MaxTokens) || Is(reason, OpenAiLength) || Is(reason, ResponsesIncompleteStatus))
        {
            return ModelTurnEnding.Truncated;
        }

        // Refusals arrive here already rewritten to ContentFiltered by FromAnthropic, so no
        // separate refusal spelling is checked. Anything unmatched, including pause_turn passed
        // raw, falls to Unknown.
        return Is(reason, ContentFiltered) || Is(reason, ContentFilter) || Is(reason, GuardrailIntervened)
            ? ModelTurnEnding.Filtered
            : ModelTurnEnding.Unknown;
    }

    /// <summary>
    /// OrdinalIgnoreCase keeps matching culture-independent, so a process culture change cannot
    /// alter how a wire word classifies.
    /// </summary>
    private static bool Is(string reason, string known)
        => string.Equals(reason, known, System.StringComparison.OrdinalIgnoreCase);
}

#endregion

#region Cache boundaries

/// <summary>
/// How long a cached prefix is retained. Cache entry points are provider-native features: Anthropic
/// exposes an optional <c>ttl</c> on an ephemeral cache control
/// (<c>{"type":"ephemeral","ttl":"1h"}</c>), Bedrock Converse a per-point <c>{"type":"default","ttl":"1h"}</c>
/// cachePoint, and OpenAI Responses no retention control at all.
/// </summary>
public enum ModelCacheTtl
{
    /// <summary>
    /// The provider-chosen default. That is a deliberate value — <c>{"type":"ephemeral"}</c> with the
    /// TTL omitted — not an error, and it is what <see cref="ModelCacheRetention.ProviderDefault"/>
    /// <c>= 5m</c> already denotes one layer up.
    /// </summary>
    ProviderDefault,

    /// <summary>The extended window (1h). Mints a distinct cache entry.</summary>
    OneHour,
}

/// <summary>Shared names for the cache constants above, so a call site reads as a sentence.</summary>
public static class ModelCacheRetention
{
    /// <summary>The ephemeral-window default as a time span: five minutes.</summary>
    public static readonly TimeSpan ProviderDefault = TimeSpan.FromMinutes(5);
}

/// <summary>
/// A marked end of a context cache segment on one provider surface.
///
/// The boundary belongs to the last ordered part it is attached to. The boundary therefore carries
/// only the retention option and never packet identity.
/// </summary>
public readonly record struct ModelCachePoint(ModelCacheTtl Ttl)
{
    /// <summary>Provider default retention.</summary>
    public static readonly ModelCachePoint TurnLocal = new(ModelCacheTtl.ProviderDefault);

    /// <summary>The longer reusable prefix point: 1h retention.</summary>
    public static readonly ModelCachePoint StablePrefix = new(ModelCacheTtl.OneHour);
}

#endregion

#region Shared message model (protocol-independent)

/// <summary>
/// Provider-owned state that must be echoed exactly to the provider that produced it, while still fitting
/// the neutral message model.
///
/// A signature and a cache point have nothing to do with one another: the first travels with its
/// (redacted) reasoning block and, under Google, with a function call; the second marks where the
/// prompt may be cached.
/// </summary>
public sealed class ModelProviderMetadata
{
    /// <summary>
    /// A reasoning signature, as the provider issued it. It must be returned in place and byte-exact.
    /// </summary>
    public string? ReasoningSignature { get; set; }

    /// <summary>
    /// A context-cache boundary. <c>null</c> on every part that does not end a cached segment.
    /// </summary>
    public ModelCachePoint? CachePoint { get; set; }

    /// <summary>Metadata carrying only a signature — the common case for reasoning.</summary>
    public static ModelProviderMetadata Signed(string signature) => new() { ReasoningSignature = signature };

    /// <summary>Metadata carrying only a cache boundary — the common case for text.</summary>
    public static ModelProviderMetadata Cached(ModelCachePoint point) => new() { CachePoint = point };
}

/// <summary>Binary or file content with an explicit format.</summary>
public sealed class ModelFile
{
    /// <summary>
    /// Kind decides whether adapters send the bytes as an image or a document; the factories set it
    /// to match the chosen one.
    /// </summary>
    public ModelFileKind Kind { get; set; }
    /// <summary>
    /// Format is matched by AttachmentMediaTypes; an unrecognised value leaves Media null rather
    /// than throwing.
    /// </summary>
    public string Format { get; set; }
    /// <summary>
    /// Defaults to an empty array so adapters can read Bytes without a null check.
    /// </summary>
    public byte[] Bytes { get; set; } = System.Array.Empty<byte>();
    public string? Name { get; set; }

    /// <summary>
    /// Images carry no name; only documents set Name.
    /// </summary>
    public static ModelFile OfImage(string format, byte[] bytes)
        => new() { Kind = ModelFileKind.Image, Format = format, Bytes = bytes };

    public static ModelFile OfDocument(string format, string name, byte[] bytes)
        => new() { Kind = ModelFileKind.Document, Format = format, Name = name, Bytes = bytes };

    /// <summary>True when the format is an image rather than an attached document.</summary>
    public bool IsImage => Kind == ModelFileKind.Image;

    /// <summary>
    /// The media type for this file's format, or <c>null</c> when the format is not one the typed
    /// content models.
    /// </summary>
    public AttachmentMediaType? Media =>
        AttachmentMediaTypes.TryFromFormat(Format, out var media) ? media : null;
}

/// <summary>
/// Visible or redacted reasoning. Signatures and model-specific metadata live in the part metadata.
/// </summary>
public sealed class ModelReasoning
{
    /// <summary>
    /// Reasoning text for ordinary and summary blocks. <c>null</c> for entirely provider-private
    /// thinking, whose continuity signature is still carried by the part metadata.
    /// </summary>
    public string? Text { get; set; }
}

/// <summary>
/// A model-initiated request for the host to run the named tool. The input is a value specific to the
/// tool, not to this library.
/// </summary>
public sealed class ModelToolCall
{
    /// <summary>The provider's id for this call. The answering result part must carry the same id.</summary>
    public string ToolCallId { get; set; } = "";

    /// <summary>The concrete tool to run.</summary>
    public string Name { get; set; } = "";

    /// <summary>The tool's arguments as JSON.</summary>
    public JsonNode? Input { get; set; }

    /// <summary>
    /// The arguments as JSON text, <c>{}</c> when there are none.
    /// </summary>
    public string ArgumentsJson => Input?.ToJsonString() ?? "{}";
}

/// <summary>A tool-registry search request and the concrete tools it loaded.</summary>
public sealed class ModelToolSearch
{
    /// <summary>The natural-language search paths.</summary>
    public List<string> Paths { get; set; } = new();

    /// <summary>Concrete tool names loaded by the completed search.</summary>
    public List<string> Loaded { get; set; } = new();
}

/// <summary>
/// The outcome of one tool call, carried as content in the next request rather than as a separate role.
/// </summary>
public sealed class ModelToolResult
{
    /// <summary>The call this answers.</summary>
    public string ToolCallId { get; set; } = "";

    /// <summary>
    /// Null leaves the status unstated rather than implying success or failure.
    /// </summary>
    public ModelToolResultStatus? Status { get; set; }

    /// <summary>
    /// The result content. Text and JSON are the common case; file-valued results arrive here too.
    /// </summary>
    public List<ModelPart> Parts { get; set; } = new();
}

/// <summary>
/// One ordered content item inside a message. Parts may be ordinary, reasoning, tool-call, tool-result
/// or tool-search items.
/// </summary>
public sealed class ModelPart
{
    /// <summary>Text content.</summary>
    public string? Text { get; set; }
    /// <summary>JSON content that is not a tool call or result.</summary>
    public JsonNode? Json { get; set; }
    /// <summary>Binary or file content with an explicit format.</summary>
    public ModelFile? File { get; set; }
    /// <summary>Visible or redacted reasoning.</summary>
    public ModelReasoning? Reasoning { get; set; }
    /// <summary>A model-initiated request for the host to run a tool.</summary>
    public ModelToolCall? ToolCall { get; set; }
    /// <summary>The result of a prior tool call, carried as content in the next request.</summary>
    public ModelToolResult? ToolResult { get; set; }
    /// <summary>A tool-search request and the concrete tools it loaded.</summary>
    public ModelToolSearch? ToolSearch { get; set; }
    /// <summary>Provider-owned signatures and cache boundaries.</summary>
    public ModelProviderMetadata? Metadata { get; set; }

    /// <summary>
    /// Each factory fills exactly one content field; consumers tell a part's kind by which field is
    /// non-null, so setting two on one part makes the kind ambiguous.
    /// </summary>
    public static ModelPart OfText(string text) => new() { Text = text };
    public static ModelPart OfJson(JsonNode json) => new() { Json = json };
    public static ModelPart OfFile(ModelFile file) => new() { File = file };
    /// <summary>
    /// An empty or null signature yields no metadata at all, so adapters never echo an empty
    /// signature back to the provider.
    /// </summary>
    public static ModelPart OfReasoning(string text, string? signature) =>
        new()
        {
            Reasoning = new() { Text = text },
            Metadata = string.IsNullOrEmpty(signature) ? null : ModelProviderMetadata.Signed(signature),
        };
    /// <summary>
    /// The id must match the ToolCallId of the result part that answers it in the next request.
    /// </summary>
    public static ModelPart OfToolCall(string id, string name, JsonNode input) =>
        new() { ToolCall = new() { ToolCallId = id, Name = name, Input = input } };
    public static ModelPart OfToolResult(ModelToolResult result) => new() { ToolResult = result };
    /// <summary>
    /// Both sequences are copied into fresh lists, so later changes to the caller's collections do
    /// not reach this part.
    /// </summary>
    public static ModelPart OfToolSearch(System.Collections.Generic.IEnumerable<string> paths,
        System.Collections.Generic.IEnumerable<string> loaded) =>
        new()
        {
            ToolSearch = new()
            {
                Paths = new System.Collections.Generic.List<string>(paths),
                Loaded = new System.Collections.Generic.List<string>(loaded),
            },
        };

    /// <summary>
    /// The cache boundary at this part, or <c>null</c>. Adapters encode the boundary, never author it.
    /// </summary>
    public ModelCachePoint? CacheBoundary => Metadata?.CachePoint;

    /// <summary>This part with an added cache boundary, keeping any reasoning signature.</summary>
    public ModelPart CachedAfter(ModelCachePoint point) => new()
    {
        Text = Text,
        Json = Json,
        File = File,
        Reasoning = Reasoning,
        ToolCall = ToolCall,
        ToolResult = ToolResult,
        ToolSearch = ToolSearch,
        Metadata = new ModelProviderMetadata { ReasoningSignature = Metadata?.ReasoningSignature, CachePoint = point },
    };
}

/// <summary>
/// One turn's content, tagged by role, as an ordered list of parts.
/// </summary>
public sealed class ModelMessage
{
    /// <summary>
    /// Parts are ordered; a cache boundary belongs to the last part it is attached to, so
    /// reordering moves where the cached segment ends.
    /// </summary>
    public ModelRole Role { get; set; }
    /// <summary>
    /// Shared, not copied, when set through From; mutating the caller's list changes this message
    /// too.
    /// </summary>
    public List<ModelPart> Parts { get; set; } = new();

    /// <summary>Supplies the ordered content list explicitly, sharing it rather than copying it.</summary>
    public static ModelMessage From(ModelRole role, List<ModelPart> parts) => new() { Role = role, Parts = parts };

    /// <summary>A user message carrying a single text item.</summary>
    public static ModelMessage OfUserText(string text) => From(ModelRole.User, new() { ModelPart.OfText(text) });
}

/// <summary>
/// A tool the model may call, identified by name alone. <see cref="Name"/> is an identifier rather
/// than a human title.
///
/// The schema is carried as JSON because the tool's inputs are schema, not prose.
/// </summary>
public sealed record ModelToolSpec
{
    /// <summary>The tool's identifier.</summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Empty by default, never null, so adapters can write it without a null check.
    /// </summary>
    public string Description { get; init; } = "";

    /// <summary>The input schema as an object.</summary>
    public JsonObject? Schema { get; init; }

    /// <summary>
    /// Provider state that belongs to this static definition, such as a cache boundary after the
    /// last tool.
    /// </summary>
    public ModelProviderMetadata? Metadata { get; init; }

    /// <summary>The cache boundary on this tool definition, if any.</summary>
    public ModelCachePoint? CacheBoundary => Metadata?.CachePoint;

    /// <summary>This definition with an added cache boundary.</summary>
    public ModelToolSpec CachedAfter(ModelCachePoint point) => this with { Metadata = ModelProviderMetadata.Cached(point) };
}

/// <summary>
/// How the model is allowed to use the declared tools on a turn.
///
/// <see cref="Tool"/> takes a concrete tool name.
/// </summary>
public readonly record struct ModelToolChoice(ModelToolChoiceKind Kind, string? ToolName = null)
{
    /// <summary>Model decides.</summary>
    public static readonly ModelToolChoice Auto = new(ModelToolChoiceKind.Auto);

    /// <summary>Must use at least one declared concrete tool.</summary>
    public static readonly ModelToolChoice Any = new(ModelToolChoiceKind.Any);

    /// <summary>Must use the concrete tool with this exact name.</summary>
    public static ModelToolChoice Of(string toolName) => new(ModelToolChoiceKind.Tool, toolName);
}

/// <summary>
/// The turn's declared tools and the optional choice policy.
/// </summary>
public sealed class ModelTools
{
    /// <summary>
    /// Order matters for caching: a boundary placed with CachedAfter on the last spec ends the
    /// cached tool segment.
    /// </summary>
    public List<ModelToolSpec> Specs { get; set; } = new();

    /// <summary>The choice policy, if any; callers normally leave the provider default in place.</summary>
    public ModelToolChoice? Choice { get; set; }

    /// <summary>
    /// The specs are copied into a new list, so the caller's sequence may be reused afterwards.
    /// </summary>
    public static ModelTools Of(System.Collections.Generic.IEnumerable<ModelToolSpec> specs)
        => new() { Specs = new(specs) };
}

/// <summary>Limits and sampling; nulls mean provider default.</summary>
public sealed class ModelInference
{
    /// <summary>
    /// Null leaves the provider's limit in place; zero is passed through as given.
    /// </summary>
    public int? MaxTokens { get; set; }
    public float? Temperature { get; set; }
    public float? TopP { get; set; }
    /// <summary>
    /// Null sends no stop sequences; a stop-sequence hit classifies as Completed.
    /// </summary>
    public List<string>? StopSequences { get; set; }
}

/// <summary>
/// Token usage for one turn, including prompt-cache figures.
/// </summary>
public sealed class ModelUsage
{
    /// <summary>Input tokens that were actually processed, after any cache reads are removed.</summary>
    public int InputTokens { get; set; }
    /// <summary>
    /// Includes ReasoningTokens, which are a subset, so adding the two double-counts.
    /// </summary>
    public int OutputTokens { get; set; }

    /// <summary>Input tokens read from the cache (billed at the read rate).</summary>
    public int CachedInputTokens { get; set; }

    /// <summary>Input tokens written under the 5-minute retention tier.</summary>
    public int CacheWrite5mTokens { get; set; }

    /// <summary>Input tokens written under the 1-hour retention tier.</summary>
    public int CacheWrite1hTokens { get; set; }

    /// <summary>
    /// Output tokens (subset of <see cref="OutputTokens"/>) spent on reasoning.
    /// </summary>
    public int ReasoningTokens { get; set; }

    /// <summary>Total tokens.</summary>
    public int TotalTokens { get; set; }

    /// <summary>
    /// Provider and capability qualifier for the cache retention that applied.
    /// </summary>
    public string? CacheRetention { get; set; }

    /// <summary>Total input tokens that were cache writes, regardless of the tier each landed in.</summary>
    public int CacheWriteTokens => CacheWrite5mTokens + CacheWrite1hTokens;

    /// <summary>An observation in which every counter is an explicit number; the total is input + output.</summary>
    public static ModelUsage Of(int input, int output, int cachedInput, CacheWriteSplit writes) => new()
    {
        InputTokens = input,
        OutputTokens = output,
        CachedInputTokens = cachedInput,
        CacheWrite5mTokens = writes.Tokens5m,
        CacheWrite1hTokens = writes.Tokens1h,
        TotalTokens = input + output,
    };
}

/// <summary>
/// One turn's provider request. The caller still owns credentials, model choice, and transport policy;
/// the adapter owns protocol translation.
/// </summary>
public sealed class ModelTurnRequest
{
    /// <summary>
    /// These are not initialised; the caller must set ModelId and Messages before an adapter reads
    /// them.
    /// </summary>
    public string ModelId { get; set; }
    /// <summary>
    /// System parts are separate from Messages because several protocols carry system content
    /// outside the message list.
    /// </summary>
    public List<ModelPart>? System { get; set; }
    /// <summary>
    /// Messages are sent in list order; tool results must follow the message holding the matching
    /// call.
    /// </summary>
    public List<ModelMessage> Messages { get; set; }
    /// <summary>
    /// Null means no tools; ToolSpecs then yields a fresh empty list, so adding to that list
    /// changes nothing on the request.
    /// </summary>
    public ModelTools? Tools { get; set; }
    /// <summary>
    /// Null leaves every limit and sampling value at the provider default.
    /// </summary>
    public ModelInference? Inference { get; set; }
    /// <summary>
    /// The provider's requested reasoning effort, when the caller declared one.
    /// </summary>
    public string? Effort { get; set; }

    /// <summary>
    /// The provider's stable handle for a conversation, declared on the request rather than read
    /// from a process-wide value.
    /// </summary>
    public string? ConversationId { get; set; }

    /// <summary>
    /// Requests that the provider discard whatever this response wrote to state once the
    /// caller has taken the answer.
    /// </summary>
    public bool Speculative { get; set; }

    /// <summary>
    /// Provider-specific options the caller wants merged into the request payload, keyed by
    /// the protocol whose adapter owns that payload.
    /// </summary>
    public Dictionary<ModelProtocol, JsonObject>? ProviderOptions { get; set; }

    /// <summary>This protocol's declared options, or null.</summary>
    public JsonObject? OptionsFor(ModelProtocol protocol)
        => ProviderOptions is not null && ProviderOptions.TryGetValue(protocol, out var options) ? options : null;

    /// <summary>Declares the turn's provider options for one protocol, creating the
    /// dictionary on first use. Replaces any earlier declaration for that protocol; a null
    /// <paramref name="options"/> withdraws it.</summary>
    public void Declare(ModelProtocol protocol, JsonObject? options)
    {
        // A null withdraws the declaration; when no dictionary exists yet there is nothing to
        // remove and none is created.
        if (options is null)
        {
            // Removing leaves an empty dictionary in place rather than resetting it to null;
            // OptionsFor treats both the same.
            ProviderOptions?.Remove(protocol);
            return;
        }

        (ProviderOptions ??= new Dictionary<ModelProtocol, JsonObject>())[protocol] = options;
    }

    /// <summary>
    /// The declared specifications, or an empty list when no tools were declared.
    /// </summary>
    public List<ModelToolSpec> ToolSpecs => Tools?.Specs ?? new();
}

/// <summary>Aggregated provider output for one turn.</summary>
public sealed class ModelTurnResponse
{
    /// <summary>
    /// Message, StopReason and Usage are not initialised; the adapter that builds the response must
    /// set them.
    /// </summary>
    public ModelMessage Message { get; set; }

    /// <summary>The provider's raw stop reason. Read <see cref="Ending"/> for a vocabulary the caller
    /// can switch on.</summary>
    public string StopReason { get; set; }

    /// <summary>Why generation stopped, provider-agnostic. See <see cref="ModelStopReason"/>.</summary>
    public ModelTurnEnding Ending => ModelStopReason.Classify(StopReason);

    /// <summary>Token usage for the turn: input, output and cache reads and writes.</summary>
    public ModelUsage Usage { get; set; }

    /// <summary>
    /// Wall-clock latency of the round trip that produced this turn, in milliseconds.
    /// </summary>
    public long LatencyMs { get; set; }
}

#endregion

#region Normalized streaming events

/// <summary>
/// Provider-neutral incremental events. Each adapter translates its wire events into this vocabulary.
/// </summary>
public abstract record ModelStreamEvent;

/// <summary>An incremental piece of the final answer.</summary>
public sealed record ModelTextDelta(int Index, string Text) : ModelStreamEvent;

#endregion
