using Vellafen.FeatureEngine.Operations.Equation;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The features an edit must WALK DOWNSTREAM OF.
/// </summary>
public readonly record struct DependencyWalkRoots(
    IReadOnlyList<String> FeatureNames,
    Boolean Resolved)
{
    /// <summary>
    /// Unresolved carries an empty list, and Resolved=false tells it apart from a name that
    /// resolved to no features.
    /// </summary>
    public static DependencyWalkRoots Unresolved { get; } = new(Array.Empty<String>(), false);

    /// <summary>
    /// Resolves an edited name to the features to walk from: the feature of that name, the feature
    /// owning an equation name, or the features a declared variable drives; unresolved otherwise.
    /// </summary>
    public static DependencyWalkRoots Resolve(IModelDoc2? doc, String? editedName)
    {
        if (doc is null || String.IsNullOrWhiteSpace(editedName))
            return Unresolved;

        // Surrounding spaces are trimmed before any lookup, so " Boss1 " finds the feature named
        // Boss1.
        String name = editedName.Trim();

        // An exact feature name wins over equation ownership and over variables.
        if (FeatureLookup.ByName(doc!, name) is not null)
            return new DependencyWalkRoots(new[] { name }, true);

        // An empty owner means the name is not an equation name, so this branch is skipped.
        String owner = EquationName.Owner(name);
        if (owner.Length > 0 && FeatureLookup.ByName(doc!, owner) is not null)
            return new DependencyWalkRoots(new[] { owner }, true);

        EquationGraph graph = EquationGraph.Read(doc!);
        // A variable that is not declared stays unresolved, while one that drives no existing
        // feature resolves to an empty list.
        if (!graph.Declares(name))
            return Unresolved;

        // Owners with no feature of that name in the document are dropped, because a walk from
        // them would report NotFound.
        return new DependencyWalkRoots(
            graph.TransitivelyDrivenOwners(name)
                .Where(candidate => FeatureLookup.ByName(doc!, candidate) is not null)
                .ToList(),
            true);
    }

    /// <summary>
    /// Every derived walk, keep the ones that actually found the feature. <c>FeatureFound=false</c>
    /// means the name is not present -- it is NOT a clean report of zero dependents.
    /// </summary>
    public IReadOnlyList<FeatureRelationWalk> Walk(IModelDoc2? doc)
        => FeatureNames.Select(root => DependentResolver.ResolveTransitive(doc, root))
            .Where(walk => walk.FeatureFound)
            .ToList();

    /// <summary>
    /// Distinct sketches across walks, first appearance wins. Several walks can reach the same
    /// sketch, and counting it twice tells the caller there are two.
    /// </summary>
    public static IReadOnlyList<RelatedFeature> DistinctSketches(IReadOnlyList<FeatureRelationWalk> walks)
        => walks.SelectMany(walk => walk.Sketches)
            .GroupBy(dependent => dependent.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
}
