/*
 * Copies a revolve feature's definition values into the node's Properties map: the forward and
 * reverse revolution angles, the reverse-direction flag, whether an axis is referenced, the
 * thin-wall state and thickness, and the name and persistent reference ID of the profile sketch.
 * Each key is written only when its value was read with the expected type, so a missing key means
 * "not read" rather than a default. Reads that need the model document go through
 * references.Resolve.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

// CAD feature: revolve; reads the GetRevolutionAngle(bool) forward/reverse angle pair, ReverseDirection,
// the axis reference, the thin-feature wall state and the profile sketch.
internal sealed class RevolveFamilyReader : FeatureDefinitionFamilyReader
{
    protected override string FamilyMarker => "Revolve";

    protected override void ReadDefinition(object defObj, IFeature feat, FeatureTreeNode node, FeatureReferences references)
    {
        // RevolutionAngle is read as the forward/reverse pair GetRevolutionAngle(bool) returns.
        if (ComInteropHelpers.SafeInvokeObject(defObj, "GetRevolutionAngle", true) is double forwardAngle)
            node.Properties["revolveAngleForward"] = forwardAngle;

        // Passing false asks for the reverse-direction angle. A non-double result leaves the key
        // unset.
        if (ComInteropHelpers.SafeInvokeObject(defObj, "GetRevolutionAngle", false) is double reverseAngle)
            node.Properties["revolveAngleReverse"] = reverseAngle;

        var reverseDirection = ComInteropHelpers.SafeInvokeBool(defObj, "ReverseDirection");
        if (reverseDirection.HasValue)
            node.Properties["revolveReverseDirection"] = reverseDirection.Value;

        // Record only that the definition references an axis.
        if (references.Resolve(_ => ComInteropHelpers.SafeInvokeObject(defObj, "Axis")) is not null)
            node.Properties["revolveHasAxisReference"] = true;

        var isThin = ComInteropHelpers.SafeInvokeBool(defObj, "IsThinFeature");
        if (isThin.HasValue)
        {
            node.Properties["revolveThinFeature"] = isThin.Value;
            // Wall thickness is read only for a thin feature, using the forward value
            // GetWallThickness(true).
            if (isThin.Value &&
                ComInteropHelpers.SafeInvokeObject(defObj, "GetWallThickness", true) is double wall)
                node.Properties["revolveWallThickness"] = wall;
        }

        var sketch = references.Resolve(model => SketchFeatureDiscovery.TryGetPrimarySketchUnderFeature(feat, model));
        if (!string.IsNullOrEmpty(sketch?.Name))
            node.Properties["revolveSketch"] = sketch!.Name!;
        // The sketch name and its ID are recorded independently, so either may appear without the
        // other.
        if (!string.IsNullOrEmpty(sketch?.PersistentReferenceId))
            node.Properties["revolveSketchPRID"] = sketch!.PersistentReferenceId!;
    }
}
