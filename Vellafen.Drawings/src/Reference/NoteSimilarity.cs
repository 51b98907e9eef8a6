using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Text similarity used when matching a range's inline note line to an existing entry —
/// the same note reworded shouldn't spawn a duplicate range.
/// </summary>
public static class NoteSimilarity
{
    /// <summary>
    /// At/above this (on a 0..1 scale) two strings count as the same note: token-set
    /// Jaccard and Levenshtein ratio, take the better, then compare.
    /// </summary>
    public const double DefaultThreshold = 0.90;

    /// <summary>Similarity in [0,1] — 1.0 is identical, after whitespace/case normalization.</summary>
    public static double Score(string a, string b)
    {
        var na = Normalize(a);
        var nb = Normalize(b);
        // Two blank notes count as the same, but one blank against text never matches.
        if (na.Length == 0 && nb.Length == 0)
        {
            return 1.0;
        }
        if (na.Length == 0 || nb.Length == 0)
        {
            return 0.0;
        }
        if (na == nb)
        {
            return 1.0;
        }

        // Taking the better score lets reordered words match via tokens and small typos match via
        // edit distance.
        var tokenSet = TokenSetRatio(na, nb);
        var lev = LevenshteinRatio(na, nb);
        return Math.Max(tokenSet, lev);
    }

    /// <summary>At/above <paramref name="threshold"/> (0.90 default) reads as the same note.</summary>
    public static bool AreSame(string a, string b, double threshold = DefaultThreshold)
        => Score(a, b) >= threshold;

    /// <summary>
    /// Lowercases and collapses whitespace runs to one space, so "A  B" and "a b" compare equal;
    /// null reads as empty.
    /// </summary>
    private static string Normalize(string s)
        => Regex.Replace((s ?? "").ToLowerInvariant(), @"\s+", " ").Trim();

    /// <summary>
    /// Jaccard overlap of the token *sets* — word order does not matter.
    /// </summary>
    private static double TokenSetRatio(string a, string b)
    {
        var ta = a.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var tb = b.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        if (ta.Count == 0 && tb.Count == 0)
        {
            return 1.0;
        }
        // Sets drop repeated words: "a a b" vs "a b" scores 1.0.
        var inter = ta.Count(t => tb.Contains(t));
        var union = ta.Count + tb.Count - inter;
        return union == 0 ? 0.0 : (double)inter / union;
    }

    /// <summary>A length-normalized edit distance — 1.0 is identical, 0.0 is totally different.</summary>
    private static double LevenshteinRatio(string a, string b)
    {
        var dist = Levenshtein(a, b);
        var denom = Math.Max(a.Length, b.Length);
        // Example: "bolt" vs "bolts" is distance 1 over length 5, giving 0.8.
        return denom == 0 ? 1.0 : 1.0 - (double)dist / denom;
    }

    private static int Levenshtein(string a, string b)
    {
        // Keeps only two rows, so memory grows with b's length, not a times b.
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            prev[j] = j;
        }
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        // After the final swap, prev holds the last computed row.
        return prev[b.Length];
    }
}
