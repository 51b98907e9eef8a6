using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// The verdict a reference's band and usability allow, with an optional
/// detail about it.
/// </summary>
public sealed record ReferenceVerdictDecision(
    VerdictApplied Applied, string? Detail = null)
{
    /// <summary>
    /// Refuses is true only for Refused; every other applied verdict counts as not refusing.
    /// </summary>
    public bool Refuses => Applied == VerdictApplied.Refused;
}

/// <summary>
/// What the user said about a band of the reference at the hearing: whether
/// to keep it. Deciding hands the band, its usability and the answer to
/// <see cref="ReferenceVerdictPolicy"/>.
/// </summary>
public sealed record ReferenceHearing(ReferenceBand Band, bool Keep)
{
    /// <summary>
    /// The band and the answer come from the hearing; only usability is supplied here, so the same
    /// hearing can be decided again against another usability.
    /// </summary>
    public ReferenceVerdictDecision Decide(ReferenceUsability usability) =>
        ReferenceVerdictPolicy.Decide(Band, usability, Keep);
}
