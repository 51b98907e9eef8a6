using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

public sealed partial class MateExtractor
{
    /// <summary>
    /// <see cref="ExtractMateInfo(FeatureTreeNode, IMate2, IModelDoc2, ref int)"/> for a mate read
    /// on its own: records the mate's suppression state when known, and, for a mate that lives in
    /// a sub-assembly, names that sub-assembly instance on every entity so each one reads in the
    /// mate's own component scope.
    /// </summary>
    public void ExtractMateInfo(
        FeatureTreeNode featureNode,
        IMate2 mate,
        IModelDoc2 modelDoc,
        ref int nodeCounter,
        bool? isSuppressed,
        IComponent2? owningComponent = null)
    {
        ExtractMateInfo(featureNode, mate, modelDoc, ref nodeCounter);

        if (isSuppressed.HasValue)
        {
            featureNode.Properties["isSuppressed"] = isSuppressed.Value;
        }

        if (owningComponent == null)
        {
            return;
        }

        string? owningName = null;
        try
        {
            owningName = owningComponent.Name2;
        }
        catch
        {
            // ignored
        }

        if (string.IsNullOrEmpty(owningName))
        {
            return;
        }

        foreach (var folder in featureNode.Children ?? new List<FeatureTreeNode>())
        {
            if (folder.Name != "__Entities" || folder.Children == null)
                continue;
            foreach (var entity in folder.Children)
            {
                entity.Properties["owningComponentName"] = owningName;
            }
        }
    }
}
