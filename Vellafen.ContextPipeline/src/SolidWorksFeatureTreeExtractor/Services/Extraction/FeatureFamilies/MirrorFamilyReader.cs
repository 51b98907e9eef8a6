using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>
/// The properties of a mirror read off the feature tree
///
/// <para>
/// A mirror is read for its seed feature count, mirrored face count, plane type and
/// whether geometry (rather than features) is being patterned, followed by its seed
/// and referenced features.
/// </para>
/// </summary>
internal sealed class MirrorFamilyReader : FeatureDefinitionFamilyReader
{
    protected override string FamilyMarker => "Mirror";

    protected override void ReadDefinition(
        object defObj, IFeature feat, FeatureTreeNode node, FeatureReferences references)
    {
        // The seed count is stored under a mirror key although the definition calls it a pattern
        // feature count.
        var patternFeatureCount = ComInteropHelpers.SafeInvokeInt(defObj, "GetPatternFeatureCount");
        if (patternFeatureCount.HasValue)
            node.Properties["mirrorSeedFeatureCount"] = patternFeatureCount.Value;

        var mirrorFaceCount = ComInteropHelpers.SafeInvokeInt(defObj, "GetMirrorFaceCount");
        if (mirrorFaceCount.HasValue)
            node.Properties["mirrorFaceCount"] = mirrorFaceCount.Value;

        var mirrorPlaneType = ComInteropHelpers.SafeInvokeInt(defObj, "GetMirrorPlaneType");
        if (mirrorPlaneType.HasValue)
            node.Properties["mirrorPlaneType"] = mirrorPlaneType.Value;

        var geometryPattern = ComInteropHelpers.SafeInvokeBool(defObj, "GeometryPattern");
        if (geometryPattern.HasValue)
            node.Properties["mirrorGeometryPattern"] = geometryPattern.Value;

        // Seed and referenced features come last, after the scalar reads, and go through the
        // shared reference set.
        EmitSeedFeatures(
            defObj, feat, node, references,
            "mirrorSeedFeatures", "mirrorReferencedFeatures");
    }
}
