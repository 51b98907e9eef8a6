/*
 * Chooses the verdict applied to a reference from its usability reading: none is unheard, anything
 * but an exact "unusable" is taught, and an agreed band overrules unusable.
 */
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference;

public static class ReferenceVerdictPolicy
{
    public static ReferenceVerdictDecision Decide(ReferenceBand band, ReferenceUsability? usability, bool keep)
    {
        if (usability is null) return new(VerdictApplied.Unheard);

        bool unusable = string.Equals(usability.Verdict, "unusable", StringComparison.Ordinal);
        if (!unusable) return new(VerdictApplied.Taught);
        if (band is ReferenceBand.Agreed) return new(VerdictApplied.Overruled);
        // Unusable outside an agreed band is kept or refused by the caller's flag, and an empty
        // reason goes on as null.
        return keep
            ? new(VerdictApplied.Kept)
            : new(VerdictApplied.Refused, usability.Reason.Length > 0 ? usability.Reason : null);
    }
}
