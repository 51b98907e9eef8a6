namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Mate and interference results for one run. A null InterferenceCount means no count was read, so
/// Interferes is false rather than claiming zero.
/// </summary>
public sealed record AssemblyFacts(
    int MateSuccessCount,
    int? InterferenceCount)
{
    /// <summary>True when at least one mate succeeded.</summary>
    public bool MatedThisRun => MateSuccessCount > 0;

    /// <summary>True when an interference count was read.</summary>
    public bool InterferenceWasRead => InterferenceCount.HasValue;

    /// <summary>True when a read interference count is above zero.</summary>
    public bool Interferes => InterferenceCount > 0;

    /// <summary>
    /// Value for a run with no mates and no interference read.
    /// </summary>
    public static readonly AssemblyFacts None = new AssemblyFacts(0, null);
}
