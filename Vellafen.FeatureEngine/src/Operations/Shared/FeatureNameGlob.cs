using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Shared name-filter for features. A single
/// feature read accepts a concrete name only; the LIST tool and the
/// selectors filter by glob.
/// </summary>
public static class FeatureNameGlob
{
    public static bool Matches(string name, string? filter)
    {
        // A null filter matches every name; Normalize maps blank input and "all" to null.
        if (filter is null)
            return true;
        if (!filter.Contains('*'))
            return string.Equals(name, filter, StringComparison.OrdinalIgnoreCase);

        // The text before the first star and after the last star anchors the ends; the middle
        // segments must appear in order between them. For example, "Hole*A*1" matches "HoleA1" but not "Hole1".
        string[] parts = filter.Split('*');
        string prefix = parts[0];
        string suffix = parts[^1];
        bool okPrefix = prefix.Length == 0 || name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        bool okSuffix = suffix.Length == 0 || name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        // The length check stops a prefix and suffix from overlapping. For example, "ab*ba" does
        // not match "aba": both ends match, but 3 < 2 + 2.
        if (!(okPrefix && okSuffix && name.Length >= prefix.Length + suffix.Length))
            return false;
        int pos = prefix.Length;
        int end = name.Length - suffix.Length;
        for (int i = 1; i < parts.Length - 1; i++)
        {
            if (parts[i].Length == 0)
                continue;
            int at = name.IndexOf(parts[i], pos, end - pos, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                return false;
            pos = at + parts[i].Length;
        }
        return true;
    }

    /// <summary>Null filter and the literal "all" both mean no filter.</summary>
    public static string? Normalize(string? filter) =>
        string.IsNullOrWhiteSpace(filter) || filter.Equals("all", StringComparison.OrdinalIgnoreCase)
            ? null
            : filter.Trim();
}

/// <summary>
/// A name index over a document's features, built once through
/// <see cref="FeatureNameSearch.BuildNameIndex"/>.
/// </summary>
public sealed class FeatureNameIndex
{
    private readonly IReadOnlyDictionary<string, IFeature> _byName;

    private FeatureNameIndex(IReadOnlyDictionary<string, IFeature> byName) => _byName = byName;

    public static FeatureNameIndex Of(IModelDoc2 doc) =>
        new(FeatureNameSearch.BuildNameIndex(doc));

    /// <summary>The feature named exactly <paramref name="name"/>, or <see langword="null"/> — an exact lookup, never <c>Contains</c>.</summary>
    public IFeature? Find(string? name) =>
        name is not null && !string.IsNullOrWhiteSpace(name) && _byName.TryGetValue(name, out IFeature? found) ? found : null;
}
