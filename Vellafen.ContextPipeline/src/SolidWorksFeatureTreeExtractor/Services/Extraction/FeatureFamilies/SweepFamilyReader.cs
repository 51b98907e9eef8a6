using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>
/// Reads a swept feature: the guide curves it is driven along, the merge it
/// reported, and the profile it extruded. Without these a sweep is one node
/// that says it is a sweep.
/// </summary>
internal sealed class SweepFamilyReader : FeatureDefinitionFamilyReader
{
    protected override string FamilyMarker => "Sweep";

    // A getter answering null leaves its property unset.
    protected override void ReadDefinition(
        object defObj, IFeature feat, FeatureTreeNode node, FeatureReferences references)
    {
        // Count only: a guide curve is an entity, not a name.
        if (ComInteropHelpers.SafeInvokeInt(defObj, "GetGuideCurvesCount") is { } guideCount)
            node.Properties["sweepGuideCurveCount"] = guideCount;

        // Each of these keys is absent when its getter answers null.
        if (ComInteropHelpers.SafeInvokeBool(defObj, "ThinFeature") is { } isThin)
            node.Properties["sweepThinFeature"] = isThin;
        if (ComInteropHelpers.SafeInvokeBool(defObj, "Merge") is { } merge)
            node.Properties["sweepMergeResult"] = merge;

        // Boss versus cut sharing the marker.
        if (ComInteropHelpers.SafeInvokeBool(defObj, "IsBossFeature") is { } isBoss)
            node.Properties["sweepIsBoss"] = isBoss;

        if (ComInteropHelpers.SafeInvokeInt(defObj, "TwistControlType") is { } twistControl)
            node.Properties["sweepTwistControlType"] = twistControl;

        // Profiles need the model, so they are emitted only through the references.
        references.Resolve(model => EmitReferences(defObj, "Profile", node, model, "sweepProfiles"));
    }
}
