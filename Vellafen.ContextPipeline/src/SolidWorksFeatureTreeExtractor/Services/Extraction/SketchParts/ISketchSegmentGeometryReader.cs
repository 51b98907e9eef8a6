using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts;

/// <summary>
/// Contract for recording the geometry of one sketch-segment variant.
///
/// Each reader interrogates one kind of sketch segment and records its
/// geometric facts on the given node.
/// </summary>
internal interface ISketchSegmentGeometryReader
{
    /// <param name="seg">The segment to be interrogated.</param>
    /// <param name="segNode">The representative node to record geometry on.</param>
    void Read(ISketchSegment seg, FeatureTreeNode segNode);
}
