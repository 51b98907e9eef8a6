namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The seam a slow SolidWorks call announces its wait window through.
/// </summary>
/// <remarks>
/// One method per transition rather than one bracketing helper, so the entry and the
/// matching <see cref="Returned"/> edge can be reported from different places.
/// </remarks>
public interface ISolidWorksThreadListener
{
    /// <summary>The calling thread just entered a call that may block on SolidWorks's main thread.</summary>
    /// <param name="silenceBudget">The investigation budget's full window at entry, or <c>null</c> with no operation active.</param>
    void Holding(TimeSpan? silenceBudget);

    /// <summary>The blocking call this thread last entered has returned.</summary>
    void Returned();
}
