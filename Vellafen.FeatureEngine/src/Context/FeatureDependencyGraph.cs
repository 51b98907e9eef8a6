using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>One feature's place in the model's dependency graph — where it sits and what it's wired to.</summary>
public sealed record FeatureAdjacency(
    string Name,
    string TypeName,
    IReadOnlyList<string> DependsOn,
    IReadOnlyList<string> DependedBy);

/// <summary>
/// The whole dependency graph of a part, flattened per feature into its parents (what it consumes) and its
/// children (what consumes it).
/// </summary>
public static class FeatureDependencyGraph
{
    /// <summary>
    /// Default cap on the number of features whose adjacency is read — a bounded-read guard.
    /// </summary>
    public const int DefaultMaxFeatures = 400;

    /// <summary>
    /// Snapshot the model's dependency graph from a live model document. Returns
    /// <see cref="FeatureDependencyGraphSnapshot.Empty"/> for a null document.
    /// </summary>
    public static FeatureDependencyGraphSnapshot Read(IModelDoc2? doc, int maxFeatures = DefaultMaxFeatures)
    {
        // A non-positive cap returns Empty straight away, before any COM source is created.
        if (doc is null || maxFeatures <= 0)
            return FeatureDependencyGraphSnapshot.Empty;

        // The source is disposed when Read returns, so Build must finish all reads through it
        // before then.
        using var source = new ComFeatureGraphSource();
        return Build(TreeOrder(doc), source, maxFeatures);
    }

    /// <summary>
    /// Pure, source-agnostic graph builder. Walks all of <paramref name="featuresInTreeOrder"/> but reads the
    /// adjacency of at most <paramref name="maxFeatures"/> entries from <paramref name="source"/>.
    /// </summary>
    public static FeatureDependencyGraphSnapshot Build<TNode>(
        IEnumerable<TNode>? featuresInTreeOrder,
        IFeatureGraphSource<TNode> source,
        int maxFeatures = DefaultMaxFeatures)
    {
        // A null source is a caller error and throws, unlike a null feature sequence, which yields
        // Empty.
        ArgumentNullException.ThrowIfNull(source);

        if (featuresInTreeOrder is null || maxFeatures <= 0)
            return FeatureDependencyGraphSnapshot.Empty;

        var features = new List<FeatureAdjacency>();
        int total = 0;
        bool truncated = false;

        foreach (var feature in featuresInTreeOrder)
        {
            total++;

            // The cap counts listed entries, so with a cap of 400 and 450 features, 400 are
            // listed, total is 450 and Truncated is true.
            if (features.Count >= maxFeatures)
            {
                // Bound reached: keep counting the walk (TotalFeatureCount is the whole tree) but stop paying
                // for per-feature adjacency reads, and tell the consumer the listing is partial.
                truncated = true;
                continue;
            }

            var info = source.Describe(feature);
            features.Add(new FeatureAdjacency(
                info.Name,
                info.TypeName,
                NamesOf(source, feature, FeatureGraphDirection.Upstream),
                NamesOf(source, feature, FeatureGraphDirection.Downstream)));
        }

        return new FeatureDependencyGraphSnapshot(features) { TotalFeatureCount = total, Truncated = truncated };
    }

    /// <summary>
    /// The walk ends quietly on the first COM failure, so a partial tree reads as a shorter tree,
    /// not an error.
    /// </summary>
    private static IEnumerable<IFeature> TreeOrder(IModelDoc2 doc)
    {
        IFeature? feature;
        try { feature = doc.FirstFeature() as IFeature; }
        catch { yield break; }

        while (feature is not null)
        {
            yield return feature;
            try { feature = feature.GetNextFeature() as IFeature; }
            catch { yield break; }
        }
    }

    private static IReadOnlyList<string> NamesOf<TNode>(
        IFeatureGraphSource<TNode> source, TNode feature, FeatureGraphDirection direction)
    {
        var adjacent = source.Adjacent(feature, direction);
        // An empty adjacency shares one empty array instead of allocating a list per feature.
        if (adjacent.Count == 0)
            return Array.Empty<string>();

        var names = new List<string>(adjacent.Count);
        foreach (var node in adjacent)
        {
            var name = source.Describe(node).Name;
            // Blank names are dropped and repeated names are kept once, in first-seen order; the
            // Contains check is linear per name.
            if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name))
                names.Add(name);
        }
        return names;
    }
}
