namespace Vellafen.FeatureEngine.Context;

using System;
using System.Collections.Generic;
using System.Linq;
/// <summary>
/// "Did you mean…" support for feature-name lookups that miss. Pure, no COM, callable from
/// every feature tool that resolves a name. Uses Levenshtein distance and digit-only miss detection.
/// </summary>
public static class FeatureNameSuggestions
{
    /// <summary>The edit-distance ceiling for "did you mean" matches (the classic 3-edit rule).</summary>
    public const int MaxEditDistance = 3;

    /// <summary>
    /// True when <paramref name="a"/> and <paramref name="b"/> are the same name modulo
    /// digits — e.g. <c>Holdr</c> vs <c>Holdr1</c>. A miss that crosses a
    /// digit boundary almost always means the caller dropped or mistyped a numeric suffix,
    /// which users find puzzling when they see a "Did you mean X?" hint and X IS the name
    /// they just typed (just without the suffix).
    /// </summary>
    public static bool DiffersOnlyInDigits(string a, string b)
    {
        // Identical names are excluded, so a name never counts as differing only in digits from
        // itself.
        return !string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
            && string.Equals(WithoutDigits(a), WithoutDigits(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string WithoutDigits(string value) => new(value.Where(c => !char.IsDigit(c)).ToArray());

    /// <summary>
    /// Candidates within <see cref="MaxEditDistance"/> edits of <paramref name="name"/>, nearest first
    /// (ties broken alphabetically), at most <paramref name="max"/>. Empty when nothing is within
    /// the ceiling (callers then fall back to "no features returned").
    /// </summary>
    public static List<string> Nearest(string name, IReadOnlyCollection<string> available, int max = MaxEditDistance)
        => NearestWithDistance(name, available, MaxEditDistance, max).Select(t => t.Name).ToList();

    /// <summary>
    /// Like <see cref="Nearest(string, IReadOnlyCollection{string}, int)"/> but keeps each candidate's
    /// Levenshtein distance (case-insensitive), so a miss can flag a near-certain edit (e.g. distance 1).
    /// Nearest-first, ties alphabetical, at most <paramref name="max"/>;
    /// empty when nothing is within <paramref name="maxDistance"/>.
    /// </summary>
    public static IReadOnlyList<(string Name, int Distance)> NearestWithDistance(
        string name, IReadOnlyCollection<string> available, int maxDistance = MaxEditDistance, int max = MaxEditDistance)
    {
        // An empty name or empty candidate list yields no suggestions.
        if (available.Count == 0 || string.IsNullOrEmpty(name))
        {
            return Array.Empty<(string, int)>();
        }

        // Both sides are lowercased because LevenshteinDistance compares case-sensitively.
        string needle = name.ToLowerInvariant();
        return available
            .Select(n => (Name: n, Distance: LevenshteinDistance(n.ToLowerInvariant(), needle)))
            .Where(t => t.Distance <= maxDistance)
            .OrderBy(t => t.Distance)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();
    }

    /// <summary>The "did you mean" sentence for a result-less tool response, with the features-in-document fallback.</summary>
    public static string BuildSuggestionSentence(
        IReadOnlyList<string> nearest, IReadOnlyCollection<string> available, int maxListed = 12)
    {
        if (nearest.Count == 1)
        {
            return $" Did you mean '{nearest[0]}'?";
        }
        if (nearest.Count > 1)
        {
            return $" Did you mean one of: {string.Join(", ", nearest)}?";
        }
        // Reached only when there are no near matches; lists the document's features instead.
        if (available.Count == 0)
        {
            return " This document has no named features.";
        }

        var listed = available.Take(maxListed).ToList();
        // Example: 20 names with maxListed 12 list the first 12 and append "(+8 more)".
        string more = available.Count > maxListed ? $", … (+{available.Count - maxListed} more)" : "";
        return $" Features in this document: {string.Join(", ", listed)}{more}.";
    }

    // Classic Levenshtein distance (unit cost for insertion, deletion and substitution),
    // case-sensitive, computed with two rows.
    internal static int LevenshteinDistance(string source, string target)
    {
        // An empty side costs one insertion per character of the other.
        if (source.Length == 0)
        {
            return target.Length;
        }
        if (target.Length == 0)
        {
            return source.Length;
        }

        var prevCost = new int[target.Length + 1];
        var currCost = new int[target.Length + 1];
        for (int j = 0; j <= target.Length; j++)
        {
            prevCost[j] = j;
        }

        for (int i = 1; i <= source.Length; i++)
        {
            currCost[0] = i;

            for (int j = 1; j <= target.Length; j++)
            {
                int substitution = source[i - 1] == target[j - 1] ? 0 : 1;
                // Minimum of insertion, deletion and substitution; e.g. "Holdr" to "Holder" costs
                // 1.
                currCost[j] = Math.Min(Math.Min(currCost[j - 1] + 1, prevCost[j] + 1), prevCost[j - 1] + substitution);
            }

            (prevCost, currCost) = (currCost, prevCost);
        }

        return prevCost[target.Length];
    }
}
