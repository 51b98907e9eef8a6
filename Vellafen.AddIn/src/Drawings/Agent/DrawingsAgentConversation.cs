using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.Drawings.Agent;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>The model-facing half of a drawing conversation: the system prompt, the tools and
/// the transcript.</summary>
internal sealed class DrawingsAgentConversation
{
    private readonly IModelTurnClient _client;
    private readonly string _modelId;
    private readonly List<ModelPart> _system;
    private readonly List<ModelToolSpec> _tools;
    private readonly PromptCachingStrategy _caching;
    private readonly List<ModelMessage> _messages;
    private readonly WirePrefixWatch _sentPrefix = new();

    private DrawingsAgentConversation(
        IModelTurnClient client, string modelId, string system, List<ModelToolSpec> tools, string opening)
    {
        _client = client;
        _modelId = modelId;
        _caching = new PromptCachingStrategy(modelId);
        // The system prompt is split into blocks by the caching strategy for this model, with no
        // extra dynamic context.
        _system = _caching.BuildSystemBlocks(system, string.Empty);
        _tools = tools;
        // The transcript always starts with the opening user message, so the first round has a
        // user turn.
        _messages = [ModelMessage.OfUserText(opening)];
    }

    /// <summary>Open the conversation for <paramref name="turn"/> against <paramref name="offer"/>.</summary>
    public static DrawingsAgentConversation Open(DrawingsAgentTurn turn, DrawingsAgentOffer offer, IModelTurnClient client)
        => new(client, turn.ModelId, DrawingsAgentPrompt.System(offer), DrawingsAgentTools.For(offer), DrawingsAgentPrompt.Opening(turn));

    /// <summary>The request for the next tool round.</summary>
    public ToolRoundRequest Round(int number, IModelRoundObserver observer) => new()
    {
        BedrockClient = _client,
        VellafenModelId = _modelId,
        ApiModelName = _modelId,
        System = _system,
        Messages = [.. _messages],
        ToolSpecs = _tools,
        Inference = new ModelInference { MaxTokens = 16384 },
        CachingStrategy = _caching,
        Step = number,
        UseStreaming = ModelCatalog.ModelSupportsStreaming(_modelId),
        SentPrefix = _sentPrefix,
        Observer = observer,
    };

    /// <summary>Record the model's turn, tool calls included.</summary>
    public void Replied(List<ModelPart> reply) => _messages.Add(ModelMessage.From(ModelRole.Assistant, reply));

    /// <summary>Return the tool results and notes in one user message.</summary>
    public void Returned(IEnumerable<ModelPart> results, IEnumerable<string> notes)
    {
        var parts = results.ToList();
        // Notes follow the tool results in the same user message, so the next turn sees them
        // together.
        parts.AddRange(notes.Select(ModelPart.OfText));
        _messages.Add(ModelMessage.From(ModelRole.User, parts));
    }
}
