using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>
/// Reads a Sketch feature: its plane, constraint status, segment count,
/// extent, and whether it is a 3D sketch.
/// </summary>
internal sealed class SketchFamilyReader : IFeatureFamilyReader
{
    private const string FamilyMarker = "Sketch";

    public void Read(IFeature feature, FeatureTreeNode node, FeatureReferences references)
    {
        // The family is recorded before any read, so it stays even when the sketch cannot be
        // fetched.
        node.Properties["featureFamily"] = FamilyMarker;

        // The sketch behind the feature; without it there is nothing to read.
        var sketch = ComReadGuard.Read<ISketch>(
            node, ParameterReadFault.ScopeOf(FamilyMarker, "GetSpecificFeature2"),
            () => ComReleaseScope.Own(feature.GetSpecificFeature2()) as ISketch);
        // Without the sketch no plane, constraint, content or 3D key is written.
        if (sketch is null) return;

        // The plane needs the model, so it is read through the references.
        if (references.Resolve(ctx => SketchPlaneReader.Read(sketch, ctx)) is { } plane)
            node.Properties["sketchPlane"] = plane;

        // This read runs on every sketch and is not gated by the references.
        SketchConstraintReader.ExtractConstraintStatus(node, sketch);

        references.Resolve(_ =>
        {
            // Segments and extent are read only when the references resolve their callback.
            ReadSketchContents(sketch, node);
        });
        // Is3D is read outside the references callback, so it is written even when the contents
        // are not.
        if (ComInteropHelpers.SafeInvokeBool(sketch, "Is3D") is { } is3D)
            node.Properties["sketchIs3D"] = is3D;
    }

    /// <summary>
    /// Publishes the sketch's segment count and its extent.
    /// </summary>
    private static void ReadSketchContents(ISketch sketch, FeatureTreeNode node)
    {
        // Only an object array sets the count; any other answer leaves the key absent.
        if (ComInteropHelpers.SafeInvokeObject(sketch, "GetSketchSegments") is object[] segments)
            node.Properties["sketchSegmentCount"] = segments.Length;
        SketchParts.SketchExtentReader.Read(node.Properties, sketch);
    }
}
