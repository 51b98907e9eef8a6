using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Walks a part's entire feature tree (including nested sub-features) so batch/single
/// feature targeting can resolve names without rebuilding the tree or carrying process state.
/// </summary>
internal static class FeatureTreeNameIndex
{
    private const int MaxDepth = 128;

    /// <summary>
    /// Keys are case-insensitive and the first feature seen under a name wins, so a later duplicate
    /// is listed in names but never reachable through the map. Null doc yields empty results.
    /// </summary>
    internal static Dictionary<string, IFeature> Build(IModelDoc2? doc, out List<string> names)
    {
        var map = new Dictionary<string, IFeature>(StringComparer.OrdinalIgnoreCase);
        names = [];
        if (doc is null) return map;

        // Reference identity stops a feature proxy returned twice from being walked again, which
        // would repeat names and could loop.
        var seen = new HashSet<IFeature>(ReferenceEqualityComparer.Instance);
        try
        {
            var top = doc.FirstFeature() as IFeature;
            while (top is not null)
            {
                AddFeatureAndDescendants(top, depth: 0, map, names, seen);
                // A failing sibling step ends the walk at that point; features collected so far
                // stay in the index.
                try { top = top.GetNextFeature() as IFeature; }
                catch { break; }
            }
        }
        catch { /* enumeration guarded by caller; partial index is still useful */ }
        return map;
    }

    private static void AddFeatureAndDescendants(
        IFeature feature,
        int depth,
        Dictionary<string, IFeature> map,
        List<string> names,
        HashSet<IFeature> seen)
    {
        // Depth beyond MaxDepth is cut off so a cyclic or very deep sub-feature chain cannot
        // overflow the stack.
        if (feature is null || depth > MaxDepth || !seen.Add(feature))
            return;

        try
        {
            var name = feature.Name ?? "";
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name);
                map.TryAdd(name, feature);
            }
        }
        catch { /* name not available on some proxies */ }

        try
        {
            var sub = feature.GetFirstSubFeature() as IFeature;
            while (sub is not null)
            {
                AddFeatureAndDescendants(sub, depth + 1, map, names, seen);
                try { sub = sub.GetNextSubFeature() as IFeature; }
                catch { break; }
            }
        }
        catch { /* some feature proxies reject sub-feature enumeration */ }
    }
}
