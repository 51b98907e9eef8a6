using System;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>One model-requested tool execution, captured from the instant the
/// model named it to the instant its outcome was settled.
///
/// <para>The record is immutable. A call that never settles is an incomplete
/// value, and "did not settle" is read from <see cref="Stage"/> through
/// <see cref="IsSettled"/>.</para>
///
/// <para><see cref="CallId"/> is the provider's own identifier and pairs a tool
/// use with its result. <see cref="Index"/> is the call's one-based position.
/// <see cref="MutationId"/> carries the authorship identifier of a mutation the
/// call made, when there is one.</para>
/// </summary>
/// <param name="CallId">The provider identifier; empty when the provider gave
/// the call no id.</param>
/// <param name="Index">The one-based position of the call. May be 0.</param>
/// <param name="Tool">The tool as the model named it.</param>
public sealed record ToolCallRecord(
    string CallId,
    int Index,
    string Tool,
    ToolActivity Activity,
    ToolCallStage Stage,
    ToolSubject? Subject = null,
    ToolDocument? Document = null,
    int? PlanStepId = null,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? EndedAt = null,
    ToolFailure? Failure = null,
    ToolOutcome? Outcome = null,
    string? MutationId = null)
{
    /// <summary><c>true</c> once the call has a terminal stage.</summary>
    public bool IsSettled => Stage is ToolCallStage.Succeeded or ToolCallStage.Failed
        or ToolCallStage.Rejected or ToolCallStage.Stale;

    /// <summary>The same call, now settled — nothing else is allowed to change.</summary>
    public ToolCallRecord SettledAs(ToolCallStage stage, ToolFailure? failure, DateTimeOffset endedAt)
        => this with { Stage = stage, Failure = failure, EndedAt = endedAt };
}
