/*
 * Geometry reader for line segments: it stores start and end points from the line's own sketch
 * points and, when no startPoint is on the node afterwards, falls back to the curve's LineParams
 * for an origin and direction. Because the fallback checks the node rather than this call's
 * result, a startPoint written earlier by other code also skips it.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts;

internal sealed class SketchLineGeometryReader : ISketchSegmentGeometryReader
{
    public void Read(ISketchSegment seg, FeatureTreeNode segNode)
    {
        try
        {
            if (seg is ISketchLine line)
            {
                try
                {
                    var startPt = ComReleaseScope.Own(line.GetStartPoint2()) as ISketchPoint;
                    var endPt = ComReleaseScope.Own(line.GetEndPoint2()) as ISketchPoint;
                    // Each endpoint is written independently, so a node can end up with startPoint
                    // but no endPoint.
                    if (startPt != null)
                    {
                        segNode.Properties["startPoint"] = new[] { startPt.X, startPt.Y, startPt.Z };
                    }
                    if (endPt != null)
                    {
                        segNode.Properties["endPoint"] = new[] { endPt.X, endPt.Y, endPt.Z };
                    }
                }
                catch
                {
                    // Handled fallback: skip endpoint properties.
                }
            }

            // Also reached for segments that are not ISketchLine, since the check looks only at
            // the node's keys.
            if (!segNode.Properties.ContainsKey("startPoint"))
            {
                try
                {
                    var curve = ComReleaseScope.Own(seg.GetCurve());
                    if (curve != null)
                    {
                        var lineParams = ComInteropHelpers.SafeInvokeObject(curve, "LineParams") as double[];
                        // The first three values are stored as the origin and the next three as
                        // the direction; fewer than six values writes neither.
                        if (lineParams != null && lineParams.Length >= 6)
                        {
                            segNode.Properties["lineOrigin"] = new[] { lineParams[0], lineParams[1], lineParams[2] };
                            segNode.Properties["direction"] = new[] { lineParams[3], lineParams[4], lineParams[5] };
                        }
                    }
                }
                catch
                {
                    // Handled fallback: line geometry absent on this segment.
                }
            }
        }
        catch (System.Exception ex)
        {
            StaticLogger.LogDebug(ex, "SketchExtractor: line geometry extraction failed");
        }
    }
}
