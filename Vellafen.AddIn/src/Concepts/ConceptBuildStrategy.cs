namespace Vellafen.AddIn.Core.Concepts;

using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Vellafen.Shared;

/// <summary>
/// Splits a concept <c>BuildStrategy</c> into its numbered feature builds so the AI
/// creates each sequentially against the live rebuilt model instead of interleaving
/// every step (e.g. all sketches) at the origin before any rebuild.
/// </summary>
public static class ConceptBuildStrategy
{
    public const int MinSteps = 2;

    public const int MaxSteps = 32;

    /// <summary>
    /// A marker is one or two digits after start, a separator or whitespace, then ')', '.' or ':',
    /// whitespace and a letter, so "3.5 mm" or "2) 10" never starts a step.
    /// </summary>
    private static readonly Regex NumberedMarker = new(
        @"(?:^|[;\r\n]|\s)(?<index>\d{1,2})\s*[\)\.\:]\s+(?=[A-Za-z])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns the ordered build instructions, or empty when the strategy is not a
    /// numbered multi-step plan (caller then falls back to the whole strategy).
    /// </summary>
    public static IReadOnlyList<string> SplitSteps(string? buildStrategy)
    {
        if (string.IsNullOrWhiteSpace(buildStrategy))
        {
            return [];
        }

        var strategy = buildStrategy.Trim();
        var matches = new List<Match>();
        var expected = 1;
        // Only the next expected number is accepted, so a stray "1." inside step 4 or a skipped
        // number is ignored and the steps stay in order.
        foreach (Match match in NumberedMarker.Matches(strategy))
        {
            if (Vellafen.Shared.NumberTokens.TryReadCount(match.Groups["index"].Value, out var index) && index == expected)
            {
                matches.Add(match);
                expected++;
            }
        }

        if (matches.Count < 2)
        {
            return [];
        }

        var steps = new List<string>();
        for (var matchIndex = 0; matchIndex < matches.Count && steps.Count < MaxSteps; matchIndex++)
        {
            // Step text runs from the end of its marker to the start of the next marker, or to the
            // end of the strategy for the last one.
            var start = matches[matchIndex].Index + matches[matchIndex].Length;
            var end = matchIndex + 1 < matches.Count ? matches[matchIndex + 1].Index : strategy.Length;
            if (end <= start)
            {
                continue;
            }

            var step = strategy[start..end].Trim().TrimEnd(';', ',', '.');
            if (step.Length > 0)
            {
                steps.Add(step);
            }
        }

        // Steps that trimmed to empty are dropped, so this can still fall back to empty after two
        // markers matched.
        return steps.Count >= 2 ? steps : [];
    }
}
