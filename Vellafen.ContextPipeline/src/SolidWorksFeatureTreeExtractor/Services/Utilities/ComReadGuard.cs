using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

/// <summary>
/// Runs a single property read inside a guarded node's capture envelope, converting a
/// throw into a recorded UnreadableField and a null result.
///
/// Why this exists: SolidWorks COM reads (GetNameForSelection, GetImmediateParentFeature,
/// GetChildFeature, GetBodies2, ...) can throw at runtime on a feature the read cannot
/// handle. When several sibling reads share one block, one throw aborts the whole block
/// and loses every read already attributed to the node.
///
/// Guarding each read narrows the blast radius to the one leaf: the throw is recorded on
/// the node through MarkUnreadable, a null result propagates where a null is already legal,
/// and the rest of the node's reads still happen.
/// </summary>
public static class ComReadGuard
{
    /// <summary>
    /// Runs a read whose result is not needed; a throw is recorded on the node under the given
    /// scope and swallowed, so the caller carries on with the node's next read.
    /// </summary>
    public static void Run(
        FeatureTreeNode node,
        string scope,
        Action read)
    {
        try
        {
            read();
        }
        catch (Exception ex)
        {
            node.MarkUnreadable(scope, ex);
        }
    }

    /// <summary>
    /// Returns the read's result, or null when it threw; a read that legitimately returns null
    /// looks the same to the caller, and only the node's unreadable record tells the two apart.
    /// </summary>
    public static T? Read<T>(
        FeatureTreeNode node,
        string scope,
        Func<T> read) where T : class
    {
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            node.MarkUnreadable(scope, ex);
            return null;
        }
    }
}
