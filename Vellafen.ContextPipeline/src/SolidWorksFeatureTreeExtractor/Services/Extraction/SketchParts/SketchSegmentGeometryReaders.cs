using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts
{
    /// <summary>
    /// Maps a sketch segment's <c>SwSketchSegments_e</c> type value to its type-specific
    /// geometry reader. Missing entry means no extra reader (e.g. text segments use
    /// the shared backup-curve path).
    /// </summary>
    internal static class SketchSegmentGeometryReaders
    {
        /// <summary>Sketch segment type values, one per reader below.</summary>
        private const int LineType = 0;
        private const int ArcType = 1;
        private const int EllipseType = 2;
        private const int SplineType = 3;

        private static readonly IReadOnlyDictionary<int, ISketchSegmentGeometryReader> ByType =
            new Dictionary<int, ISketchSegmentGeometryReader>
            {
                [LineType] = new SketchLineGeometryReader(),
                [ArcType] = new SketchArcGeometryReader(),
                [SplineType] = new SketchSplineGeometryReader(),
                [EllipseType] = new SketchEllipseGeometryReader(),
            };

        public static ISketchSegmentGeometryReader? Resolve(int segmentType)
        {
            return ByType.TryGetValue(segmentType, out var reader) ? reader : null;
        }
    }

    internal sealed class SketchArcGeometryReader : ISketchSegmentGeometryReader
    {
        /// <summary>Elements of a SolidWorks x/y/z point array.</summary>
        private const int PointLength = 3;

        /// <summary>
        /// Elements of a SolidWorks circle-parameter array: centre (3), axis (3), radius (1).
        /// </summary>
        private const int CircleParamsLength = 7;

        /// <summary>
        /// Endpoints this close together are the same point; coincidence within sketch
        /// tolerance marks a full circle. Sketches work in metres, so an absolute
        /// comparison is exact for any drawn geometry.
        /// </summary>
        private const double CoincidentTolerance = 1e-10;

        public void Read(ISketchSegment seg, FeatureTreeNode segNode)
        {
            if (seg is ISketchArc sketchArc)
            {
                ReadArcPoints(sketchArc, segNode);
            }

            // The circle-parameter path runs only when the arc interface gave no centre, so an arc
            // read directly is never overwritten by curve data.
            if (!segNode.Properties.ContainsKey("centerPoint"))
            {
                ReadCircleParams(seg, segNode);
            }

            // Runs after both paths, but only the arc-point path writes start and end points, so a
            // segment read only through the curve gets no isFullCircle key.
            ApplyFullCircle(segNode);
        }

        private static void ReadArcPoints(ISketchArc sketchArc, FeatureTreeNode segNode)
        {
            // The read is grouped as the unit that failed, and the exact COM member
            // is carried on the reported fault.
            var fault = ParameterReadFault.ScopeOf(nameof(ISketchArc), nameof(ISketchArc.GetCenterPoint2));
            ComReadGuard.Run(segNode, fault, () =>
            {
                var cp = ComReleaseScope.Own(sketchArc.GetCenterPoint2()) as ISketchPoint;
                if (cp != null) segNode.Properties["centerPoint"] = new[] { cp.X, cp.Y, cp.Z };
                var sp = ComReleaseScope.Own(sketchArc.GetStartPoint2()) as ISketchPoint;
                if (sp != null) segNode.Properties["startPoint"] = new[] { sp.X, sp.Y, sp.Z };
                var ep = ComReleaseScope.Own(sketchArc.GetEndPoint2()) as ISketchPoint;
                if (ep != null) segNode.Properties["endPoint"] = new[] { ep.X, ep.Y, ep.Z };
                // Radius is written even when all three point reads returned null; a throw here
                // still keeps the points already stored.
                segNode.Properties["radius"] = sketchArc.GetRadius();
            });
        }

        private static void ReadCircleParams(ISketchSegment seg, FeatureTreeNode segNode)
        {
            var curve = ComReadGuard.Read(
                segNode,
                ParameterReadFault.ScopeOf(nameof(ISketchSegment), nameof(ISketchSegment.GetCurve)),
                () => ComReleaseScope.Own(seg.GetCurve()));
            if (curve == null) return;

            // Fewer than seven values means the layout is not centre, axis, radius, so nothing is
            // written rather than a partial centre.
            if (curve.SafeInvokeObject(nameof(Curve.CircleParams)) is not double[] cp || cp.Length < CircleParamsLength)
            {
                return;
            }

            segNode.Properties["centerPoint"] = new[] { cp[0], cp[1], cp[2] };
            segNode.Properties["axisVector"] = new[] { cp[3], cp[4], cp[5] };
            segNode.Properties["radius"] = cp[6];
        }

        private static void ApplyFullCircle(FeatureTreeNode segNode)
        {
            if (segNode.Properties.GetValueOrDefault("startPoint") is not double[] sp ||
                segNode.Properties.GetValueOrDefault("endPoint") is not double[] ep ||
                sp.Length < PointLength || ep.Length < PointLength)
            {
                return;
            }

            // Example: start (0.01, 0, 0) and end (0.01, 0, 0) give distance 0, which is below
            // 1e-10, so the arc is a full circle; any visible gap gives false.
            var dist = Math.Sqrt(Math.Pow(sp[0] - ep[0], 2) + Math.Pow(sp[1] - ep[1], 2) + Math.Pow(sp[2] - ep[2], 2));
            segNode.Properties["isFullCircle"] = dist < CoincidentTolerance;
        }
    }

    /// <summary>
    /// Sketch-level connectivity: closed contours with their member segments.
    /// </summary>
    internal static class SketchConnectivityReader
    {
        public static void Extract(FeatureTreeNode featureNode, ISketch sketch, IModelDoc2 modelDoc)
        {
            try
            {
                // With no contour read the sketch's connectivity is absent, not empty.
                object[]? contours;
                try
                {
                    // A throw here returns with no contour keys, while a null or empty result also
                    // returns but without a warning.
                    contours = ComReleaseScope.Own(sketch.GetSketchContours()) as object[];
                }
                catch (Exception ex)
                {
                    StaticLogger.LogWarning(ex, "Sketch contours unreadable; connectivity is absent, not empty.");
                    return;
                }

                if (contours is not { Length: > 0 })
                {
                    return;
                }

                var builtContours = new List<Dictionary<string, object?>>();

                // Build a segment -> index lookup so each member segment reports its position in the sketch-wide
                // segment array.
                var segments = ComReleaseScope.Own(sketch.GetSketchSegments()) as object[];
                // Keys are the COM objects themselves, so a contour's segment is found only when
                // it is the same reference the sketch array returned.
                var segmentIndexByRef = new Dictionary<object, int>();
                if (segments != null)
                {
                    for (var i = 0; i < segments.Length; i++)
                    {
                        // A duplicate reference keeps its last index.
                        if (segments[i] != null) segmentIndexByRef[segments[i]!] = i;
                    }
                }

                for (var ci = 0; ci < contours.Length; ci++)
                {
                    // Each contour fails in isolation; the outer catch remains the last resort.
                    try
                    {
                        // A non-contour entry is skipped, but the contour index still counts it,
                        // so "index" stays the position in the raw contour array.
                        if (contours[ci] is not ISketchContour contour) continue;

                        var contourDict = new Dictionary<string, object?> { ["index"] = ci };

                        var isClosed = contour.IsClosed();
                        contourDict["isClosed"] = isClosed;

                        var contourSegments = ComReleaseScope.Own(contour.GetSketchSegments()) as object[];
                        if (contourSegments is { Length: > 0 })
                        {
                            var segList = new List<Dictionary<string, object?>>();
                            foreach (var segObj in contourSegments)
                            {
                                if (segObj is not ISketchSegment seg) continue;

                                var segDict = new Dictionary<string, object?>();

                                try
                                {
                                    var segName = seg.GetName();
                                    if (!string.IsNullOrEmpty(segName)) segDict["name"] = segName;
                                }
                                catch
                                {
                                    // optional segment field; swallow exception
                                }

                                try
                                {
                                    var segType = seg.GetType();
                                    segDict["type"] = segType;
                                    segDict["typeName"] = SketchNameMaps.SketchSegmentTypeToName(segType);
                                }
                                catch
                                {
                                    // optional segment field; swallow exception
                                }

                                try
                                {
                                    var segId = seg.SafeInvokeInt(nameof(ISketchSegment.GetID));
                                    if (segId is not null) segDict["segmentId"] = segId.Value;
                                }
                                catch
                                {
                                    // optional segment field; swallow exception
                                }

                                if (segmentIndexByRef.TryGetValue(seg, out var segIndex))
                                    segDict["segmentIndex"] = segIndex;

                                var prid = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, seg);
                                if (!string.IsNullOrWhiteSpace(prid)) segDict["persistentReferenceId"] = prid;

                                // A segment with no readable field is dropped, so segmentCount
                                // counts only segments that reported something.
                                if (segDict.Count > 0) segList.Add(segDict);
                            }

                            if (segList.Count > 0)
                            {
                                contourDict["segments"] = segList;
                                contourDict["segmentCount"] = segList.Count;
                            }
                        }

                        // A contour is added even with no readable segments, carrying only its
                        // index and closed flag.
                        builtContours.Add(contourDict);
                    }
                    catch
                    {
                        // per-contour best-effort; skip contour and continue with next
                    }
                }

                // Append only after the whole contour walk completes: a contour that throws
                // never reaches the adds, so no field lands without its count.
                if (builtContours.Count > 0)
                {
                    // Count always equals the list length because both are written together from
                    // the finished list.
                    featureNode.Properties["contours"] = builtContours;
                    featureNode.Properties["contourCount"] = builtContours.Count;
                }
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug(ex, "SketchExtractor: sketch connectivity extraction failed");
            }
        }
    }

    /// <summary>
    /// Sketch constraint/dimension relations and sketch constraint status.
    /// </summary>
    internal static class SketchConstraintReader
    {
        /// <summary>
        /// Maximum display dimensions read per feature before stopping.
        /// </summary>
        private const int MaxSketchDimensions = 64;

        public static object[]? GetSketchRelations(ISketch sketch)
        {
            try
            {
                // The relation manager is owned by the release scope like the relations array, so
                // both are released together.
                var relMgr = ComReleaseScope.Own(sketch.RelationManager);
                if (relMgr == null) return null;
                return ComReleaseScope.Own(relMgr.GetRelations((int)swSketchRelationFilterType_e.swAll))
                    as object[];
            }
            catch (Exception ex)
            {
                // A failed relation read must not masquerade as "no constraints".
                StaticLogger.LogWarning(ex, "Sketch relations unreadable; constraints are absent, not empty.");
                // Null here means unreadable, distinct from an empty array meaning a sketch with
                // no relations.
                return null;
            }
        }

        public static void AddEntityTypes(ISketchRelation relation, Dictionary<string, object?> target)
        {
            try
            {
                if (relation.SafeInvokeObject(nameof(ISketchRelation.GetEntitiesType)) is object[] types && types.Length > 0)
                {
                    var typeNames = new List<string>();
                    foreach (var t in types)
                    {
                        if (t != null)
                        {
                            // Entries that are null are skipped, so entityTypes can be shorter
                            // than the raw type array.
                            int typeVal = NumberTokens.ReadCount(t);
                            typeNames.Add(ComInteropHelpers.SelectTypeToName(typeVal));
                        }
                    }
                    if (typeNames.Count > 0) target["entityTypes"] = typeNames;
                }
            }
            catch
            {
                // entity type extraction is optional; swallow exception
            }
        }

        private static object[]? ReadDisplayDimensions(IFeature feature)
        {
            // Bounded by MaxSketchDimensions.
            try
            {
                var dispDims = new List<object>();
                var dd = ComReleaseScope.Own(feature.GetFirstDisplayDimension()) as IDisplayDimension;
                // The walk stops at 64 dimensions, so a sketch with more reports only its first
                // 64.
                while (dd != null && dispDims.Count < MaxSketchDimensions)
                {
                    dispDims.Add(dd);
                    dd = ComReleaseScope.Own(feature.GetNextDisplayDimension(dd)) as IDisplayDimension;
                }
                // Null stands for both "none found" and "unreadable"; either way no dimensions key
                // is written.
                return dispDims.Count > 0 ? dispDims.ToArray() : null;
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug(ex, "SketchExtractor: display dimensions unreadable; dimensions are absent, not empty.");
                return null;
            }
        }

        /// <summary>
        /// Walks the sketch's relations into a `constraints` array and its display dimensions into a
        /// `dimensions` array. Both lists are appended to featureNode only when non-empty, so a sketch
        /// with no constraints or no dimensions adds no key.
        ///
        /// Each dimension carries its selection name, system value, displayed value, whether it is driven,
        /// whether it is read-only, its type, persistent reference id, tolerance and text position, where readable.
        /// </summary>
        public static void ExtractConstraintsAndDimensions(IFeature feature, FeatureTreeNode featureNode, SketchRelationIndex relations, IModelDoc2 modelDoc)
        {
            try
            {
                // Count fields follow their own list, appended only at its end: a list whose
                // walk throws mid-way never leaves a count that disagrees with its array.
                var constraintList = new List<Dictionary<string, object?>>();
                var dimList = new List<Dictionary<string, object?>>();

                var index = 0;
                // The index increments for every entry, so it matches the relation's place in the
                // index's own order.
                foreach (var entry in relations.Entries)
                {
                    // Each entry keeps its position in the full relation walk, so an index
                    // names the same relation a gated caller asks for by index.
                    var cv = new Dictionary<string, object?>(entry.Shared, System.StringComparer.Ordinal)
                    {
                        ["index"] = index++,
                    };
                    // The suppressed key is absent when the flag cannot be read, not set to false.
                    if (entry.Relation.SafeInvokeBool("Suppressed") is { } csuppr)
                    {
                        cv["suppressed"] = csuppr;
                    }
                    constraintList.Add(cv);
                }

                // A failing dimension walk is caught here so the constraint list built above is
                // still written.
                try
                {
                    if (ReadDisplayDimensions(feature) is { } dispDims)
                    {
                        var dimIndex = 0;
                        foreach (var dd in dispDims)
                        {
                            // Each display dimension fails in isolation.
                            if (dd == null) continue;
                            try
                            {
                                // The index is taken before any read can fail, so a dimension that
                                // throws later leaves a gap in dimension indices.
                                var dimEntry = new Dictionary<string, object?> { ["index"] = dimIndex++ };
                                string? selLabel = dd.SafeInvokeObject(nameof(IDisplayDimension.GetNameForSelection)) as string;
                                if (!string.IsNullOrEmpty(selLabel))
                                {
                                    dimEntry["name"] = selLabel;
                                    // Name and fullName carry the same selection label.
                                    dimEntry["fullName"] = selLabel;
                                }

                                if (SketchExtractor.TryReadDimensionSystemValue(dd) is double metersVal)
                                    dimEntry["valueMeters"] = metersVal;

                                // The underlying dimension carries the displayed value, driven state and read-only flag.
                                var dimension = dd.SafeInvokeObject(nameof(IDisplayDimension.GetDimension2), new object[] { 0 });

                                if (dimension != null && dimension.SafeInvokeDouble(nameof(IDimension.Value)) is double displayedValue)
                                    dimEntry["displayValue"] = displayedValue;

                                if (dimension != null)
                                {
                                    if (ComInteropHelpers.SafeInvokeDimensionIsDriven(dimension) is { } isDriven)
                                        dimEntry["isDriven"] = isDriven;
                                    if (dimension.SafeInvokeBool(nameof(IDimension.ReadOnly)) is { } isReadOnly)
                                        dimEntry["isReadOnly"] = isReadOnly;
                                }

                                // The numeric type is kept for sub-type granularity; the name is a coarse category.
                                if (dd.SafeInvokeInt(nameof(IDisplayDimension.GetType)) is { } dimType)
                                {
                                    dimEntry["dimensionType"] = dimType;
                                    dimEntry["dimensionTypeName"] = SketchNameMaps.GetDimensionTypeName(dimType);
                                }

                                var prid = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, dd);
                                if (!string.IsNullOrWhiteSpace(prid)) dimEntry["persistentReferenceId"] = prid;

                                var dimensionInterface = dimension as IDimension;
                                if (dimensionInterface != null)
                                {
                                    int tolType = dimensionInterface.GetToleranceType();
                                    // Tolerance fields are written only for a tolerance type other
                                    // than none; min and max need at least two values.
                                    if (tolType != (int)swTolType_e.swTolNONE)
                                    {
                                        dimEntry["toleranceType"] = tolType;
                                        if (ComReleaseScope.Own(dimensionInterface.GetToleranceValues()) is double[] tolVals && tolVals.Length >= 2)
                                        {
                                            dimEntry["toleranceMin"] = tolVals[0];
                                            dimEntry["toleranceMax"] = tolVals[1];
                                        }
                                    }
                                }

                                // The annotation's position is the dimension text's position.
                                if (dd is IDisplayDimension dispDimCast)
                                {
                                    if (ComReleaseScope.Own(dispDimCast.GetAnnotation()) is IAnnotation ann
                                        && ComReleaseScope.Own(ann.GetPosition()) is double[] posArr
                                        && posArr.Length >= 2)
                                    {
                                        // A two-element position gets z = 0.0, so textPosition
                                        // always has three elements.
                                        dimEntry["textPosition"] = new[] { posArr[0], posArr[1], posArr.Length > 2 ? posArr[2] : 0.0 };
                                    }
                                }

                                dimList.Add(dimEntry);
                            }
                            catch
                            {
                                // per-dimension best-effort; skip and continue
                            }
                        }
                    }
                }
                catch
                {
                    // display dimension enumeration fails; skip
                }

                // Lists append only after their own walk completes.
                if (constraintList.Count > 0)
                {
                    featureNode.Properties["constraints"] = constraintList;
                    featureNode.Properties["constraintCount"] = constraintList.Count;
                }

                if (dimList.Count > 0)
                {
                    featureNode.Properties["dimensions"] = dimList;
                    featureNode.Properties["dimensionCount"] = dimList.Count;
                }
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug(ex, "SketchExtractor: constraint/dimension extraction failed");
            }
        }

        /// <summary>
        /// Reads the whole-sketch constraint status. An unreadable status contributes nothing;
        /// a throwing read leaves the field absent with the exception logged.
        /// </summary>
        public static void ExtractConstraintStatus(FeatureTreeNode featureNode, ISketch sketch)
        {
            try
            {
                if (sketch.SafeInvokeInt(nameof(ISketch.GetConstrainedStatus)) is { } status)
                {
                    featureNode.Properties["constraintStatus"] = status;
                    featureNode.Properties["constraintStatusName"] = SketchNameMaps.GetConstraintStatusName(status);
                }
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug(ex, "SketchExtractor: constraint status extraction failed");
            }
        }
    }

    internal sealed class SketchEllipseGeometryReader : ISketchSegmentGeometryReader
    {
        public void Read(ISketchSegment seg, FeatureTreeNode segNode)
        {
            try
            {
                if (seg is ISketchEllipse sketchEllipse)
                {
                    try
                    {
                        var cp = ComReleaseScope.Own(sketchEllipse.GetCenterPoint2()) as ISketchPoint;
                        if (cp != null) segNode.Properties["centerPoint"] = new[] { cp.X, cp.Y, cp.Z };
                        var mp = ComReleaseScope.Own(sketchEllipse.GetMajorPoint2()) as ISketchPoint;
                        var nr = ComReleaseScope.Own(sketchEllipse.GetMinorPoint2()) as ISketchPoint;
                        // Each radius needs the centre, so an ellipse with no centre point gets no
                        // axis point or radius from this path.
                        if (cp != null && mp != null)
                        {
                            segNode.Properties["majorAxisPoint"] = new[] { mp.X, mp.Y, mp.Z };
                            // Example: centre (0, 0, 0) and major point (0.03, 0.04, 0) give
                            // majorRadius 0.05.
                            segNode.Properties["majorRadius"] = Distance(cp, mp);
                        }

                        if (cp != null && nr != null)
                        {
                            segNode.Properties["minorAxisPoint"] = new[] { nr.X, nr.Y, nr.Z };
                            segNode.Properties["minorRadius"] = Distance(cp, nr);
                        }
                    }
                    catch
                    {
                        // optional ellipse geometry fields; swallow exception
                    }
                }

                // Fallback via the segment's curve when no centre point was read above.
                if (!segNode.Properties.ContainsKey("centerPoint"))
                {
                    try
                    {
                        if (ComReleaseScope.Own(seg.GetCurve()) is object curve)
                        {
                            var params2 = curve.SafeInvokeBool(nameof(Curve.IsEllipse)).GetValueOrDefault()
                                ? curve.SafeInvokeObject(nameof(Curve.GetEllipseParams)) as double[]
                                : null;
                            // At least 11 values are needed: centre (3), major radius (1), major
                            // axis (3), minor radius (1), minor axis (3).
                            if (params2 != null && params2.Length >= 11)
                            {
                                segNode.Properties["centerPoint"] = new[] { params2[0], params2[1], params2[2] };
                                segNode.Properties["majorRadius"] = params2[3];
                                // This path writes axis direction keys majorAxis and minorAxis,
                                // not the axis point keys written above.
                                segNode.Properties["majorAxis"] = new[] { params2[4], params2[5], params2[6] };
                                segNode.Properties["minorRadius"] = params2[7];
                                segNode.Properties["minorAxis"] = new[] { params2[8], params2[9], params2[10] };
                            }
                        }
                    }
                    catch
                    {
                        // ellipse params fallback fields are optional; swallow exception
                    }
                }
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug(ex, "SketchExtractor: ellipse geometry extraction failed");
            }
        }

        private static double Distance(ISketchPoint a, ISketchPoint b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            var dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
