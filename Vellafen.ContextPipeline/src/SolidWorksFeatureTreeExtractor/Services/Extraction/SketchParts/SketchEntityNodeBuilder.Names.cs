using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts;

internal static partial class SketchEntityNodeBuilder
{
    /// <summary>
    /// Names a segment node: the model's own name (GetName, then GetNameForSelection, then the
    /// document's entity name), else a label made from the segment type and one-based position
    /// ("Arc3"), flagged as synthesized.
    /// </summary>
    private static void ApplySegmentName(FeatureTreeNode segNode, ISketchSegment seg, IModelDoc2 modelDoc, int segmentType, int index)
    {
        var name = ComInteropHelpers.SafeInvokeObject(seg, "GetName") as string;
        if (string.IsNullOrEmpty(name))
            name = ComInteropHelpers.SafeInvokeObject(seg, "GetNameForSelection") as string;
        if (string.IsNullOrEmpty(name))
            name = ComInteropHelpers.TryGetEntityName(modelDoc, seg);

        if (!string.IsNullOrEmpty(name))
        {
            segNode.Name = name!;
            return;
        }

        (segNode.Name, _) = SketchExtractor.SynthesizeUnnamedEntityLabel(SketchNameMaps.SketchSegmentTypeToName(segmentType), index);
        segNode.Properties["displayNameSynthesized"] = true;
    }
}
