using Vellafen.AddIn.Core.Bedrock;
using Vellafen.FeatureEngine;
using Microsoft.Extensions.Logging;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One model round request: client, system parts, messages, tools, inference settings and caching strategy.
/// </summary>
public sealed class ToolRoundRequest
{
    /// <summary>
    /// Output token cap for a speculative prime, which only serves to warm the prompt cache.
    /// </summary>
    internal const int SpeculativeOutputTokens = 1;

    public required IModelTurnClient BedrockClient { get; init; }
    public required string VellafenModelId { get; init; }
    public required string ApiModelName { get; init; }

    public required List<ModelPart> System { get; init; }

    private readonly List<ModelMessage> _messages = [];

    /// <summary>
    /// The getter returns the stored repaired list itself, so callers that add to it skip the
    /// repair.
    /// </summary>
    public required List<ModelMessage> Messages
    {
        get => _messages;
        // Messages pass through ToolPairing.RepairForWire on every init, including the speculative
        // copy, so both send the same repaired list; a null value becomes an empty list first.
        init => _messages = ToolPairing.RepairForWire(value ?? []);
    }
    public required List<ModelToolSpec> ToolSpecs { get; init; }

    public IReadOnlyCollection<string> UnlockedToolNames { get; init; } = [];
    public string? DocType { get; init; }
    public required ModelInference Inference { get; init; }
    public required PromptCachingStrategy CachingStrategy { get; init; }
    public int Step { get; init; }
    public bool UseStreaming { get; init; }

    /// <summary>
    /// True on a speculative prime request.
    /// </summary>
    public bool IsSpeculative { get; init; }

    /// <summary>
    /// What the speculative prime last sent.
    /// </summary>
    public Shared.WirePrefixWatch? SentPrefix { get; init; }

    /// <summary>
    /// Observer for timing/trace/progress events from the streaming engine; may be <c>null</c>.
    /// </summary>
    public IModelRoundObserver? Observer { get; init; }

    /// <summary>
    /// Returns a copy of this request for a speculative prime: the given messages, the same tools, system parts and
    /// caching strategy, sent non-streaming with an output cap of <see cref="SpeculativeOutputTokens"/>.
    /// </summary>
    internal ToolRoundRequest SpeculativelyResent(IEnumerable<ModelMessage> messages) => new()
    {
        BedrockClient = BedrockClient,
        VellafenModelId = VellafenModelId,
        ApiModelName = ApiModelName,
        System = [.. System],
        Messages = [.. messages],
        ToolSpecs = [.. ToolSpecs],
        UnlockedToolNames = [.. UnlockedToolNames],
        DocType = DocType,
        Inference = new() { MaxTokens = SpeculativeOutputTokens },
        CachingStrategy = CachingStrategy,
        Step = Step,
        UseStreaming = false,
        IsSpeculative = true,
    };
}
