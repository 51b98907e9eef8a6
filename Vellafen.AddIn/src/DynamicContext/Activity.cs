using System;

namespace Vellafen.AddIn.Core.DynamicContext;

/// Structured Dynamic AI activity event. One record per incremental update the
/// runner emits and the diagnostics overlay can render — phase transitions,
/// assistant narration / reasoning / thinking deltas, recorded plans, context-window
/// usage, and context compaction. Records compare by value.
/// Token/context reporting lands here as <see cref="ContextUsageActivity"/> /
/// <see cref="ContextCompactedActivity"/>.
public abstract record AgentActivity(int Round);

/// The lifecycle marker for a run: which <see cref="AgentRunPhase"/> it entered and
/// when, with an optional reason, attempt number and retry time.
public sealed record PhaseActivity(
    int Round,
    AgentRunPhase Phase,
    DateTimeOffset Since,
    AgentPhaseReason? Reason = null,
    int? Attempt = null,
    DateTimeOffset? RetryAt = null) : AgentActivity(Round);

/// Slice of the assistant's answer-body text (streamed incrementally).
public sealed record NarrationActivity(int Round, string Delta) : AgentActivity(Round);

/// A part of the model's reasoning summary, identified by its index and title.
public sealed record ReasoningActivity(int Round, int Part, string Title) : AgentActivity(Round);

/// Slice of a model's streamed internal thinking stream — `reasoning_content` (DeepSeek,
/// Kimi) or `<think>…</think>` (Qwen).
public sealed record ThinkingActivity(int Round, string Delta) : AgentActivity(Round);

/// Current structured plan recorded by the agent via record_plan.
public sealed record PlanActivity(int Round, PlanView Plan) : AgentActivity(Round);

/// How much of the model's context window the latest request occupies: the prompt size
/// against the window size.
public sealed record ContextUsageActivity(int Round, int UsedTokens, int WindowTokens) : AgentActivity(Round);

/// Context compaction happened.
public sealed record ContextCompactedActivity(int Round) : AgentActivity(Round);
