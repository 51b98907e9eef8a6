using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>
/// Contract for one family of SolidWorks feature types.
///
/// A family reader is handed a feature and is responsible for reading the
/// parameters that family is meaningful for and recording the references
/// the feature expresses.
/// </summary>
internal interface IFeatureFamilyReader
{
    /// <summary>
    /// Records facts on the given node and references; the return type is void, so a reader reports
    /// only through what it writes to those arguments.
    /// </summary>
    void Read(IFeature feature, FeatureTreeNode node, FeatureReferences references);
}
