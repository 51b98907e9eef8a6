/*
 * Declares the shared vocabulary for model calls: enums for call sites, endpoints, tiers,
 * services, roles, reasoning controls, kinds of work and how a turn ended, plus const strings for
 * stream event kinds, fault fields, and prompt and retrieval fields. IModelStreamSink is the
 * receiver that streamed output is handed to piece by piece, with text, reasoning and tool calls
 * each tied to a block index.
 */
using System.Threading.Tasks;

namespace Vellafen.Shared;

public enum ModelHop
{
    IntentRouting,
    ReferenceExtraction,
    StandardsDistillation,
    DrawingRefine,
    ReviewNarration,
    AgentMutatingTurn,
    AgentExecution,
    AgentVerification,
    AgentAnswer,
    AgentPlanning,
    WebSearch,
    ChatTitle,
    RequestIntent,
    DrawingRefineExecution,
    ReadabilityCheck,
    ReleaseReview,
}

public enum ModelEndpoint
{
    AzureFoundry,
    AwsBedrock,
    AnthropicDirect,
    OpenAiDirect,
    OpenAiCompatible,
    CustomerLocal,
}

/// <summary>
/// Members run from lowest to highest, so their implicit values are Low 0 through Max 3, and a
/// comparison such as tier &gt;= ModelTier.High selects High and Max.
/// </summary>
public enum ModelTier { Low, Medium, High, Max }

public enum ModelService
{
    ConceptImage,
    Embedding,
    ConceptAuthoring,
    ConceptAuthoringFailover,
    WebSearch,
}

public enum ModelRole { User, Assistant }

public enum ReasoningControl
{
    None,
    OpenAiEffort,
    AnthropicThinkingBudget,
}

public enum ModelWorkKind
{
    BoundedChoice,
    SingleStepGeneration,
    UnverifiedProse,
    MultiStepJudgement,
    AgentBuildJudgement,
    DecidedStepExecution,
}

public enum ModelTurnEnding
{
    Completed,
    ToolCall,
    Truncated,
    Filtered,
    Unknown,
}

public static class ModelStreamKinds
{
    public const string ContentBlockStart = "contentBlockStart";
    public const string ContentBlockDeltaText = "contentBlockDeltaText";
    public const string ContentBlockDeltaReasoning = "contentBlockDeltaReasoning";
    public const string ContentBlockDeltaToolUse = "contentBlockDeltaToolUse";
    public const string ToolSearch = "toolSearch";
    public const string MessageStop = "messageStop";
    public const string Metadata = "metadata";
    public const string Attachments = "attachments";
    public const string Error = "error";
    /// <summary>
    /// The last two constants are stop-reason values, not event kinds: end_turn for a normal finish
    /// and max_tokens for output cut off at its token limit.
    /// </summary>
    public const string DefaultStopReason = "end_turn";
    public const string InterruptedStopReason = "max_tokens";
}

public static class ModelFaultWire
{
    public const string Failure = "failure";
    public const string RetryAfterSeconds = "retryAfterSeconds";
}

public interface IModelStreamSink
{
    bool SawToolCall { get; }

    /// <summary>
    /// Tool-call pieces are linked by index: a call is started with its id and name for one index,
    /// and argument JSON appended later names that same index.
    /// </summary>
    Task StartToolCallAsync(int index, string toolUseId, string toolName);

    Task AppendToolArgumentsAsync(int index, string argumentsJson);

    Task AppendTextAsync(int index, string chunk);

    Task AppendReasoningAsync(int index, string chunk);

    void ReportUsage(int inputTokens, int outputTokens, int cacheReadTokens, int cacheWriteTokens);
}

public enum ModelToolChoiceKind { Auto, Any, Tool }

public enum ModelToolResultStatus { Success, Error }

public enum TurnDelivery { Attached, Polled }

public static class PromptWire
{
    public const string Name = "name";
    public const string Version = "version";
    public const string Content = "content";
    public const string Label = "label";
}

public static class RagWire
{
    public const string Input = "input";
    public const string Embeddings = "embeddings";
    public const string Model = "model";
    public const string DocId = "docId";
    public const string Chunks = "chunks";
    public const string Indexed = "indexed";
    public const string Retained = "retained";
    public const string Reason = "reason";
    /// <summary>
    /// EncryptedModeReason is a value that can be put under the Reason field, not a field name like
    /// the constants around it.
    /// </summary>
    public const string EncryptedModeReason = "encrypted_mode";
    public const string Query = "query";
    public const string TopK = "topK";
    public const string Results = "results";
    public const string Content = "content";
    public const string Score = "score";
}
