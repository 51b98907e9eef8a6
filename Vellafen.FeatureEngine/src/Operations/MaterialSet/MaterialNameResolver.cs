using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Vellafen.FeatureEngine.Operations.MaterialSet;

/// <summary>
/// Reconciles what the caller asked for with the materials this machine's SolidWorks database holds.
/// </summary>
/// <remarks>
/// SolidWorks materials are identified by an exact database name, and SetMaterialPropertyName2 does nothing
/// when that name is unknown. The names are also oddly worded — "Alloy Steel (SS)", "ABS PC", "Nylon 6/6" —
/// so each informal normalization has to be checked against the underlying library rather than trusted on
/// its own.
///
/// The kind of match is reported: exact, substituted, ambiguous (with candidates) or not found (with the
/// nearest entries).
/// </remarks>
public static class MaterialNameResolver
{
    /// <summary>
    /// Bounds both the ambiguous candidate list and the nearest-entry list, so a caller never sees
    /// more than six names.
    /// </summary>
    private const int MaxCandidates = 6;

    /// <summary>
    /// Stages run in order and the first hit wins: exact, then equal tokens, then a unique token
    /// prefix, then a unique contiguous run. A later stage is reached only when every attempt
    /// failed the earlier one.
    /// </summary>
    public static MaterialResolution Resolve(
        string requestedName,
        string aliasResolvedName,
        IReadOnlyList<string> library)
    {
        var attempts = Attempts(requestedName, aliasResolvedName);
        // Blank names and an empty library both end here as NotFound with no candidates, since
        // there is nothing to compare.
        if (attempts.Length == 0 || library.Count == 0)
        {
            return new MaterialResolution { Kind = MaterialMatchKind.NotFound };
        }

        foreach (var attempt in attempts)
        {
            // Only library entries are trimmed; attempts were already trimmed in Attempts. The
            // returned name is the untrimmed library string.
            var exact = library.FirstOrDefault(
                n => string.Equals(n.Trim(), attempt, StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
            {
                return new MaterialResolution { Kind = MaterialMatchKind.Exact, Name = exact };
            }
        }

        // Punctuation and case are ignored here, so "nylon 6 6" equals "Nylon 6/6". This is
        // reported as Substituted because the spelling differs from the library entry.
        foreach (var attempt in attempts)
        {
            var wanted = Tokens(attempt);
            var equal = library.FirstOrDefault(
                n => Tokens(n).SequenceEqual(wanted, StringComparer.Ordinal));
            if (equal is not null)
            {
                return new MaterialResolution { Kind = MaterialMatchKind.Substituted, Name = equal };
            }
        }

        // A unique entry that starts with the requested terms is taken; more than one is remembered and
        // reported as ambiguous with its candidates.
        List<string>? ambiguousLeader = null;
        foreach (var attempt in attempts)
        {
            var wanted = Tokens(attempt);
            // A name made only of punctuation gives no tokens and would match every entry as a
            // prefix, so it is skipped.
            if (wanted.Length == 0)
            {
                continue;
            }

            var prefixed = library
                .Where(n => StartsWithTokens(Tokens(n), wanted))
                .ToList();
            if (prefixed.Count == 1)
            {
                return new MaterialResolution { Kind = MaterialMatchKind.Substituted, Name = prefixed[0] };
            }

            // Only the first ambiguous set is kept. A prefix ambiguity found earlier outranks any
            // containment ambiguity found later.
            if (prefixed.Count > 1 && ambiguousLeader is null)
            {
                ambiguousLeader = prefixed;
            }
        }

        // "Alloy Steel" still resolves to the uniquely-named "1015 Alloy Steel": the terms are contiguous
        // and in order, which is how an informal name is normally qualified.
        foreach (var attempt in attempts)
        {
            var wanted = Tokens(attempt);
            if (wanted.Length == 0)
            {
                continue;
            }

            var contained = library
                .Where(n => ContainsTokens(Tokens(n), wanted))
                .ToList();
            if (contained.Count == 1)
            {
                return new MaterialResolution { Kind = MaterialMatchKind.Substituted, Name = contained[0] };
            }

            // Because a prefix ambiguity was already stored, this assignment only happens when no
            // prefix stage was ambiguous.
            if (contained.Count > 1 && ambiguousLeader is null)
            {
                ambiguousLeader = contained;
            }
        }

        if (ambiguousLeader is not null)
        {
            return new MaterialResolution
            {
                Kind = MaterialMatchKind.Ambiguous,
                Candidates = ambiguousLeader.Take(MaxCandidates).ToArray(),
            };
        }

        return new MaterialResolution
        {
            Kind = MaterialMatchKind.NotFound,
            Candidates = Nearest(attempts, library),
        };
    }

    /// <summary>The distinct names to try, in decreasing order of trust.</summary>
    private static string[] Attempts(string requestedName, string aliasResolvedName) =>
        new[] { requestedName, aliasResolvedName }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// The library entries closest to an unmatched name, best first.
    /// </summary>
    /// <remarks>
    /// Entries sharing the leading term of a request come first, then those sharing the most informative
    /// tokens, then the smallest spelling distance. It names real materials only, never a database file.
    /// </remarks>
    private static IReadOnlyList<string> Nearest(string[] attempts, IReadOnlyList<string> library)
    {
        // Each entry is tokenized once here. The index lookup below depends on this array keeping
        // the library's order.
        var libraryTokens = library.Select(Tokens).ToArray();

        // How many entries contain each token. A named standard is shared by a whole family of grades, so
        // "AISI" and "Grade" identify nothing; only tokens unique to few entries discriminate between them.
        var entriesHolding = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var tokens in libraryTokens)
        {
            foreach (var token in tokens.Distinct(StringComparer.Ordinal))
            {
                // Each token is counted once per entry, even when an entry repeats it.
                entriesHolding[token] = entriesHolding.TryGetValue(token, out var n) ? n + 1 : 1;
            }
        }

        var attemptTokens = attempts.Select(Tokens).ToArray();
        var attemptCanons = attemptTokens.Select(t => string.Join(" ", t)).ToArray();
        return library
            .Select((name, index) =>
            {
                var tokens = libraryTokens[index];
                var canon = string.Join(" ", tokens);

                // Weighted by rarity, so a token found in one entry outranks one found in many.
                var score = attemptTokens.Max(a => a
                    .Intersect(tokens, StringComparer.Ordinal)
                    .Sum(token => Math.Log(library.Count / (1.0 + (entriesHolding.TryGetValue(token, out var n) ? n : 0)))));
                // Sharing the request's first term sorts above any score, so "Steel" candidates
                // lead even when a rarer token scores higher elsewhere.
                var sharesAny = attemptTokens.Any(
                    a => a.Length > 0 && tokens.Contains(a[0], StringComparer.Ordinal));

                var distance = attemptCanons.Min(a => EditDistance(canon, a));
                return (name, score, sharesAny, distance);
            })
            .OrderByDescending(x => x.sharesAny)
            .ThenByDescending(x => x.score)
            .ThenBy(x => x.distance)
            .ThenBy(x => x.name, StringComparer.Ordinal)
            .Take(MaxCandidates)
            .Select(x => x.name)
            .ToArray();
    }

    /// <summary>
    /// A name broken into its lowercase alphanumeric terms.
    /// </summary>
    private static string[] Tokens(string value)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        foreach (var c in value)
        {
            if (char.IsLetterOrDigit(c))
            {
                current.Append(char.ToLowerInvariant(c));
            }
            else if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        return tokens.ToArray();
    }

    private static bool ContainsTokens(string[] candidate, string[] wanted)
    {
        // Strict: a candidate exactly as long as the request is not "contained"; same-length
        // equality belongs to the token-equal stage.
        if (candidate.Length <= wanted.Length)
        {
            return false;
        }

        for (var start = 0; start + wanted.Length <= candidate.Length; start++)
        {
            var match = true;
            for (var i = 0; i < wanted.Length && match; i++)
            {
                match = string.Equals(candidate[start + i], wanted[i], StringComparison.Ordinal);
            }

            if (match)
            {
                return true;
            }
        }

        return false;
    }

    private static bool StartsWithTokens(string[] candidate, string[] wanted)
    {
        // A strict prefix is required, so an entry must add at least one term, as "Alloy Steel
        // (SS)" does after "Alloy Steel".
        if (candidate.Length <= wanted.Length)
        {
            return false;
        }

        for (var i = 0; i < wanted.Length; i++)
        {
            if (!string.Equals(candidate[i], wanted[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static int EditDistance(string a, string b) =>
        Context.FeatureNameSuggestions.LevenshteinDistance(a, b);
}
