namespace Vellafen.FeatureEngine.Context;

using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

/// <summary>
/// Document feature name search over the SolidWorks feature tree (<see cref="IModelDoc2"/> COM).
/// Walks document-level features and, recursively, their sub-features, so features that are
/// only reachable through the tree (e.g. bodies, some sketches) are found too.
/// </summary>
public static class FeatureNameSearch
{
    // Safety cap on the number of features collected or indexed (runaway enumeration on degenerate trees).
    private const int MaxCollectedNames = 5_000;

    /// <summary>Finds any feature by exact document name (case-insensitive). Renders no UI.</summary>
    public static IFeature? FindByName(IModelDoc2 doc, string targetName)
        => FindByName(doc, targetName, preferSketch: false);

    /// <summary>
    /// Finds a <em>Sketch</em> by exact name (case-insensitive). When both a same-named sketch and an
    /// unrelated non-sketch feature exist, the sketch wins; otherwise the first name match is returned.
    /// </summary>
    public static IFeature? FindSketchByName(IModelDoc2 doc, string targetName)
        => FindByName(doc, targetName, preferSketch: true);

    private static IFeature? FindByName(IModelDoc2 doc, string targetName, bool preferSketch)
    {
        if (doc is null || string.IsNullOrWhiteSpace(targetName))
        {
            return null;
        }

        IFeature? firstSketch = null;
        IFeature? firstNameMatch = null;
        try
        {
            IFeature? current = ComReleaseScope.Own(doc.FirstFeature()) as IFeature;
            // The walk stops once a sketch is found; without preferSketch, the first match is
            // returned in firstSketch and also ends it.
            while (current is not null && firstSketch is null)
            {
                firstSketch = MatchSelfOrDescendant(current, targetName, preferSketch, ref firstNameMatch);
                try
                {
                    current = ComReleaseScope.Own(current.GetNextFeature()) as IFeature;
                }
                catch
                {
                    break;
                }
            }
        }
        catch
        {
            // An unreadable document yields whatever was matched so far.
        }

        // With preferSketch, a non-sketch name match is returned only when no same-named sketch
        // exists anywhere in the tree.
        return firstSketch ?? firstNameMatch;
    }

    /// <summary>
    /// Builds a name→feature map of the whole tree in ONE enumeration, so callers need not
    /// walk the tree on every lookup. Indexes both document-level features and sub-features
    /// (in-context parts' sketches/bodies). The first feature seen with a name wins. Renders no UI.
    /// </summary>
    public static IReadOnlyDictionary<string, IFeature> BuildNameIndex(IModelDoc2 doc)
    {
        var index = new Dictionary<string, IFeature>(StringComparer.OrdinalIgnoreCase);
        if (doc is null)
        {
            return index;
        }

        try
        {
            IFeature? current = ComReleaseScope.Own(doc.FirstFeature()) as IFeature;
            // The cap is checked between top-level features and again on entry to each recursion,
            // so the index stops near but not past MaxCollectedNames.
            while (current is not null && index.Count < MaxCollectedNames)
            {
                IndexSelfAndDescendants(current, index);
                try
                {
                    current = ComReleaseScope.Own(current.GetNextFeature()) as IFeature;
                }
                catch
                {
                    break;
                }
            }
        }
        catch
        {
            // An unreadable document yields whatever was indexed so far.
        }

        return index;
    }

    private static void IndexSelfAndDescendants(IFeature feature, Dictionary<string, IFeature> index)
    {
        if (index.Count >= MaxCollectedNames)
        {
            return;
        }

        try
        {
            string? name = feature.Name;
            if (name is { Length: > 0 })
            {
                // TryAdd keeps the first feature with a name; later duplicates, differing only in
                // case, are ignored.
                index.TryAdd(name, feature);
            }
        }
        catch
        {
            // Unreadable name: the feature is not indexed.
        }

        try
        {
            IFeature? child = ComReleaseScope.Own(feature.GetFirstSubFeature()) as IFeature;
            while (child is not null)
            {
                IndexSelfAndDescendants(child, index);
                try
                {
                    child = ComReleaseScope.Own(child.GetNextSubFeature()) as IFeature;
                }
                catch
                {
                    break;
                }
            }
        }
        catch
        {
            // Unreadable sub-features are skipped.
        }
    }

