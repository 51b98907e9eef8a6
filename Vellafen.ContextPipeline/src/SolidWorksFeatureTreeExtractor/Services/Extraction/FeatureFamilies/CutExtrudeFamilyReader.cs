using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>Reads the "ExtrudeFeature" family: a real cut extrude is extracted as its own distinct
/// record; a boss extrude (the SAME ExtrudeFeature type, IsBossFeature() reports true) reuses
/// <see cref="ExtrudeFamilyReader"/> unchanged into the existing <c>Extrude</c> slot.</summary>
/// <remarks>This reader handles the cut case; when it is given a boss definition it defers to
/// <see cref="ExtrudeFamilyReader"/> (see <see cref="FeatureFamilyReaderRegistry"/>).</remarks>
internal sealed class CutExtrudeFamilyReader : IFeatureFamilyReader
{
    private readonly ExtrudeFamilyReader _extrudeReader;
    private const string FamilyMarker = "CutExtrude";

    public CutExtrudeFamilyReader(ExtrudeFamilyReader extrudeReader)
    {
        _extrudeReader = extrudeReader;
    }

    public void Read(IFeature feature, FeatureTreeNode node, FeatureReferences references)
    {
        // Only an explicit true routes to the boss reader; false and an unreadable check (null)
        // both go down the cut path.
        if (IsBossDefinition(feature, node) == true)
        {
            _extrudeReader.Read(feature, node, references);
            return;
        }

        // The cut path calls Extract through ComReadGuard, so a throw there marks the node unreadable.
        node.CutExtrude = ComReadGuard.Read(node, FamilyMarker, () => ExtrudeFamilyReader.Extract(feature, node, references));
    }

    /// <summary>
    /// Returns null, and marks the node unreadable, when IsBossFeature throws; null also comes back
    /// when the definition is not IExtrudeFeatureData2.
    /// </summary>
    private static bool? IsBossDefinition(IFeature feature, FeatureTreeNode node)
    {
        try
        {
            return (ComReleaseScope.Own<object>(feature.GetDefinition()) as IExtrudeFeatureData2)?.IsBossFeature();
        }
        catch (Exception exception)
        {
            node.MarkUnreadable(ParameterReadFault.ScopeOf(FamilyMarker, nameof(IExtrudeFeatureData2.IsBossFeature)), exception);
            return null;
        }
    }
}
