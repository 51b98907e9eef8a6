using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.FilletEdit;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>
/// The parameters of a fillet read off the feature tree.
///
/// It reads the default radius, the cross-section shape, the two propagation flags,
/// and, under an asymmetric round only, the second radius. A definition that is not
/// a fillet definition is logged and yields no parameters.
/// </summary>
internal sealed class FilletFamilyReader : IFeatureFamilyReader
{
    private const string FamilyMarker = "Fillet";

    public void Read(IFeature feature, FeatureTreeNode node, FeatureReferences references)
    {
        // The reference set is ignored.
        node.Fillet = ComReadGuard.Read(node, FamilyMarker, () => Extract(feature));
    }

    private static FilletParameters? Extract(IFeature feat)
    {
        var def = ComReleaseScope.Own(feat.GetDefinition());

        // The type check comes first so the warning can name whatever came back, including null.
        if (!FilletRadii.IsFilletDefinition(def) || def is null)
        {
            StaticLogger.LogWarning(
                "TryExtractFillet: GetDefinition returned {DefType} for feature '{FeatureName}'; " +
                "no fillet definition to read.",
                def?.GetType().Name ?? "null", ComInteropHelpers.SafeFeatureName(feat));
            return null;
        }

        // Kept as a nullable bool: a failed read is null, not false, and is recorded as such.
        var asymmetric = ComInteropHelpers.SafeInvokeBool(def, "AsymmetricFillet");

        return new FilletParameters
        {
            DefaultRadiusMeters = FilletRadii.DefaultRadiusOf(def),
            Shape = FilletRadii.ShapeOf(def),
            TangentPropagation = ComInteropHelpers.SafeInvokeBool(def, "PropagateToTangentFaces"),
            CurvatureContinuous = ComInteropHelpers.SafeInvokeBool(def, "CurvatureContinuous"),
            AsymmetricFillet = asymmetric,

            // The second radius is only read under an asymmetric round.
            Radius2Meters = asymmetric == true
                ? ComInteropHelpers.SafeGetPropertyDouble(def, "DefaultDistance")
                : null,
        };
    }
}
