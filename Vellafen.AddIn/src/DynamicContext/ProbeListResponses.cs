/*
 * Answers list_features and search_features queries from already captured feature nodes, returning
 * JSON strings. Both builders keep only nodes that FeatureTreeSnapshot.IsSubstantiveFeature
 * accepts. They read tool arguments that may arrive as CLR primitives or JsonElement values
 * through GetInt and GetString. Listing filters and pages by numeric offset, while search ranks by
 * match quality and caps the results.
 */
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Builds deterministic <c>list_features</c> / <c>search_features</c> responses from a cached snapshot (no SolidWorks calls).
/// </summary>
public static class ProbeListResponses
{
    public static string BuildListFeaturesJson(
        IReadOnlyList<CachedFeatureNode> nodes,
        IReadOnlyDictionary<string, object?>? input)
    {
        // Defaults are a page of 20 starting at offset 0.
        var pageSize = GetInt(input, "pageSize", 20);
        var pageToken = GetInt(input, "pageToken", 0);
        var typeFilter = GetString(input, "typeFilter");
        var nameFilter = GetString(input, "nameFilter");

        // A null node list is treated as empty.
        IEnumerable<CachedFeatureNode> filtered = (nodes ?? Array.Empty<CachedFeatureNode>())
            .Where(n => FeatureTreeSnapshot.IsSubstantiveFeature(n.Name, n.Type));

        if (!string.IsNullOrWhiteSpace(typeFilter))
        {
            var tf = typeFilter.Trim();
            // Type and name filters are case-insensitive substring matches and combine with AND.
            filtered = filtered.Where(n => (n.Type ?? "").IndexOf(tf, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        if (!string.IsNullOrWhiteSpace(nameFilter))
        {
            var nf = nameFilter.Trim();
            filtered = filtered.Where(n => (n.Name ?? "").IndexOf(nf, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        var all = filtered.ToList();
        var total = all.Count;
        // pageToken is a plain offset into the filtered list, so callers can jump to any position.
        var page = all.Skip(pageToken).Take(pageSize).ToList();
        var items = page.Select(n => new Dictionary<string, object?>
        {
            ["pid"] = n.Pid ?? "",
            ["name"] = n.Name ?? "",
            ["type"] = n.Type ?? "Unknown",
            ["path"] = n.Path ?? ""
        }).ToList();

        var nextOffset = pageToken + items.Count;
        // Example: with 45 matches, pageToken 20 and pageSize 20, the page holds 20 items,
        // nextOffset is 40 < 45, and the next token is "40". On the last page the token is null
        // and is serialized as an empty string.
        string? nextToken = nextOffset < total ? (pageToken + pageSize).ToString() : null;
        var response = new Dictionary<string, object?>
        {
            ["items"] = items,
            ["totalCount"] = total,
            ["nextPageToken"] = nextToken ?? ""
        };

        return JsonSerializer.Serialize(response);
    }

    public static string BuildSearchFeaturesJson(
        IReadOnlyList<CachedFeatureNode> nodes,
        IReadOnlyDictionary<string, object?>? input)
    {
        var query = GetString(input, "query");
        if (string.IsNullOrWhiteSpace(query))
        {
            // Even the error response carries an empty items array, so callers can read items
            // without checking for error.
            return JsonSerializer.Serialize(new { error = "query is required", items = new List<object>() });
        }

        var q = query.Trim();

        var scored = (nodes ?? Array.Empty<CachedFeatureNode>())
            .Where(n => FeatureTreeSnapshot.IsSubstantiveFeature(n.Name, n.Type))
            .Select(n =>
            {
                var name = n.Name ?? "";
                var type = n.Type ?? "";
                // Example: query "fillet" scores 1.0 against a node named "Fillet", 0.8 against
                // "Fillet3", and 0.5 against a node whose only match is its type. Nodes that score
                // 0 are dropped.
                double score = 0;
                if (string.Equals(name, q, StringComparison.OrdinalIgnoreCase))
                {
                    score = 1.0;
                }
                else if (name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score = 0.8;
                }
                else if (type.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score = 0.5;
                }

                return (Node: n, Score: score);
            })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Take(20)
            .ToList();

        var items = scored.Select(x => new Dictionary<string, object?>
        {
            ["pid"] = x.Node.Pid ?? "",
            ["name"] = x.Node.Name ?? "",
            ["type"] = x.Node.Type ?? "Unknown",
            ["score"] = x.Score
        }).ToList();

        return JsonSerializer.Serialize(new { items });
    }

    /// <summary>
    /// A double is truncated, so 20.7 gives 20. Numeric strings are parsed, and anything
    /// unparseable returns the fallback.
    /// </summary>
    private static int GetInt(IReadOnlyDictionary<string, object?>? input, string key, int fallback)
    {
        if (input == null || !input.TryGetValue(key, out var raw) || raw == null)
        {
            return fallback;
        }

        return raw switch
        {
            int i => i,
            long l => (int)l,
            double d => (int)d,
            JsonElement je when je.ValueKind == JsonValueKind.Number && je.TryGetInt32(out var i32) => i32,
            JsonElement je when je.ValueKind == JsonValueKind.String && int.TryParse(je.GetString(), out var fromStr) => fromStr,
            _ when int.TryParse(raw.ToString(), out var parsed) => parsed,
            _ => fallback
        };
    }

    private static string? GetString(IReadOnlyDictionary<string, object?>? input, string key)
    {
        if (input == null || !input.TryGetValue(key, out var raw) || raw == null)
        {
            return null;
        }

        if (raw is JsonElement je)
        {
            // A non-string JsonElement returns its raw text, so a numeric filter like 5 becomes
            // "5".
            return je.ValueKind == JsonValueKind.String ? je.GetString() : je.GetRawText();
        }

        return raw.ToString();
    }
}
