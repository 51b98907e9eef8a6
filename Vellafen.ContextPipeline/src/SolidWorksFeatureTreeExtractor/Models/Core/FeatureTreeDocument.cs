namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>
/// One extraction: the document's metadata and its walked feature tree.
/// </summary>
public sealed class FeatureTreeDocument
{
    public MetadataModel Metadata { get; set; } = new MetadataModel();

    public List<FeatureTreeNode> FeatureTree { get; set; } = new List<FeatureTreeNode>();
}
