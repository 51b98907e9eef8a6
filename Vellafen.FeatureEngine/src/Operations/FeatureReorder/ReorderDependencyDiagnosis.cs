using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.FeatureReorder;

/// <summary>
/// Explains WHY a requested feature-tree order is unreachable, in
/// parent/child terms, for the checker's structured output.
///
/// <para>The verdict comes from our own ancestor/dependent walks, which follow
/// PARENT/CHILD edges only, so a model-reference-only link can never produce a
/// false "cannot be built on it". The decision itself (<see cref="Decide"/>)
/// is pure logic over already-gathered walks and is unit testable directly.</para>
/// </summary>
internal static class ReorderDependencyDiagnosis
{
    /// <summary>
    /// One direction's blockage: <see cref="Blocks"/> says the requested order
    /// is impossible; <see cref="Chain"/> is the joined parent/child path in
    /// BUILD order (e.g. <c>Base -> Cut -> Shelled Hole</c>) humans and
    /// identity-graph consumers can follow.
    /// </summary>
    internal readonly record struct Blockage(bool Blocks, string Chain)
    {
        /// <summary>
        /// An empty chain is the "nothing found" marker: DescribeObservedRelationship treats an
        /// empty Chain as no path, so None must keep it empty.
        /// </summary>
        public static Blockage None { get; } = new(false, "");
    }

    /// <summary>
    /// Runs both walks and derives the verdict for a PRE-move diagnosis. Returns
    /// <see cref="Blockage.None"/> when the doc/names are unusable — the caller
    /// then keeps whatever the native error said rather than guessing.
    /// </summary>
    internal static Blockage Diagnose(
        SolidWorks.Interop.sldworks.IModelDoc2? doc,
        string movingName,
        string targetName,
        string position)
    {
        // Both names must be usable before walking; the target is rechecked in Decide because
        // Decide can also be called directly.
        if (doc == null || string.IsNullOrWhiteSpace(movingName)
            || string.IsNullOrWhiteSpace(targetName)) return Blockage.None;

        // Both walks start at the mover: ancestors give what it is built on, dependents give what
        // is built on it.
        var ancestors = DependentResolver.ResolveAncestors(doc, movingName);
        var dependents = DependentResolver.ResolveTransitive(doc, movingName);
        return Decide(ancestors, dependents, movingName, targetName, position);
    }

    /// <summary>
    /// Pure verdict over two already-gathered walks. Split out from
    /// <see cref="Diagnose"/> so the decision table is unit-testable and can be
    /// reused over walks obtained elsewhere.
    /// </summary>
    internal static Blockage Decide(
        FeatureRelationWalk ancestors,
        FeatureRelationWalk dependents,
        string movingName,
        string targetName,
        string position)
    {
        // A blank target can never match either walk, so the verdict is None whatever the walks
        // hold.
        if (string.IsNullOrWhiteSpace(targetName)) return Blockage.None;

        // Moving "before" the target is impossible once the target is an
        // ancestor — the mover is BUILT ON it, so it always sits after it.
        if (ancestors.Find(targetName) is not null)
        {
            // Ancestor paths are recorded target-first, so reversing puts the parent first, e.g.
            // Shelled Hole, Cut, Base becomes Base -> Cut -> Shelled Hole.
            var chain = JoinChain(ancestors.PathTo(targetName), reverseToBuildOrder: true);
            // Chain is filled even when position is not "before", so a caller passing "" still
            // gets the relationship sentence with Blocks false.
            return new Blockage(
                Blocks: position == "before",
                Chain: $"'{movingName}' is built on '{targetName}' ({chain}), so it can never sit before it in the tree.");
        }

        // Symmetric: the target is BUILT ON the mover, so it always sits after
        // it and the mover can never be moved after it.
        if (dependents.Find(targetName) is not null)
        {
            // Dependent paths already run mover-first, which is build order, so no reversal is
            // needed.
            var chain = JoinChain(dependents.PathTo(targetName), reverseToBuildOrder: false);
            return new Blockage(
                Blocks: position == "after",
                Chain: $"'{targetName}' is built on '{movingName}' ({chain}), so it can never sit after it in the tree.");
        }

        // No path either way means the walks prove no conflict, so the caller keeps the native
        // error.
        return Blockage.None;
    }

    /// <summary>
    /// Best-effort one-liner describing the OBSERVED parent/child relationship
    /// between two names — used by the escalated repair prompt so the agent is
    /// told what the graph proves instead of being left to guess.
    /// </summary>
    internal static string DescribeObservedRelationship(
        SolidWorks.Interop.sldworks.IModelDoc2? doc,
        string movingName,
        string targetName)
    {
        // A blank target is allowed here: NoPathFound then words the sentence as "no path out of"
        // the mover.
        if (doc == null || string.IsNullOrWhiteSpace(movingName))
            return NoPathFound(movingName, targetName);

        // An empty position makes Blocks false on every branch, so only the Chain text is used.
        var d = Decide(
            DependentResolver.ResolveAncestors(doc, movingName),
            DependentResolver.ResolveTransitive(doc, movingName),
            movingName, targetName, position: "");

        // An empty Chain means neither walk reached the target, so the no-path sentence is
        // returned instead.
        return string.IsNullOrEmpty(d.Chain) ? NoPathFound(movingName, targetName) : d.Chain;
    }

    /// <summary>
    /// Shared "graph found nothing" sentence for the escalated prompt and
    /// <see cref="DescribeObservedRelationship"/>, stated once rather than
    /// inlined in two places.
    /// </summary>
    internal static string NoPathFound(string movingName, string targetName) =>
        string.IsNullOrWhiteSpace(targetName)
            ? $"The parent/child walk found no dependency path out of '{movingName}', " +
              "so a parent-child conflict is NOT the cause — read the feature tree order before retrying."
            : $"The parent/child walk found no dependency path between '{movingName}' and '{targetName}', " +
              "so a parent-child conflict between those two is NOT the cause — read the feature tree order before retrying.";

    /// <summary>
    /// Renders names ordered build-order (parent first). An ancestor walk's
    /// path is recorded target-first (walk order), so it is reversed; a
    /// dependent walk's path is already build-ordered.
    /// </summary>
    private static string JoinChain(IReadOnlyList<string> path, bool reverseToBuildOrder)
    {
        // Never throws on an empty path; a readable placeholder keeps the sentence intact.
        if (path.Count == 0) return "no path recorded"; // defensive: a resolved walk's target edge implies a path

        // The path is copied before reversing, so the walk's own list is not reordered.
        var names = new List<string>(path);
        if (reverseToBuildOrder) names.Reverse();
        return string.Join(" -> ", names);
    }
}
