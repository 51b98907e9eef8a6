/*
 * Fills a sketch spline segment's node with its control points, using the first of two sources
 * that gives any. The first source is the ISketchSpline point list. If that adds no
 * "controlPoints", the segment's curve B-spline params are decoded. In that case dimension, order
 * and closed state are stored as well. Every step has its own catch, so a failed source falls
 * through to the next one or leaves the node without spline data, and only failures outside those
 * catches are logged.
 */
using Vellafen.FeatureEngine.Context;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts
{
    internal sealed class SketchSplineGeometryReader : ISketchSegmentGeometryReader
    {
        /// <summary>
        /// Writes only into segNode.Properties and returns nothing. Keys that no source could read
        /// are simply left out.
        /// </summary>
        public void Read(ISketchSegment seg, FeatureTreeNode segNode)
        {
            try
            {
                if (seg is ISketchSpline sketchSpline)
                {
                    try
                    {
                        // GetPoints2's result is registered with the release scope. Only
                        // ISketchPoint elements are used, and their X, Y and Z are copied without
                        // any unit conversion.
                        if (ComReleaseScope.Own(sketchSpline.GetPoints2()) is object[] pts && pts.Length > 0)
                        {
                            var controlPointsList = new List<double[]>();
                            foreach (object? ptObj in pts)
                            {

                                if (ptObj is ISketchPoint sp)
                                {
                                    controlPointsList.Add(new[] { sp.X, sp.Y, sp.Z });
                                }
                            }
                            // Writing "controlPoints" only when the list is non-empty lets the
                            // check below fall back to the curve data.
                            if (controlPointsList.Count > 0)
                            {
                                segNode.Properties["controlPoints"] = controlPointsList;
                                segNode.Properties["controlPointCount"] = controlPointsList.Count;
                            }
                        }
                    }
                    catch { }
                }

                // This key is the only signal of whether the point-list path worked.
                if (!segNode.Properties.ContainsKey("controlPoints"))
                {
                    try
                    {
                        var splineCurve = ComReleaseScope.Own(seg.GetCurve());
                        if (splineCurve is not null)
                        {
                            // Prefer GetBCurveParams5, falling back to GetBCurveParams.
                            double[]? bParams = ComInteropHelpers.SafeInvokeObject(
                                splineCurve, "GetBCurveParams5",
                                new object?[] { false, false, false, null, null, null }) as double[];
                            // Ten values or fewer is treated as unusable, which triggers the older
                            // GetBCurveParams call.
                            if (bParams is null || bParams.Length <= 10)
                            {
                                bParams = ComInteropHelpers.SafeInvokeObject(
                                    splineCurve, "GetBCurveParams",
                                    new object?[] { false }) as double[];
                            }
                            // The same length check guards the decode. A result from either call
                            // that fails it leaves the node without curve-based data.
                            if (bParams != null && bParams.Length > 10)
                            {
                                // The header is four values: dimension, order, control point count
                                // and closed flag. Control point coordinates start at index 4.
                                int dim = (int)bParams[0];
                                int order = (int)bParams[1];
                                int numCtrl = (int)bParams[2];
                                bool isClosed = bParams[3] > 0;

                                segNode.Properties["splineDimension"] = dim;
                                segNode.Properties["splineOrder"] = order;
                                segNode.Properties["isClosed"] = isClosed;

                                var controlPointsList = new List<double[]>();
                                int ptIdx = 4;
                                // Steps through the array by dim values per point. For example,
                                // with dim 3 the points start at indices 4, 7 and 10. The loop
                                // stops early if an index would run past the array, so a short
                                // array gives fewer points than numCtrl.
                                for (int i = 0; i < numCtrl && ptIdx + 1 < bParams.Length; i++)
                                {
                                    double x = bParams[ptIdx];
                                    double y = bParams[ptIdx + 1];
                                    // Two-dimensional data has no z value, so 0 is used. With dim
                                    // 3, z is read only if it is still inside the array.
                                    double z = dim == 3 && ptIdx + 2 < bParams.Length ? bParams[ptIdx + 2] : 0;
                                    controlPointsList.Add(new[] { x, y, z });
                                    ptIdx += dim;
                                }
                                if (controlPointsList.Count > 0)
                                {
                                    segNode.Properties["controlPoints"] = controlPointsList;
                                    segNode.Properties["controlPointCount"] = controlPointsList.Count;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Only errors that escape the inner catches reach this log. The node keeps
                // whatever properties were already written.
                StaticLogger.LogDebug(ex, "SketchExtractor: spline geometry extraction failed");
            }
        }
    }
}
