using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The agent's request that the plan change: whether it authors steps, and
/// the step status changes it declares.
/// </summary>
public sealed record PlanUpdateIntent(
    bool AuthorsSteps,
    IReadOnlyList<PlanStepStatusChange> Changes)
{
    /// <summary>No plan request at all — the ordinary case. Empty, so it
    /// authors no steps and touches no step.</summary>
    public static readonly PlanUpdateIntent None = new(false, Array.Empty<PlanStepStatusChange>());

    /// <summary>The step this message declared it had moved on, if any. It
    /// is the last IN_PROGRESS change.</summary>
    public int? Declared => Changes
        .Where(change => change.Status == PlanStepStatus.InProgress)
        .Select(change => (int?)change.Id)
        .LastOrDefault();
}
