using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

public sealed partial class ComponentExtractor
{
    /// <summary>
    /// Populates a component node at the given detail tier. A component read has a single tier:
    /// every tier reads the whole component node (identity, suppression, mass properties, colour).
    /// </summary>
    public void PopulateComponentNode(FeatureTreeNode node, IComponent2 component, IModelDoc2 modelDoc, FeatureTreeDetail detail)
    {
        PopulateComponentNode(node, component, modelDoc);
    }
}
