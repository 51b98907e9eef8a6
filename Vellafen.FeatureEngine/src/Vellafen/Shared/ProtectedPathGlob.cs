using System;
using System.Collections.Generic;
using System.Text;

namespace Vellafen.Shared
{
    /// <summary>
    /// A single rule in a protected-path list checked before opening a path.
    /// </summary>
    /// <param name="Pattern">
    /// A Windows-style wildcard path formula: "\" separators, "**" matches zero or more
    /// whole path segments, "*" any run of characters within one segment, "?" exactly one.
    /// Matching is case-insensitive.
    /// </param>
    /// <param name="Note">Why the pattern is listed.</param>
    public sealed record ProtectedPathRule(string Pattern, string Note);

    /// <summary>
    /// Parses and matches wildcard path patterns.
    /// </summary>
    /// <remarks>
    /// Either "\" or "/" serves as a separator. Pattern and path are split into segment lists
    /// and matched segment by segment, so a "**" never swallows a separator within a segment.
    /// </remarks>
    public static class ProtectedPathGlob
    {
        /// <summary>
        /// Both separators are accepted on input; Normalize always rejoins with the Windows one.
        /// </summary>
        private const char WindowsSeparator = '\\';
        private const char PosixSeparator = '/';
        private const string RecursiveWildcard = "**";
        private const char AnyRun = '*';
        private const char AnyCharacter = '?';

        /// <summary>Whether a pattern has at least one segment.</summary>
        public static bool IsWellFormed(string pattern) => Segments(pattern).Count > 0;

        /// <summary>Whether a path matches a Windows wildcard path formula.</summary>
        public static bool Matches(string pattern, string path)
        {
            var formula = Segments(pattern);
            var subject = Segments(path);
            // An empty pattern or an empty path never matches, even though "**" alone would match
            // any non-empty path.
            return formula.Count > 0 && subject.Count > 0 && MatchFrom(formula, 0, subject, 0);
        }

        /// <summary>A path normalized to the "\" form.</summary>
        public static string Normalize(string value) =>
            string.Join("\\", Segments(value));

        /// <summary>
        /// Empty segments are dropped, so a leading, trailing or doubled separator changes nothing:
        /// "\a\\b\" and "a/b" both give ["a", "b"]. Null or blank input gives an empty list.
        /// </summary>
        internal static List<string> Segments(string value)
        {
            var segments = new List<string>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return segments;
            }

            var current = new StringBuilder();
            // Only the whole value is trimmed; spaces inside a segment are kept and must match
            // exactly.
            var raw = value.Trim();
            for (var i = 0; i < raw.Length; i++)
            {
                var c = raw[i];
                if (c is WindowsSeparator or PosixSeparator)
                {
                    if (current.Length > 0)
                    {
                        segments.Add(current.ToString());
                    }

                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            if (current.Length > 0)
            {
                segments.Add(current.ToString());
            }

            return segments;
        }

        /// <summary>
        /// Matching is anchored at the path's first segment but not at its end: once every pattern
        /// segment is used up the result is true, so "a\b" also matches "a\b\c".
        /// </summary>
        private static bool MatchFrom(List<string> pattern, int patternIndex, List<string> path, int pathIndex)
        {
            while (true)
            {
                if (patternIndex == pattern.Count)
                {
                    return true;
                }

                // "**" is recognised only as a whole segment; "a**" is an ordinary in-segment
                // pattern where each "*" matches within that segment.
                if (string.Equals(pattern[patternIndex], RecursiveWildcard, StringComparison.Ordinal))
                {
                    if (patternIndex + 1 == pattern.Count)
                    {
                        return true;
                    }

                    // Each possible split is tried, from zero segments consumed up to the whole
                    // rest of the path. Several "**" segments multiply the backtracking.
                    for (var consumed = pathIndex; consumed <= path.Count; consumed++)
                    {
                        if (MatchFrom(pattern, patternIndex + 1, path, consumed))
                        {
                            return true;
                        }
                    }

                    return false;
                }

                // Pattern segments remain but the path has run out, so there is no match.
                if (pathIndex == path.Count)
                {
                    return false;
                }

                if (!SegmentMatches(pattern[patternIndex], path[pathIndex]))
                {
                    return false;
                }

                patternIndex++;
                pathIndex++;
            }
        }

        // In-segment wildcard matching with backtracking on "*".
        private static bool SegmentMatches(string pattern, string text)
        {
            // Greedy matching with single-star backtracking: starAt marks the last "*" and
            // starMatched the text position it began consuming from. Keeping only the most recent
            // "*" is sufficient for one segment.
            var p = 0;
            var t = 0;
            var starAt = -1;
            var starMatched = 0;

            while (t < text.Length)
            {
                // A "?" consumes exactly one character, never zero.
                if (p < pattern.Length && (pattern[p] == AnyCharacter || SameCharacter(pattern[p], text[t])))
                {
                    p++;
                    t++;
                }
                else if (p < pattern.Length && pattern[p] == AnyRun)
                {
                    starAt = p++;
                    starMatched = t;
                }
                else if (starAt >= 0)
                {
                    // On a mismatch the last "*" takes one more character and matching resumes
                    // just after it. With pattern "a*c" and text "abbc", the star grows over "b",
                    // "b" before "c" matches.
                    p = starAt + 1;
                    t = ++starMatched;
                }
                else
                {
                    return false;
                }
            }

            // Trailing stars may match nothing, so "abc*" matches "abc".
            while (p < pattern.Length && pattern[p] == AnyRun)
            {
                p++;
            }

            return p == pattern.Length;
        }

        /// <summary>
        /// Comparing upper-invariant forms keeps the case-insensitive match independent of the
        /// current culture.
        /// </summary>
        private static bool SameCharacter(char left, char right) =>
            char.ToUpperInvariant(left) == char.ToUpperInvariant(right);
    }
}
