/*
 * Walks the feature dependency graph from one feature, downstream to its dependents or upstream to
 * its ancestors, and turns walk results into report lines. A feature comes either directly or by
 * name lookup in a document. All four public entry points go through the private Resolve, which
 * hands a COM-backed graph source to FeatureGraphWalker with caps on depth and node count. A
 * lookup that finds no feature yields a NotFound walk tagged with the direction asked, not an
 * empty walk. Each Describe method returns null when there is nothing to report, so callers can
 * drop the line.
 */
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// SolidWorks' own dependency tree, walked downstream or upstream from a named feature.
/// </summary>
public static class DependentResolver
{
    /// <summary>
    /// Default caps are 8 levels deep and 200 features collected per walk; the upstream methods
    /// reuse the dependent cap as their ancestor cap.
    /// </summary>
    public const Int32 DefaultMaxDepth = 8;
    public const Int32 DefaultMaxDependents = 200;

    public static FeatureRelationWalk ResolveTransitive(
        IFeature feature,
        Int32 maxDepth = DefaultMaxDepth,
        Int32 maxDependents = DefaultMaxDependents)
    {
        return Resolve(feature, FeatureGraphDirection.Downstream, maxDepth, maxDependents);
    }

    public static FeatureRelationWalk ResolveAncestors(
        IFeature feature,
        Int32 maxDepth = DefaultMaxDepth,
        Int32 maxAncestors = DefaultMaxDependents)
    {
        return Resolve(feature, FeatureGraphDirection.Upstream, maxDepth, maxAncestors);
    }

    private static FeatureRelationWalk Resolve(
        IFeature feature,
        FeatureGraphDirection direction,
        Int32 maxDepth,
        Int32 maxNodes)
    {
        // A null feature gives a NotFound walk with an empty name, the same shape the name-based
        // overloads return for an unknown name.
        if (feature is null)
            return FeatureRelationWalk.NotFound(String.Empty, direction);

        using ComFeatureGraphSource source = new();
        // The using declaration disposes the graph source only after Walk has returned its result.
        return FeatureGraphWalker.Walk(feature, source, direction, maxDepth, maxNodes);
    }

    public static FeatureRelationWalk ResolveTransitive(
        IModelDoc2 doc,
        String featureName,
        Int32 maxDepth = DefaultMaxDepth,
        Int32 maxDependents = DefaultMaxDependents)
    {
        IFeature? feature = FeatureLookup.ByName(doc, featureName);
        // A null featureName is reported as an empty name in the NotFound walk, and the walk is
        // never started.
        return feature is null
            ? FeatureRelationWalk.NotFound(featureName ?? String.Empty, FeatureGraphDirection.Downstream)
            : ResolveTransitive(feature, maxDepth, maxDependents);
    }

    public static FeatureRelationWalk ResolveAncestors(
        IModelDoc2 doc,
        String featureName,
        Int32 maxDepth = DefaultMaxDepth,
        Int32 maxAncestors = DefaultMaxDependents)
    {
        IFeature? feature = FeatureLookup.ByName(doc, featureName);
        return feature is null
            ? FeatureRelationWalk.NotFound(featureName ?? String.Empty, FeatureGraphDirection.Upstream)
            : ResolveAncestors(feature, maxDepth, maxAncestors);
    }

    /// <summary>
    /// A walk that hit its caps is INCOMPLETE, not empty: features past the cap were never looked at.
    /// </summary>
    public static String? DescribeTruncatedDependentScan(FeatureRelationWalk walk)
    {
        // A walk that stayed within both caps produces no line.
        if (!walk.Truncated)
            return null;

        return $"The dependent walk below '{walk.FeatureName}' was TRUNCATED at depth {walk.DepthScanned} / {DefaultMaxDependents} dependents — features past that point "
             + "were NOT checked, so a clean result here is not proof that nothing downstream dangled.";
    }

    /// <summary>
    /// Report line for dependents whose reference health could not be read, so a consumer can tell
    /// an unknown result from a clean one.
    /// </summary>
    public static String? DescribeUnreadableDependents(IReadOnlyList<String>? unreadableDependents)
    {
        if (unreadableDependents is null || unreadableDependents.Count == 0)
            return null;

        String names = String.Join(", ", unreadableDependents.Where(n => !String.IsNullOrWhiteSpace(n)));
        // The count takes every entry, blank ones included, while the joined names skip blanks:
        // for ["Boss1", ""] the line reads "2 dependents" with "(Boss1)".
        Int32 count = unreadableDependents.Count;
        return $"The reference health of {count} dependent{(count == 1 ? "" : "s")} could not be read "
             + $"({names}) — this is NOT a clean result, their relations are UNKNOWN, not intact.";
    }

    /// <summary>Report line for dependents a writer must re-anchor after an edit.</summary>
    public static String? DescribeReanchorNeed(IReadOnlyList<String>? dangledDependents)
    {
        if (dangledDependents is null || dangledDependents.Count == 0)
            return null;

        String names = String.Join(", ", dangledDependents.Where(n => !String.IsNullOrWhiteSpace(n)));
        Int32 count = dangledDependents.Count;
        // The plural s is added for any count other than 1; an empty or null list has already
        // returned null above.
        return $"{count} dependent{(count == 1 ? "" : "s")} need re-anchoring after this edit: {names}. "
             + "Re-pierce/re-anchor the dangled relation(s) to the moved geometry (or revert the edit) — the model is not clean until they resolve.";
    }
}
