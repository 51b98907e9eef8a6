using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The plan as the agent is shown it: the current step list with live
/// statuses, and which revision that is.
/// </summary>
public sealed record PlanView(
    int Revision,
    IReadOnlyList<PlanStepView> Steps)
{
    /// <summary>
    /// The step texts alone, in plan order, without ids, statuses or notes.
    /// </summary>
    public IReadOnlyList<string> Texts => Steps.Select(step => step.Text).ToList();

    /// <summary>
    /// Is <paramref name="other"/> the same revision with the same steps in
    /// the same order?
    /// </summary>
    public bool Shows(PlanView other)
        => other is not null
           && other.Revision == Revision
           && other.Steps.SequenceEqual(Steps);
}

/// <summary>
/// One step as shown: value equality covers id, text, status and note, so Shows treats a changed
/// note as a different view.
/// </summary>
public sealed record PlanStepView(
    int Id,
    string Text,
    PlanStepStatus Status,
    string? Note);
