using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Carries a reference's own stored model filename back onto its catalogue row, by fingerprint.
/// </summary>
public static class StoredReferenceModels
{
    /// <summary>
    /// Returns <paramref name="byPartType"/> with every reference that has no filename of
    /// its own carrying the one transfer stored, keyed by the reference fingerprint.
    /// </summary>
    public static IReadOnlyList<PartTypeReadiness> Apply(
        IReadOnlyList<PartTypeReadiness> byPartType,
        Func<string, string> storedModelOf)
    {
        // The lookup is checked even when the rows are null, so a missing lookup always fails.
        ArgumentNullException.ThrowIfNull(storedModelOf);

        if (byPartType is null)
        {
            return null;
        }

        // Rows without candidates pass through unchanged; new lists are built, and the rows are
        // never changed in place.
        return byPartType
            .Select(row => row.Candidates is { } candidates
                ? row.WithCandidates(candidates.Select(candidate => Named(candidate, storedModelOf)).ToList())
                : row)
            .ToList();
    }

    private static ReferenceCandidate Named(ReferenceCandidate candidate, Func<string, string> storedModelOf)
    {
        // A filename of the candidate's own always wins; the lookup runs only when it is null, and
        // a null result leaves the candidate as it was.
        if (candidate.ModelFileName is null && storedModelOf(candidate.Fingerprint) is { } stored)
        {
            return candidate.WithModelFileName(stored);
        }

        return candidate;
    }
}
