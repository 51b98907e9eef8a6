using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureFamilies;

/// <summary>Reads an extrusion's two-directional depths, end conditions, draft and sketch plane.</summary>
internal sealed class ExtrudeFamilyReader : IFeatureFamilyReader
{
    internal const string FamilyMarker = "Extrude";
    private const string DirectionAndDraftMembers = "draft/direction/merge";

    public void Read(IFeature feature, FeatureTreeNode node, FeatureReferences references)
    {
        node.Extrude = ComReadGuard.Read(node, FamilyMarker, () => Extract(feature, node, references));
    }

    /// <summary>
    /// Builds an <see cref="ExtrudeParameters"/> from a feature's <c>IExtrudeFeatureData2</c> DEFINITION,
    /// regardless of whether that definition represents a boss (added material) or a cut (removed
    /// material) extrude. Shared with <see cref="CutExtrudeFamilyReader"/> so the cut path reuses the
    /// exact boss extraction path unchanged.
    /// </summary>
    /// <param name="feat">The extrude feature. The SAME <c>IExtrudeFeatureData2</c> type backs both a boss
    /// and a cut extrude, so the caller is responsible for establishing whether this definition is the
    /// one it wants to extract.</param>
    /// <param name="node">The live node being populated (used to surface unreadable members).</param>
    /// <param name="references">Lazily resolved cross-feature references.</param>
    /// <returns>The populated parameters, or <c>null</c> if the feature has no extrude definition.</returns>
    internal static ExtrudeParameters Extract(IFeature feat, FeatureTreeNode node, FeatureReferences references)
    {
        var extrudeDef = ComReleaseScope.Own<object>(feat.GetDefinition()) as IExtrudeFeatureData2;
        if (extrudeDef == null)
        {
            return null;
        }

        // End conditions are read outside the try, so a throw here escapes to the caller's guard
        // and no parameters are produced.
        var forwardEndCondition = extrudeDef.GetEndCondition(true);
        var reverseEndCondition = extrudeDef.GetEndCondition(false);
        double? forwardDraftAngle = null;
        double? reverseDraftAngle = null;
        bool? draftOutward = null;
        bool? reverseDirection = null;
        bool? bothDirections = null;
        bool? merge = null;
        bool? flipSideToCut = null;
        bool? thin = null;
        double? thinWallThickness = null;
        // Once any member in this block throws, the rest stay null; one fault scope covers all of
        // them.
        try
        {
            forwardDraftAngle = extrudeDef.GetDraftAngle(true);
            reverseDraftAngle = extrudeDef.GetDraftAngle(false);
            draftOutward = extrudeDef.GetDraftOutward(true);
            reverseDirection = extrudeDef.ReverseDirection;
            bothDirections = extrudeDef.BothDirections;
            merge = extrudeDef.Merge;
            flipSideToCut = extrudeDef.FlipSideToCut;
            thin = extrudeDef.IsThinFeature();
            // Wall thickness is read only for thin features; otherwise it stays null rather than
            // 0.
            if (thin.GetValueOrDefault())
            {
                thinWallThickness = extrudeDef.GetWallThickness(true);
            }
        }
        catch (Exception exception)
        {
            node.MarkUnreadable(ParameterReadFault.ScopeOf(FamilyMarker, DirectionAndDraftMembers), exception);
        }

        return new ExtrudeParameters
        {
            ForwardDepthMeters = extrudeDef.GetDepth(true),
            ReverseDepthMeters = extrudeDef.GetDepth(false),
            ForwardEndCondition = forwardEndCondition,
            ForwardEndConditionName = SwEndCondition.Name(forwardEndCondition),
            ReverseEndCondition = reverseEndCondition,
            ReverseEndConditionName = SwEndCondition.Name(reverseEndCondition),
            BothDirections = bothDirections,
            ReverseDirection = reverseDirection,
            ForwardDraftAngleRadians = forwardDraftAngle,
            ReverseDraftAngleRadians = reverseDraftAngle,
            DraftOutward = draftOutward,
            MergeResult = merge,
            FlipSideToCut = flipSideToCut,
            ThinFeature = thin,
            ThinWallThicknessMeters = thinWallThickness,
            Sketch = references.Resolve(model => ReadSketch(feat, node, model)),
            SelectedContourCount = ReadSelectedContourCount(extrudeDef, node)
        };
    }

    private static int? ReadSelectedContourCount(IExtrudeFeatureData2 exDef, FeatureTreeNode node)
    {
        try
        {
            return exDef.GetContoursCount();
        }
        catch (Exception exception)
        {
            node.MarkUnreadable(ParameterReadFault.ScopeOf(FamilyMarker, nameof(IExtrudeFeatureData2.GetContoursCount)), exception);
            return null;
        }
    }

    private static SketchReference ReadSketch(IFeature feat, FeatureTreeNode node, IModelDoc2 model)
    {
        var sketchFeature = SketchFeatureDiscovery.TryGetPrimarySketchFeatureUnderFeature(feat);
        // A feature with no sketch under it gets no Sketch reference and no sketchPlane property.
        if (sketchFeature is null)
        {
            return null;
        }

        if (ComReleaseScope.Own<object>(sketchFeature.GetSpecificFeature2()) as ISketch is { } sketch)
        {
            var plane = SketchPlaneReader.Read(sketch, model);
            if (plane is not null)
            {
                node.Properties["sketchPlane"] = plane;
            }
        }

        return SketchFeatureDiscovery.TryCreateSketchReference(sketchFeature, model);
    }
}