    /// <summary>
    /// Collects feature names from the whole tree, document-level and nested (used to suggest
    /// near-matches when a lookup misses). Renders no UI; returns the names gathered so far on failure.
    /// </summary>
    public static List<string> AllNames(IModelDoc2 doc)
    {
        var names = new List<string>();
        if (doc is null)
        {
            return names;
        }

        try
        {
            IFeature? current = ComReleaseScope.Own(doc.FirstFeature()) as IFeature;
            while (current is not null && names.Count < MaxCollectedNames)
            {
                CollectNames(current, names, MaxCollectedNames);
                try
                {
                    current = ComReleaseScope.Own(current.GetNextFeature()) as IFeature;
                }
                catch
                {
                    break;
                }
            }
        }
        catch
        {
            // An unreadable document yields whatever was collected so far.
        }

        return names;
    }

    // Case-insensitive self/descendant matcher with sketch preference; recursion stops descending once a match is found and firstNameMatch is latched once.
    private static IFeature? MatchSelfOrDescendant(
        IFeature feature,
        string targetName,
        bool preferSketch,
        ref IFeature? firstNameMatch)
    {
        string? name = null;
        try
        {
            name = feature.Name;
        }
        catch
        {
            // Unreadable name: the feature cannot match.
        }

        if (!string.IsNullOrEmpty(name)
            && string.Equals(name, targetName, StringComparison.OrdinalIgnoreCase))
        {
            if (!preferSketch)
            {
                return feature;
            }

            // Only the first name match in tree order is kept as the fallback.
            firstNameMatch ??= feature;
            try
            {
                if (ComReleaseScope.Own(feature.GetSpecificFeature2()) is ISketch)
                {
                    return feature;
                }
            }
            catch
            {
                // Unreadable specific feature: not treated as a sketch.
            }
        }

        try
        {
            // Descent continues even after this feature matched as a non-sketch, so a same-named
            // sketch below it can still win.
            IFeature? child = ComReleaseScope.Own(feature.GetFirstSubFeature()) as IFeature;
            while (child is not null)
            {
                IFeature? found = MatchSelfOrDescendant(child, targetName, preferSketch, ref firstNameMatch);
                if (found is not null)
                {
                    return found;
                }

                try
                {
                    child = ComReleaseScope.Own(child.GetNextSubFeature()) as IFeature;
                }
                catch
                {
                    break;
                }
            }
        }
        catch
        {
            // Unreadable sub-features are skipped.
        }

        return null;
    }

    // Name collector with a running cap across siblings.
    private static void CollectNames(IFeature feature, List<string> names, int maxNames)
    {
        if (names.Count >= maxNames)
        {
            return;
        }

        try
        {
            string? name = feature.Name;
            // Duplicate names are kept, unlike the index.
            if (!string.IsNullOrEmpty(name))
            {
                names.Add(name);
            }
        }
        catch
        {
            // Unreadable name: the feature is not collected.
        }

        try
        {
            IFeature? child = ComReleaseScope.Own(feature.GetFirstSubFeature()) as IFeature;
            // The running count is shared across siblings and levels, so the cap bounds the whole
            // tree, not each branch.
            while (child is not null && names.Count < maxNames)
            {
                CollectNames(child, names, maxNames);
                try
                {
                    child = ComReleaseScope.Own(child.GetNextSubFeature()) as IFeature;
                }
                catch
                {
                    break;
                }
            }
        }
        catch
        {
            // Unreadable sub-features are skipped.
        }
    }
}
