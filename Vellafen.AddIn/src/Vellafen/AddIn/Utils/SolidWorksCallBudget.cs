namespace Vellafen.AddIn.Utils;

/// <summary>
/// How long a call into SolidWorks is worth waiting for: how long it may stay silent, and
/// the ceiling on the whole wait.
/// </summary>
public sealed record SolidWorksCallBudget
{
    /// <summary>
    /// The longest this will wait without a sign of progress.
    /// </summary>
    public TimeSpan Silence { get; }

    /// <summary>
    /// The ceiling on the whole wait; never shorter than <see cref="Silence"/>.
    /// </summary>
    public TimeSpan Ceiling { get; }

    private SolidWorksCallBudget(TimeSpan silence, TimeSpan ceiling)
    {
        // Zero or negative silence is refused. A ceiling shorter than the silence is raised to
        // match it rather than refused.
        if (silence <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(silence));
        }

        Silence = silence;
        Ceiling = ceiling < silence ? silence : ceiling;
    }

    /// <summary>
    /// Whether this budget came from <see cref="Capped"/>.
    /// </summary>
    public bool SetAsideAtTheCap { get; private init; }

    /// <summary>
    /// What a caller that stopped at its ceiling should report, given what it found there:
    /// <see cref="SolidWorksHold.StillWorking"/> in place of <c>NoContact</c> on a capped
    /// budget, and what it found otherwise.
    /// </summary>
    public SolidWorksHold HoldAtTheCap(SolidWorksHold seen) =>
        SetAsideAtTheCap && seen == SolidWorksHold.NoContact
            ? SolidWorksHold.StillWorking
            : seen;

    /// <summary>
    /// Waits up to the same bound for silence and overall.
    /// </summary>
    public static SolidWorksCallBudget Fixed(TimeSpan budget) => new(budget, budget);

    /// <summary>
    /// Waits no longer than <paramref name="cap"/> in all, and marks the budget as capped.
    /// </summary>
    public static SolidWorksCallBudget Capped(TimeSpan cap) =>
        new(cap, cap) { SetAsideAtTheCap = true };

    /// <summary>
    /// Waits up to <paramref name="silence"/> without progress and up to
    /// <paramref name="ceiling"/> overall.
    /// </summary>
    public static SolidWorksCallBudget WhileAnswering(TimeSpan silence, TimeSpan ceiling) =>
        new(silence, ceiling);
}
