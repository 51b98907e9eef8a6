using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The inventory-diff method an append-operation uses. Record the instances present before an
/// operation, then diff after it: whatever is new is proven to be the new instances, by enumeration
/// rather than by remembering how many a call asked for.
///
/// <see cref="Take"/> is a snapshot of identities only; no IComponent2 handles are held across a
/// rebuild.
/// </summary>
public sealed class ComponentInventory
{
    /// <summary>The box is (minX, minY, minZ, maxX, maxY, maxZ).</summary>
    private const int BoxLength = 6;

    /// <summary>
    /// Identities are instance names compared case-insensitively, so "Part2-1" and "part2-1" count
    /// as the same instance.
    /// </summary>
    private readonly HashSet<string> _names;

    /// <summary>
    /// Only names are kept, never component handles, so the inventory stays usable across a
    /// rebuild.
    /// </summary>
    private ComponentInventory(HashSet<string> names) => _names = names;

    /// <summary>Records the instances currently in the assembly.</summary>
    public static ComponentInventory Take(IAssemblyDoc assembly) =>
        new(All(assembly).Select(component => component.Name2)
            .ToHashSet(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The instances that exist now and did not when this inventory was taken, as live handles.
    /// </summary>
    public IReadOnlyList<IComponent2> AddedIn(IAssemblyDoc assembly) =>
        All(assembly).Where(component => !_names.Contains(component.Name2)).ToList();

    /// <summary>Every named instance in the document.</summary>
    public static IReadOnlyList<IComponent2> All(IAssemblyDoc assembly) =>
        (assembly.GetComponents(false) as object[] ?? Array.Empty<object>())
        .OfType<IComponent2>()
        .Where(component => !string.IsNullOrEmpty(component.Name2))
        .ToList();

    /// <summary>
    /// Resolves instance paths ("Part2-1") to live handles. A path that does not resolve stops the
    /// walk and returns the handles resolved so far with the failure as data.
    /// </summary>
    public static (IReadOnlyList<IComponent2> Components, IOperationResult? Failure) Resolve(
        IModelDoc2 doc, IReadOnlyList<string> componentPaths)
    {
        // A path that fails to resolve ends the walk, so the handles after it are never looked up.
        var components = new List<IComponent2>(componentPaths.Count);
        foreach (var componentPath in componentPaths)
        {
            // If the resolver fails without giving a reason, a precondition failure naming the
            // path is used instead.
            var (resolved, failure) = AssemblyComponentResolver.ResolveComponent(doc, componentPath);
            if (resolved == null)
                return (components, failure ?? OperationResult.PreconditionFailed(
                    "Component '" + componentPath + "' did not resolve in this assembly.",
                    "Call list_components for the exact instance name."));
            components.Add(resolved);
        }
        return (components, null);
    }

    /// <summary>
    /// Each instance's origin, taken from the translation part of its transform. Instances without
    /// a readable transform are skipped.
    /// </summary>
    public static IReadOnlyList<LocatedComponent> Origins(IEnumerable<IComponent2> components) =>
        Located(components, component =>
        {
            // The translation is read from elements 9 to 11, so any array shorter than 12 is
            // treated as unreadable and skipped.
            var transform = ComponentTransform.TryGetTransformArray(component);
            return transform != null && transform.Length >= 12
                ? new Vec3(transform[9], transform[10], transform[11])
                : null;
        });

    /// <summary>
    /// Each instance's bounding-box centre. Instances without a readable box are skipped.
    /// </summary>
    public static IReadOnlyList<LocatedComponent> BoxCentres(IEnumerable<IComponent2> components) =>
        Located(components, component =>
        {
            // A box must have all six values, min then max, for a centre to be formed; for
            // example, x from 0 to 4 gives a centre x of 2.
            if (component.GetBox(false, false) is not double[] box || box.Length < BoxLength)
                return null;
            return new Vec3((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2);
        });

    /// <summary>Whether two instances come from the same file, compared case-insensitively.</summary>
    public static bool SharesFile(IComponent2 left, IComponent2 right) =>
        string.Equals(left.GetPathName(), right.GetPathName(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Instances whose locate function returns null are dropped, so the result may be shorter than
    /// the input.
    /// </summary>
    private static IReadOnlyList<LocatedComponent> Located(
        IEnumerable<IComponent2> components, Func<IComponent2, Vec3?> locate) =>
        components
            .Select(component => (component, at: locate(component)))
            .Where(pair => pair.at != null)
            .Select(pair => new LocatedComponent(pair.component, pair.at!.Value))
            .ToList();
}

/// <summary>An instance paired with the position its subset picks were computed from.</summary>
public readonly record struct LocatedComponent(IComponent2 Component, Vec3 At)
{
    /// <summary>
    /// The name is read from the live handle each time it is used, not stored.
    /// </summary>
    public string Name => Component.Name2;
}
