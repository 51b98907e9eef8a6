using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>
/// Reads a shell feature: the wall thickness it hollows the body to, the
/// direction it does it in, the number of faces it removes, and the number
/// of faces carrying their own thickness.
/// </summary>
internal sealed class ShellFamilyReader : FeatureDefinitionFamilyReader
{
    protected override string FamilyMarker => "Shell";

    protected override void ReadDefinition(
        object defObj, IFeature feat, FeatureTreeNode node, FeatureReferences references)
    {
        // The dimension itself — without it the node says "Shell" and nothing
        // about the part it produced.
        if (ComInteropHelpers.SafeGetPropertyDouble(defObj, "Thickness") is { } thickness)
            node.Properties["shellThickness"] = thickness;

        // A nonzero direction is recorded as outward.
        if (ComInteropHelpers.SafeInvokeInt(defObj, "Direction") is { } direction)
        {
            node.Properties["shellDirection"] = direction;
            // Only 0 counts as inward; any other value, negative included, sets shellOutward true.
            node.Properties["shellOutward"] = direction != 0;
        }

        if (ComInteropHelpers.SafeInvokeInt(defObj, "FacesRemovedCount") is { } removed)
            node.Properties["shellRemovedFaceCount"] = removed;
        // This counts the faces with their own thickness, apart from the removed-face count above.
        if (ComInteropHelpers.SafeInvokeInt(defObj, "GetMultipleThicknessFacesCount") is { } thinned)
            node.Properties["shellMultiThicknessFaceCount"] = thinned;
    }
}
