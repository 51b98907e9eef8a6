/*
 * Ranks known tool names against a requested one. A case-insensitive exact match scores highest.
 * Next come names that share underscore-separated words, at ten points per shared word plus one
 * when the lengths are equal. Otherwise a name within a small edit distance scores one. Zero
 * scores are dropped, ties sort by ordinal name, and at most five names are kept.
 */
namespace Vellafen.Shared;

/// <summary>
/// Closest known tool names for a name the model called that is not in the catalogue.
/// </summary>
public static class ToolNameSuggestions
{
    const int SuggestionCount = 5;

    /// <summary>
    /// The known names closest to <paramref name="toolName"/>, by shared words and then edit distance.
    /// Empty when nothing is near enough.
    /// </summary>
    public static IReadOnlyList<string> Nearest(string toolName, IEnumerable<string> known)
    {
        if (string.IsNullOrWhiteSpace(toolName)) return Array.Empty<string>();
        var wanted = Words(toolName);
        return known
            .Select(name => (Name: name, Score: Score(toolName, wanted, name)))
            .Where(p => p.Score > 0)
            .OrderByDescending(p => p.Score)
            .ThenBy(p => p.Name, StringComparer.Ordinal)
            .Take(SuggestionCount)
            .Select(p => p.Name)
            .ToList();
    }

    static int Score(string toolName, HashSet<string> wanted, string candidate)
    {
        if (candidate.Equals(toolName, StringComparison.OrdinalIgnoreCase)) return int.MaxValue;
        int shared = Words(candidate).Count(wanted.Contains);
        // For example, "read_file" against "file_read" shares two words and has equal length, so
        // it scores 21.
        if (shared > 0) return shared * 10 + (candidate.Length == toolName.Length ? 1 : 0);
        // The edit allowance is at least 2 and grows with length: a 12-character name tolerates
        // max(2, 12/4) = 3 edits.
        return EditDistance(toolName, candidate) <= Math.Max(2, toolName.Length / 4) ? 1 : 0;
    }

    static HashSet<string> Words(string name) =>
        new(name.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(w => w.ToLowerInvariant()),
            StringComparer.Ordinal);

    static int EditDistance(string a, string b)
    {
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) previous[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        // Only two rows are kept, and they are swapped after each pass, so the final row ends up
        // in previous rather than current.
        return previous[b.Length];
    }
}
