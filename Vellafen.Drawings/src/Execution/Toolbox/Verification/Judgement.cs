namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// A judge's structured attestation: outcome, evidence, and the subset of requested
/// changes it actually observed.
/// </summary>
internal sealed record Judgement(ReadBackOutcome Outcome, string Evidence, Func<DdmChange, bool> Claims)
{
    /// <remarks>Observed, with the requested change visible.</remarks>
    public static Judgement Proven(string evidence, Func<DdmChange, bool> claims) => new(ReadBackOutcome.Proven, evidence, claims);

    /// <remarks>Observed, but the requested change is not present.</remarks>
    public static Judgement NotObserved(string evidence, Func<DdmChange, bool> claims) => new(ReadBackOutcome.NotObserved, evidence, claims);

    /// <remarks>No evidence was produced at all.</remarks>
    public static Judgement Missing(string evidence) => NotObserved(evidence, Nothing);

    /// <remarks>This judge cannot establish the change and defers to another.</remarks>
    public static Judgement Unobservable(string reason) => new(ReadBackOutcome.Unobservable, reason, Nothing);

    /// <remarks>A claims predicate that matches no change.</remarks>
    public static bool Nothing(DdmChange change) => false;
}
