/*
 * A feature-tree node with name, type, error state and nested sub-features.
 */
namespace Vellafen.FeatureEngine.Base;

public interface IFeatureTreeNode
{
    string Name { get; }
    string TypeName { get; }
    int ErrorCode { get; }
    bool ErrorIsWarning { get; }
    IEnumerable<IFeatureTreeNode> SubFeatures { get; }
}
