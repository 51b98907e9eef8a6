namespace Vellafen.Drawings.Reference;

using Vellafen.Drawings.Contracts;

/// <summary>
/// Folds a reading's patterns into the ones a drawing already carries, without ever letting a
/// later reading gut an earlier one.
/// </summary>
public static class PatternAccumulator
{
    /// <summary>
    /// Unions prior and fresh patterns by fingerprint and sheet. A prior pattern whose fingerprint
    /// is in <paramref name="superseded"/> is dropped; one whose fingerprint a usable fresh pattern
    /// also holds is replaced by the fresh copies at its place; any other prior pattern is kept.
    /// Fresh patterns are placed after, except a failed one whose fingerprint is already placed.
    /// Unkeyed patterns ride along at the end.
    /// </summary>
    public static List<ExtractedDrawingPattern> UnionByFingerprint(
        IReadOnlyList<ExtractedDrawingPattern>? prior,
        IReadOnlyList<ExtractedDrawingPattern> fresh,
        IReadOnlySet<string>? superseded = null)
    {
        ArgumentNullException.ThrowIfNull(fresh);

        // Failed fresh patterns are left out here, so they can never displace a prior pattern with
        // the same fingerprint.
        var current = fresh.Where(p => p != null && IsKeyed(p) && !IsFailed(p))
            .GroupBy(p => p.Fingerprint, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        var order = new List<(string Fingerprint, string? Sheet)>();
        var keyed = new Dictionary<(string Fingerprint, string? Sheet), ExtractedDrawingPattern>();
        var unkeyed = new List<ExtractedDrawingPattern>();

        void Place(ExtractedDrawingPattern p)
        {
            // Keys pair fingerprint with sheet name, so one fingerprint may hold a place per
            // sheet; a null sheet is its own key.
            var key = (p.Fingerprint, p.Sheet?.Name);
            if (!keyed.ContainsKey(key))
            {
                order.Add(key);
            }
            // A repeated key keeps its first position but takes the latest pattern, so later
            // placement overwrites without reordering.
            keyed[key] = p;
        }

        foreach (var p in prior ?? Array.Empty<ExtractedDrawingPattern>())
        {
            if (p == null)
            {
                continue;
            }
            if (!IsKeyed(p)) { unkeyed.Add(p); continue; }
            if (superseded != null && superseded.Contains(p.Fingerprint)) { continue; }
            // The fresh copies for a fingerprint replace every prior sheet entry of it, including
            // sheets the fresh reading no longer has.
            if (current.TryGetValue(p.Fingerprint, out var twins))
            {
                // The fresh copies take the prior's place, once per fingerprint.
                if (!order.Any(key => key.Fingerprint == p.Fingerprint))
                {
                    twins.ForEach(Place);
                }
                continue;
            }
            Place(p);
        }

        // Usable patterns are placed before failed ones, so a failed copy never claims a
        // fingerprint ahead of a usable one in the same reading.
        foreach (var p in fresh.Where(p => p != null).OrderBy(IsFailed))
        {
            if (!IsKeyed(p)) { unkeyed.Add(p); continue; }
            // A failed pattern's item reads nothing and holds no claim either way, so one never
            // wins a place already taken for its fingerprint.
            if (IsFailed(p) && order.Any(key => key.Fingerprint == p.Fingerprint)) { continue; }
            Place(p);
        }
        // Unkeyed patterns are never deduplicated; prior ones come first, then fresh ones, so
        // repeated readings can repeat them.
        return order.Select(key => keyed[key]).Concat(unkeyed).ToList();
    }

    private static bool IsKeyed(ExtractedDrawingPattern p) => !string.IsNullOrWhiteSpace(p.Fingerprint);

    /// <summary>A recorded extraction failure — its item reads nothing and teaches nothing.</summary>
    /// <remarks>
    /// A pattern has failed when it records an extraction error or when none of its items
    /// teaches a usable value. Public so the store and any pre-persist caller agree on the same
    /// definition.
    /// </remarks>
    public static bool IsFailed(ExtractedDrawingPattern p)
    {
        var items = p?.Items ?? new List<ExtractedItem>();
        // A pattern with no items counts as failed, since nothing in it teaches a value.
        return HoldsAnExtractionError(p) || !items.Any(Teaches);
    }

    /// <summary>Whether the pattern records a derivation failure rather than a read.</summary>
    public static bool HoldsAnExtractionError(ExtractedDrawingPattern p) => ValueAt(p, "extraction.error") != null;

    /// <summary>The recorded failure code — null when the pattern recorded none.</summary>
    public static string? CodeOf(ExtractedDrawingPattern p) => ValueAt(p, "extraction.code");

    /// <summary>The full recorded diagnosis, so a caller that refuses to act on a failed pattern
    /// can say WHY it failed instead of only that it did.</summary>
    public static string? DetailOf(ExtractedDrawingPattern p) => ValueAt(p, "extraction.detail");

    private static string? ValueAt(ExtractedDrawingPattern p, string key) => (p?.Items ?? new List<ExtractedItem>())
        .Where(item => string.Equals(item.Key?.Trim(), key, StringComparison.OrdinalIgnoreCase))
        .Select(item => item.Value ?? "")
        .FirstOrDefault();

    private static bool Teaches(ExtractedItem item)
    {
        // Bookkeeping items such as extraction.* and partType never make a pattern usable, even
        // with confidence and values.
        if (DescribesTheRead(item.Key))
        {
            return false;
        }
        return item.Confidence > 0 && item.StatedValues.Any(LearnedValues.IsUsable);
    }

    /// <summary>An item about the read rather than one the catalog teaches from.</summary>
    private static bool DescribesTheRead(string? key)
    {
        var k = (key ?? "").Trim();
        return k.StartsWith("extraction.", StringComparison.OrdinalIgnoreCase)
            || string.Equals(k, "partType", StringComparison.OrdinalIgnoreCase);
    }
}
