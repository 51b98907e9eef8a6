using System.Collections.Generic;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>One event of a converse stream as the hosted API writes it (one NDJSON line each).</summary>
public abstract record BedrockWireStreamEvent;

/// <summary>Wire event opening a content block; a tool_use block carries the call's id and name.</summary>
public sealed record ContentBlockStartWire(int Index, string? ToolUseId, string? ToolUseName) : BedrockWireStreamEvent;

/// <summary>Wire event carrying a text delta.</summary>
public sealed record ContentBlockDeltaTextWire(int Index, string Text) : BedrockWireStreamEvent;

/// <summary>Wire event carrying a reasoning delta and, at its end, the reasoning's signature.</summary>
public sealed record ContentBlockDeltaReasoningWire(int Index, string Text, string? Signature) : BedrockWireStreamEvent;

/// <summary>Wire event carrying a tool_use input delta.</summary>
public sealed record ContentBlockDeltaToolUseWire(int Index, string ToolInput) : BedrockWireStreamEvent;

/// <summary>Wire event indicating the end of the message.</summary>
public sealed record MessageStopWire(string StopReason) : BedrockWireStreamEvent;

/// <summary>Wire event carrying stream metadata (token counts).</summary>
public sealed record StreamMetadataWire(
    int? InputTokens,
    int? OutputTokens,
    int? TotalTokens,
    int? CacheReadInputTokens,
    int? CacheWriteInputTokens) : BedrockWireStreamEvent;

/// <summary>Attachment descriptor persisted after an S3 upload.</summary>
public sealed record PersistedAttachmentInfo(
    string AttachmentId,
    string S3Key,
    string FileName,
    string ContentType,
    long SizeBytes);

/// <summary>Wire event carrying the list of attachments that were persisted.</summary>
public sealed record AttachmentsSavedWire(List<PersistedAttachmentInfo> Items) : BedrockWireStreamEvent;

/// <summary>Catalog entry describing a hosted model.</summary>
public sealed class ModelInfo
{
    /// <summary>
    /// Every string defaults to empty rather than null, so a catalog entry built without a field
    /// still reads safely; callers cannot tell a missing value from a blank one.
    /// </summary>
    public string Id { get; init; } = "";
    public string Provider { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Tier { get; init; } = "";
    public bool SupportsToolUse { get; init; }
    public bool SupportsPromptCaching { get; init; }
    public bool SupportsStreaming { get; init; }
    /// <summary>
    /// Zero here means the limit was not set, since ints default to zero and nothing checks the
    /// range.
    /// </summary>
    public int ContextWindowTokens { get; init; }
    public int MaxOutputTokens { get; init; }
    /// <summary>
    /// Starts as an empty array so callers can enumerate it without a null check.
    /// </summary>
    public string[] RecommendedFor { get; init; } = [];
}
