/*
 * Scores how alike two free-text notes are and decides, against a threshold, whether they count as
 * the same note. Score normalizes both strings and settles empty and identical cases directly.
 * Otherwise it takes the higher of a word-set overlap ratio and an edit-distance ratio. AreSame
 * only compares that score to the threshold.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Reference
{
    /// <summary>
    /// Note similarity for the omission QA check.
    ///
    /// Scores two note strings after lower-casing and collapsing whitespace: Jaccard over
    /// words catches word-order-free overlap, the Levenshtein edit ratio catches
    /// near-misspellings; the max of them is the score.
    /// </summary>
    public static class NoteSimilarity
    {
        public const double DefaultThreshold = 0.9;

        /// <summary>Token-set/edit similarity in [0,1]; max of the two metrics wins.</summary>
        public static double Score(string a, string b)
        {
            var na = Normalize(a);
            var nb = Normalize(b);
            // Two blank notes count as identical (1.0), while a blank note against a non-blank one
            // scores 0.0.
            if (na.Length == 0 && nb.Length == 0) return 1.0;
            if (na.Length == 0 || nb.Length == 0) return 0.0;
            if (na == nb) return 1.0;

            double tokenSet = TokenSetRatio(na, nb);
            double levenshtein = LevenshteinRatio(na, nb);
            return Math.Max(tokenSet, levenshtein);
        }

        public static bool AreSame(string a, string b, double threshold = DefaultThreshold) =>
            Score(a, b) >= threshold;

        private static string Normalize(string s) =>
            Regex.Replace((s ?? "").ToLowerInvariant(), @"\s+", " ").Trim();

        private static double TokenSetRatio(string a, string b)
        {
            var ta = a.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            var tb = b.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            if (ta.Count == 0 && tb.Count == 0) return 1.0;
            // Jaccard overlap: "drill 4 holes" vs "4 holes tap" share 2 of 4 distinct words,
            // giving 0.5.
            int intersect = ta.Count(tb.Contains);
            int union = ta.Count + tb.Count - intersect;
            return union == 0 ? 0.0 : (double)intersect / union;
        }

        private static double LevenshteinRatio(string a, string b)
        {
            int dist = Levenshtein(a, b);
            int longer = Math.Max(a.Length, b.Length);
            // Edit distance as a share of the longer string: "bolt" vs "bolts" is 1 edit over 5
            // characters, giving 0.8.
            return longer == 0 ? 1.0 : 1.0 - (double)dist / longer;
        }

        private static int Levenshtein(string a, string b)
        {
            // Keeps only two rows of the edit-distance table and swaps them after each character
            // of a, so memory grows with b's length; after the final swap prev holds the last row.
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                }
                (prev, cur) = (cur, prev);
            }
            return prev[b.Length];
        }
    }
}
