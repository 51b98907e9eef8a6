/*
 * Declares immutable records for the events of a streamed model reply, all deriving from
 * ModelStreamEvent: reasoning text, tool calls and searches, turn end, usage, persisted
 * attachments and faults.
 */
using System.Collections.Generic;

namespace Vellafen.Shared;

public sealed record ModelReasoningDelta(int Index, string Text, string? Signature = null, int Part = 0, string? Title = null) : ModelStreamEvent;

public sealed record ModelToolCallStart(int Index, string ToolCallId, string ToolName) : ModelStreamEvent;

public sealed record ModelToolCallDelta(int Index, string ArgumentsJson) : ModelStreamEvent;

public sealed record ModelToolSearched(int Index, IReadOnlyList<string> Paths, IReadOnlyList<string> Loaded) : ModelStreamEvent;

public sealed record ModelTurnFinished(string StopReason) : ModelStreamEvent;

public sealed record ModelUsageReported(ModelUsage Usage) : ModelStreamEvent;

/// <summary>
/// Record equality compares Items by list reference, not by contents.
/// </summary>
public sealed record ModelAttachmentsPersisted(List<PersistedAttachmentWire> Items) : ModelStreamEvent;

/// <summary>
/// Only Message is required; the other fields default to null.
/// </summary>
public sealed record ModelStreamFaulted(string Message, int? UpstreamStatus = null, string? Failure = null, int? RetryAfterSeconds = null) : ModelStreamEvent;
