namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// A nudge evaluation attempt: what happened (<see cref="Disposition"/>) plus, when it fired, the resulting
/// <see cref="NudgeResult"/>. A struct so the common <see cref="NotApplicable"/> / <see cref="BudgetExhausted"/> outcomes
/// carry no heap allocation — there is no throwaway result object to garbage-collect on each no-fire probe.
/// </summary>
public readonly record struct NudgeAttempt(NudgeDisposition Disposition, NudgeResult? Result)
{
    /// <summary>A nudge that decided to fire, carrying its result (the arbitrator records the fire against its
    /// registry counters).</summary>
    public static NudgeAttempt Delivered(NudgeResult result) => new(NudgeDisposition.Fired, result);

    /// <summary>A nudge whose preconditions weren't met; nothing was spent.</summary>
    public static NudgeAttempt NotApplicable => new(NudgeDisposition.NotApplicable, null);

    /// <summary>A nudge whose per-context window budget is already spent; nothing was spent (a new context starts fresh).</summary>
    public static NudgeAttempt BudgetExhausted => new(NudgeDisposition.BudgetExhausted, null);

    /// <summary>
    /// A nudge won the auction but lost at delivery because the surface is already surfacing a nudge (the snippet, or a
    /// surface that is up but hasn't told the registry yet). Nothing was spent: the winner's own slot is left unrecorded, so
    /// the nudge retries on a later prompt once the surface is free.
    /// </summary>
    public static NudgeAttempt Deferred => new(NudgeDisposition.Deferred, null);

    /// <summary><c>true</c> if this attempt lost at delivery to a surface already surfacing a nudge (a
    /// <see cref="NudgeDisposition.Deferred"/>) rather than deciding about its preconditions.</summary>
    public bool WasDeferred => Disposition == NudgeDisposition.Deferred;
}
