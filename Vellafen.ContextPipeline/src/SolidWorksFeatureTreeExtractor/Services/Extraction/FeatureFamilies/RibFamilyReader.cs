using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>
/// Reads a Rib feature: thickness on one side or two, the draft angle, and
/// which way it was extruded.
/// </summary>
internal sealed class RibFamilyReader : IFeatureFamilyReader
{
    private const string FamilyMarker = "Rib";

    /// <summary>
    /// The whole read, the definition cast included, runs under one guard.
    /// Assigned only by the call's return, never inside the callback.
    /// </summary>
    public void Read(IFeature feature, FeatureTreeNode node, FeatureReferences references)
        => node.Rib = ComReadGuard.Read(node, FamilyMarker, () => Extract(feature));

    private static RibParameters? Extract(IFeature feat)
    {
        // When the definition is not a rib definition the rib payload is left null rather than an
        // empty record.
        if (ComReleaseScope.Own(feat.GetDefinition()) is not IRibFeatureData2 def)
            return null;

        // Each getter answers null on its own, so one failed member leaves only its field empty.
        double? thickness = ComInteropHelpers.SafeGetPropertyDouble(def, "Thickness");
        double? draftFirst = ComInteropHelpers.SafeGetPropertyDouble(def, "DraftAngle");
        bool? draftOutward = ComInteropHelpers.SafeInvokeBool(def, "DraftOutward");
        int? extrusionType = ComInteropHelpers.SafeInvokeInt(def, "ExtrusionDirection");

        // Two sided wins over flipped: a rib that is both reads "TwoSided".
        bool? twoSided = ComInteropHelpers.SafeInvokeBool(def, "IsTwoSided");
        bool? flipped = ComInteropHelpers.SafeInvokeBool(def, "FlipSide");
        // Side is null only when both reads failed; one answering is enough to fall back to 0. For
        // example, twoSided null and flipped true gives 1.
        int? side = twoSided is null && flipped is null
            ? null
            : twoSided == true ? 2 : flipped == true ? 1 : 0;

        return new RibParameters
        {
            ThicknessMeters = thickness,
            Side = side,
            SideName = side switch { 2 => "TwoSided", 1 => "FlippedSide", 0 => "SketchSide", _ => null },
            DraftAngleRadians = draftFirst,

            // The definition reports outward drafting; the node holds the inverse.
            DraftInward = draftOutward is { } outward ? !outward : null,
            ExtrusionType = extrusionType,
            ExtrusionTypeName = extrusionType switch
            {
                1 => "NormalToSketch",
                _ => extrusionType is null ? null : "ParallelToSketch"
            },
        };
    }
}
