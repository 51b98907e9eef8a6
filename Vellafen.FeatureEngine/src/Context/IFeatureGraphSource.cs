namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The seam a consumer's feature tree reaches the graph through.
/// <typeparamref name="TNode"/> is whatever handle type the caller's tree already
/// carries, and <see cref="Describe"/>, <see cref="Adjacent"/> are the only two things
/// a walk ever asks of one. That is what keeps
/// <see cref="FeatureGraphWalk.Walk{TNode}"/> exercisable against a fake graph with no
/// SolidWorks call in it at all.
/// </summary>
public interface IFeatureGraphSource<TNode>
{
    /// <summary>What the graph knows about one node, resolved fresh from the live instance.</summary>
    FeatureGraphNodeInfo Describe(TNode node);

    /// <summary>
    /// The nodes that depend on one node (<see cref="FeatureGraphDirection.Downstream"/>) or
    /// the nodes it depends on (<see cref="FeatureGraphDirection.Upstream"/>). Never null:
    /// an empty list is how "this node has no neighbours that way" is said.
    /// </summary>
    IReadOnlyList<TNode> Adjacent(TNode node, FeatureGraphDirection direction);
}
