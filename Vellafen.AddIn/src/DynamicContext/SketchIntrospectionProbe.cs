/*
 * Builds a JSON report on one sketch feature, found by persistent ID or else by name, from the
 * SolidWorks API. BuildJson walks the sketch's segments, points, display dimensions and relations
 * in turn, capping each list and flagging truncation. Along the way it folds full-circle radii
 * into a hole-size cap that the dimension rows and guidance strings then reuse. Helper methods
 * test whether non-construction endpoints close into loops, group circles by shared center, and
 * classify dimensions against the cap. Most per-field read failures are swallowed or counted in a
 * ProbeReadTally, and any other exception becomes an error JSON instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Reports a sketch's TRUE segment geometry and driving dimensions straight from the
    /// kernel, so callers do not have to infer coordinates from a render.
    /// </summary>
    internal static class SketchIntrospectionProbe
    {
        // The hole cap is the SMALLEST non-construction full-circle radius × this ratio;
        // without any such circle the fallback radius is used instead.
        private const double HoleToLayoutRadiusRatio = 1.65;
        /// <summary>
        /// Worked example: a smallest non-construction circle of 0.005 m gives a cap of 0.005 ×
        /// 1.65 = 0.00825 m. A sketch with no such circle gets this fallback of 0.035 m instead,
        /// and fullCircles.fallbackUsedForCap reports which case applied.
        /// </summary>
        private const double FallbackMaxHoleRadiusM = 0.035;

        // A closed profile does NOT need its endpoints to be bit-identical: SolidWorks
        // rounds coordinates to its linear resolution, so a contour whose two ends differ
        // by a tiny amount is still closed — it just looks "open" to a bit-exact comparison.
        // A real scaling defect leaves a much larger gap, so 1 µm sits in a wide clean gap.
        private const double EndpointToleranceM = 1e-06; // 1 µm
        // JSON keys for the segment and point lists and the per-segment construction flag.
        private const string SegmentsKey = "segments";
        private const string PointsKey = "points";
        /// <summary>
        /// This key is shared three ways: it names the per-segment JSON field, it labels a tally
        /// miss when the flag can't be read, and it is read back from the circle dictionaries when
        /// grouping concentric circles.
        /// </summary>
        private const string ConstructionFlagKey = "isConstruction";

        // Hard cap on sketch dimensions serialized per call.
        private const int MaxDimensionDetails = 48;
        /// <summary>
        /// Default relation window size handed to SketchRelationWindow.Read together with the input
        /// dictionary; relationCount still counts every relation, whatever the window.
        /// </summary>
        private const int MaxRelationDetails = 120;
        /// <summary>
        /// At most this many entity labels are kept per relation. Blank labels don't use up the
        /// quota, since only non-blank labels are added and counted.
        /// </summary>
        private const int MaxRelationEntityNames = 6;
        /// <summary>
        /// Text passed to SketchFrameReport.Detail naming which result fields are expressed in the
        /// sketch frame.
        /// </summary>
        internal const string SketchCoordinatesInThisResult = "every startMm/endMm/centerMm and every points[] entry above";

        // Coordinates get their own cap; points beyond it are dropped and
        // pointDetailsTruncated reports it.
        internal const int MaxPointDetails = 200;
        /// <summary>
        /// Only the JSON segment list is capped. Segments past the cap are still read, so their
        /// circles still feed the radius lists and concentric groups, and the closure summary walks
        /// the whole raw array.
        /// </summary>
        private const int MaxSegmentDetails = 80;

        /// <summary>
        /// Sentinel used when neither Type2 nor GetType could be read; DimensionPassesHoleCap
        /// treats it the same as the API's own unknown dimension type.
        /// </summary>
        private const int UnknownDisplayType = -999;
        private const int RadialObliqueDimensionType = 14;
        /// <summary>
        /// These two raw type values are matched alongside the enum's radial and diameter members,
        /// both for the isRadialOrDiameterFamily flag and in the hole-cap test.
        /// </summary>
        private const int DiameterObliqueDimensionType = 15;

        /// <summary>
        /// Returns the report as a JSON string. Lookup failures, a non-sketch feature and any
        /// exception during the walk come back as an error object carrying the inputs, never as a
        /// throw. The sections run in a fixed order because the hole cap derived from the circles
        /// must exist before the dimension rows use it. Likewise, relationCount must be final
        /// before the truncation flag and next-page cursor are computed.
        /// </summary>
        internal static string BuildJson(IModelDoc2 doc, string sketchName, string sketchPid,
            IReadOnlyDictionary<string, object>? input = null)
        {
            try
            {
                IFeature? featFinal = null;

                // The persistent ID is tried first. If it resolves to something other than a
                // feature, only the status is logged and the name lookup below gets its turn.
                if (!string.IsNullOrWhiteSpace(sketchPid))
                {
                    var resolved = ComInteropHelpers.TryResolvePersistentReference(doc, sketchPid, out var pidStatus);
                    if (resolved is IFeature fByPid)
                    {
                        featFinal = fByPid;
                    }
                    else
                    {
                        Vellafen.AddIn.Utils.Logger.Info($"[Probe] get_sketch_introspection: PID resolve status={pidStatus}, type={resolved?.GetType().Name ?? "null"}");
                    }
                }

                // Name lookup runs only when the PID path produced nothing, and it uses the
                // trimmed name.
                if (featFinal == null && !string.IsNullOrWhiteSpace(sketchName))
                {
                    featFinal = Vellafen.FeatureEngine.Operations.Shared.SketchEditHelper.FindFeatureByName(doc, sketchName.Trim());
                }

                if (featFinal == null)
                {
                    return JsonSerializer.Serialize(new { error = "Sketch feature not found", sketchName, sketchPid });
                }

                // The feature found may be of any type; only one whose specific feature is an
                // ISketch can be probed.
                if (featFinal.GetSpecificFeature2() is not ISketch sketch)
                {
                    return JsonSerializer.Serialize(new { error = "Feature is not a sketch (GetSpecificFeature2 did not return ISketch)", feature = featFinal.Name ?? "" });
                }

                // The feature's own name takes precedence over the caller's name. The label is
                // also embedded in the no-dimensions guidance text.
                var sketchLabel = featFinal.Name ?? sketchName ?? "";

                var segmentDetails = new List<Dictionary<string, object?>>();
                var fullCircleDetails = new List<Dictionary<string, object?>>();
                var nonConstructionFullCircleRadii = new List<double>();
                var constructionFullCircleRadii = new List<double>();
                // Collects fields that could not be read; it surfaces as readWarning only when
                // something was missed.
                var tally = new ProbeReadTally();

                // A null array means the segment list itself was unreadable. segmentCount is then
                // null, so the segmentCount key is omitted and the contour summary reports
                // readable=false.
                var segs = ComArrayRead.OrUnreadable(sketch.GetSketchSegments, SegmentsKey, tally);
                var segmentCount = segs?.Length;
                var segmentHitCap = false;

                if (segs != null)
                {
                    // The recorded index is the raw array position. Entries that are not
                    // ISketchSegment therefore leave gaps rather than shifting later indices.
                    for (var i = 0; i < segs.Length; i++)
                    {
                        if (segs[i] is not ISketchSegment seg)
                        {
                            continue;
                        }

                        // -1 marks an unreadable type. It maps to the name "Other(-1)" and never
                        // matches the line or arc branches.
                        var st = ComInteropHelpers.SafeInvokeInt(seg, "GetType") ?? -1;
                        var detail = new Dictionary<string, object?>
                        {
                            ["index"] = i,
                            ["segmentType"] = st,
                            ["segmentTypeName"] = SketchSegmentTypeName(st),
                        };

                        // A null flag leaves isConstruction out of the row. It also keeps a circle
                        // out of the radius lists and the concentric groups below.
                        var construction = ConstructionGeometryOf(seg, tally);
                        if (construction.HasValue)
                        {
                            detail[ConstructionFlagKey] = construction.Value;
                        }

                        var entityName = ComInteropHelpers.SafeInvokeObject(seg, "GetName") as string ?? "";

                        if (!string.IsNullOrWhiteSpace(entityName))
                        {
                            detail["entityName"] = entityName;
                        }

                        // PID per segment, same resolution ladder as model entities.
                        var segPid = ComInteropHelpers.TryGetPersistentReferenceId(doc, seg);

                        // A blank PID is left out of the row rather than written as an empty
                        // string.
                        if (!string.IsNullOrWhiteSpace(segPid))
                        {
                            detail["pid"] = segPid;
                        }

                        // Line endpoints are written only when both points come back as
                        // ISketchPoint. Any failure just leaves the row without startMm/endMm.
                        if (st == (int)swSketchSegments_e.swSketchLINE && seg is ISketchLine ln)
                        {
                            try
                            {
                                if (ln.GetStartPoint2() is ISketchPoint sp && ln.GetEndPoint2() is ISketchPoint ep)
                                {
                                    detail["startMm"] = new[]
                                    {
                                        UnitConvert.MetersToMm(sp.X), UnitConvert.MetersToMm(sp.Y), UnitConvert.MetersToMm(sp.Z),
                                    };
                                    detail["endMm"] = new[]
                                    {
                                        UnitConvert.MetersToMm(ep.X), UnitConvert.MetersToMm(ep.Y), UnitConvert.MetersToMm(ep.Z),
                                    };
                                }
                            }
                            catch
                            {
                                // ignore line enrichment failures
                            }
                        }

                        // For arcs, the radius and full-circle flag are read late-bound first,
                        // with typed calls as fallbacks, so one failing call doesn't lose the
                        // whole arc.
                        if (st == (int)swSketchSegments_e.swSketchARC)
                        {
                            var arc = seg as ISketchArc;
                            double? r = null;
                            var isCircle = 0;

                            if (arc != null)
                            {
                                try
                                {
                                    r = ComInteropHelpers.SafeInvokeDouble(arc, "GetRadius");
                                    // When the late-bound IsCircle yields nothing, the typed call
                                    // is used. If that throws, the catch below retries the radius
                                    // on the segment and isCircle stays 0.
                                    var circ = ComInteropHelpers.SafeInvokeInt(arc, "IsCircle");

                                    if (circ.HasValue)
                                    {
                                        isCircle = circ.Value;
                                    }
                                    else
                                    {
                                        isCircle = arc.IsCircle();
                                    }
                                }
                                catch
                                {
                                    r = ComInteropHelpers.SafeInvokeDouble(seg, "GetRadius");
                                }
                            }
                            else
                            {
                                r = ComInteropHelpers.SafeInvokeDouble(seg, "GetRadius");
                            }

                            // The pattern rejects both a null and a non-positive radius, so a zero
                            // radius writes no radius fields and cannot enter the cap.
                            if (r is > 0)
                            {
                                detail["radiusMeters"] = r.Value;
                                detail["radiusMm"] = UnitConvert.MetersToMm(r.Value);
                            }

                            // Always present on arc rows; an unreadable flag reports false.
                            detail["isFullCircle"] = isCircle != 0;

                            if (arc != null)
                            {
                                try
                                {
                                    if (arc.GetCenterPoint2() is ISketchPoint cp)
                                    {
                                        // The center is also kept in metres because
                                        // BuildConcentricCircleGroups builds its grouping keys
                                        // from these raw values.
                                        detail["centerMeters"] = new[] { cp.X, cp.Y, cp.Z };
                                        detail["centerMm"] = new[]
                                        {
                                            UnitConvert.MetersToMm(cp.X), UnitConvert.MetersToMm(cp.Y), UnitConvert.MetersToMm(cp.Z),
                                        };
                                    }
                                }
                                catch
                                {
                                    // ignore arc center enrichment failures
                                }
                            }

                            // A circle becomes a group candidate only with a positive radius and a
                            // known construction flag. That flag also decides whether it goes into
                            // the construction or non-construction radius list.
                            if (isCircle != 0 && r is > 0 && construction.HasValue)
                            {
                                if (construction.Value)
                                {
                                    constructionFullCircleRadii.Add(r.Value);
                                }
                                else
                                {
                                    nonConstructionFullCircleRadii.Add(r.Value);
                                }

                                // The group candidate is a shallow copy of the row, so keys added
                                // later to either dictionary don't appear in the other.
                                var forGroup = new Dictionary<string, object?>(detail);
                                fullCircleDetails.Add(forGroup);
                            }
                        }

                        // Rows past the cap are dropped from the JSON, but the segment was already
                        // processed above.
                        if (segmentDetails.Count < MaxSegmentDetails)
                        {
                            segmentDetails.Add(detail);
                        }
                        else
                        {
                            segmentHitCap = true;
                        }
                    }
                }

                // Sorting makes index 0 the smallest radius and the last index the largest.
                nonConstructionFullCircleRadii.Sort();
                constructionFullCircleRadii.Sort();

                // -1 stands for "no non-construction circle". It disables the radius-based
                // guidance and the min/max summary fields.
                var rMinNonCon = nonConstructionFullCircleRadii.Count > 0 ? nonConstructionFullCircleRadii[0] : -1d;
                var rMaxNonCon = nonConstructionFullCircleRadii.Count > 0 ? nonConstructionFullCircleRadii[^1] : -1d;
                // Worked example: non-construction radii 0.004, 0.006 and 0.02 m give rMin 0.004,
                // rMax 0.02 and a cap of 0.004 × 1.65 = 0.0066 m. With no such circles, the cap is
                // 0.035 m.
                var maxHoleRadiusM = rMinNonCon > 0 ? rMinNonCon * HoleToLayoutRadiusRatio : FallbackMaxHoleRadiusM;

                // Groups come only from full circles with a readable construction flag and
                // positive radius, not from every segment row.
                var concentricGroups = BuildConcentricCircleGroups(fullCircleDetails);

                var pointDetails = new List<Dictionary<string, object?>>();
                // Points are read the same way as segments: a null array omits pointCount and
                // leaves the points list empty.
                var rawPts = ComArrayRead.OrUnreadable(sketch.GetSketchPoints2, PointsKey, tally);
                var pointCount = rawPts?.Length;
                if (rawPts != null)
                {
                    // The loop stops once the cap is reached, so later points are never read. The
                    // truncation flag compares the raw count against the cap instead.
                    for (var pi = 0; pi < rawPts.Length && pointDetails.Count < MaxPointDetails; pi++)
                    {
                        if (rawPts[pi] is not ISketchPoint sp)
                        {
                            continue;
                        }

                        // Skipped non-point entries leave gaps in index rather than renumbering,
                        // so the index always matches the raw array position.
                        var row = new Dictionary<string, object?>
                        {
                            ["index"] = pi,
                            ["xMm"] = UnitConvert.MetersToMm(sp.X),
                            ["yMm"] = UnitConvert.MetersToMm(sp.Y),
                            ["zMm"] = UnitConvert.MetersToMm(sp.Z),
                        };

                        var ptName = ComInteropHelpers.SafeInvokeObject(sp, "GetName") as string ?? "";

                        if (!string.IsNullOrWhiteSpace(ptName))
                        {
                            row["entityName"] = ptName;
                        }

                        // Same PID ladder as the segments: an unresolved PID is omitted
                        // so callers know to resolve by index.
                        var pid = ComInteropHelpers.TryGetPersistentReferenceId(doc, sp);

                        if (!string.IsNullOrWhiteSpace(pid))
                        {
                            row["pid"] = pid;
                        }

                        pointDetails.Add(row);
                    }
                }

                var dims = new List<Dictionary<string, object?>>();
                var dimTruncated = false;

                try
                {
                    // Display dimensions form a chain on the feature: take the first, then ask for
                    // the next from the current one.
                    var dd = featFinal.GetFirstDisplayDimension() as IDisplayDimension;

                    // The cap ends the walk early. If the chain still has a next dimension at that
                    // point, dd stays non-null and marks the list as truncated.
                    while (dd != null && dims.Count < MaxDimensionDetails)
                    {
                        var row = new Dictionary<string, object?>();
                        var nm = ComInteropHelpers.SafeInvokeObject(dd, "GetNameForSelection") as string;

                        if (!string.IsNullOrWhiteSpace(nm))
                        {
                            row["name"] = nm;
                        }

                        // valMeters may be null; in that case passesHolePatternRadiusCap is not
                        // written for this row.
                        var valMeters = SketchExtractor.TryReadDimensionSystemValue(dd);
                        var type2 = ComInteropHelpers.SafeInvokeInt(dd, "Type2");
                        var getType = ComInteropHelpers.SafeInvokeInt(dd, "GetType");
                        var dimension = ComInteropHelpers.SafeInvokeObject(
                            dd,
                            "GetDimension2",
                            0) as IDimension;
                        // Classification uses Type2 and falls back to GetType only when Type2
                        // could not be read. DimensionPassesHoleCap applies the same preference.
                        var dimKind = DimensionKindReader.Classify(dimension,
                            type2 ?? getType);
                        DimensionValueProjection.Project(row, dimKind, valMeters);

                        if (type2 is not null)
                        {
                            row["type2"] = type2.Value;
                        }

                        if (getType is not null)
                        {
                            row["getType"] = getType.Value;
                        }

                        // The family flag is set if either type reading is radial or diameter,
                        // even if the two readings disagree.
                        var radialLike = IsRadialOrDiameterDimensionType(type2) || IsRadialOrDiameterDimensionType(getType);

                        row["isRadialOrDiameterFamily"] = radialLike;

                        // maxHoleRadiusM is always positive here (1.65 × a positive radius, or the
                        // fallback), so writing the field depends on valMeters.
                        if (valMeters is not null && maxHoleRadiusM > 0)
                        {
                            row["passesHolePatternRadiusCap"] = DimensionPassesHoleCap(type2, getType, valMeters.Value, maxHoleRadiusM);
                        }

                        dims.Add(row);
                        dd = featFinal.GetNextDisplayDimension(dd) as IDisplayDimension;
                    }

                    dimTruncated = dd != null;
                }
                catch
                {
                    // ignore dimension enumeration failures
                }

                // get_relations: SW-truth relation facts — one round trip so the agent stops
                // re-deriving coincidence/collinearity from geometry.
                var relations = new List<Dictionary<string, object?>>();
                // Every relation is counted; only those inside the requested window are published.
                var relWindow = SketchRelationWindow.Read(input, MaxRelationDetails);
                // Counts every ISketchRelation seen, including those outside the window. The
                // truncation flag and the next cursor are based on this total.
                var relationCount = 0;
                // 0 is reported when GetConstrainedStatus throws; its name comes from
                // MapConstrainedStatusName either way.
                var relationStatus = 0;

                try
                {
                    relationStatus = sketch.GetConstrainedStatus();
                }
                catch
                {
                    /* ignore */
                }

                try
                {
                    // A null relation manager makes the null-conditional yield null, the object[]
                    // pattern fails, and the relation list stays empty.
                    if (((ISketchRelationManager)sketch.RelationManager)?.GetRelations((int)swSketchRelationFilterType_e.swAll) is object[] relRows)
                    {
                        for (var ri = 0; ri < relRows.Length; ri++)
                        {
                            if (relRows[ri] is not ISketchRelation rel)
                            {
                                continue;
                            }

                            // The index is taken before the window test, so published indices
                            // reflect overall position. relationsTruncated is true whenever fewer
                            // rows were kept than relations exist.
                            var relationIndex = relationCount++;
                            if (!relWindow.Publishes(relationIndex))
                            {
                                continue;
                            }

                            // -1 when the type can't be read; it still goes through
                            // MapConstraintTypeName.
                            var relType = -1;
                            try
                            {
                                relType = rel.GetRelationType();
                            }
                            catch
                            {
                                /* ignore */
                            }

                            var relRow = new Dictionary<string, object?>
                            {
                                ["index"] = relationIndex,
                                ["relationType"] = relType,
                                ["relationTypeName"] = SketchReferenceIntegrity.MapConstraintTypeName(relType),
                            };
                            // entityCount and suppressed are each optional: a throwing member just
                            // leaves its key out.
                            try
                            {
                                relRow["entityCount"] = rel.GetEntitiesCount();
                            }
                            catch
                            {
                                /* ignore */
                            }

                            try
                            {
                                relRow["suppressed"] = rel.Suppressed;
                            }
                            catch
                            {
                                /* ignore */
                            }

                            try
                            {
                                // Labels come from SketchRelationEntityLabel.Describe. Blank
                                // labels are dropped, and the entities list is omitted if none
                                // remain.
                                if (ComInteropHelpers.SafeInvokeObject(rel, "GetEntities") is object[] entityRefs &&
                                    entityRefs.Length > 0)
                                {
                                    var names = new List<string>();

                                    foreach (var entityRef in entityRefs)
                                    {
                                        if (names.Count >= MaxRelationEntityNames)
                                        {
                                            break;
                                        }

                                        var label = SketchRelationEntityLabel.Describe(entityRef);
                                        if (!string.IsNullOrWhiteSpace(label))
                                        {
                                            names.Add(label);
                                        }
                                    }

                                    if (names.Count > 0)
                                    {
                                        relRow["entities"] = names;
                                    }
                                }
                            }
                            catch
                            {
                                /* ignore */
                            }

                            relations.Add(relRow);
                        }
                    }
                }
                catch
                {
                    /* ignore */
                }

                // Guidance strings are chosen from the figures gathered above; each condition adds
                // at most one entry.
                var loose = new List<string>();
                if (rMinNonCon > 0)
                {
                    loose.Add(
                        $"Smallest non-construction full-circle radius ≈ {rMinNonCon:F6} m; typical Vellafen hole cap uses max radius ≈ {maxHoleRadiusM:F6} m (min×{HoleToLayoutRadiusRatio}). Prefer scaling only dimensions/segments at or below that cap; larger circles are often outer profile or pitch references.");
                }

                // Needs at least two distinct non-construction radii, since the maximum must
                // exceed the minimum.
                if (rMaxNonCon > rMinNonCon && rMinNonCon > 0)
                {
                    loose.Add(
                        $"Largest non-construction full-circle radius ≈ {rMaxNonCon:F6} m — often the outer boundary; skip scaling unless the user targets it explicitly.");
                }

                if (concentricGroups.Count > 0)
                {
                    loose.Add("concentricCircleGroups lists circles sharing a center; within a group, the largest radius is often layout; smaller radii are often holes.");
                }

                // Added whenever the dimension list is empty, including when enumeration threw
                // before any row was added.
                if (dims.Count == 0)
                {
                    loose.Add($"No driving dimensions on this sketch — set_dimension has nothing to change and re-authoring the geometry is the wrong move. For an in-plane profile size, ADD a driving dimension with sketch_set_dimension(sketchName='{sketchLabel}', valueMm=..., orientation='horizontal'=this sketch's X extent | 'vertical'=its Y extent — pick from the segments listed above). The extrude THICKNESS/DEPTH is NOT a sketch dimension: it lives on the extrude feature, so set it via get_feature_dimensions on the Boss-Extrude then set_dimension, not here.");
                }

                // Segment and point truncation flags compare the raw array length with the cap.
                // relationsTruncated compares published rows with the total relation count.
                var result = new Dictionary<string, object?>
                {
                    // sketchName == sketch != the feature being edited;
                    // carry the feature identity so consumers cannot conflate them.
                    ["sketchFeatureName"] = sketchLabel,
                    ["segmentDetailsTruncated"] = segmentHitCap || (segmentCount is not null && segmentCount.Value > MaxSegmentDetails),
                    ["pointDetailsTruncated"] = pointCount is not null && pointCount.Value > MaxPointDetails,
                    ["segments"] = segmentDetails,
                    ["contour"] = BuildClosureSummary(segs),
                    // The point index is the cross-tool handle — pass it back as entityIndex
                    // to point-anchored ops.
                    ["points"] = pointDetails,
                    ["dimensions"] = dims,
                    ["dimensionDetailsTruncated"] = dimTruncated,
                    ["fullCircles"] = BuildFullCircleSummary(
                        nonConstructionFullCircleRadii,
                        constructionFullCircleRadii,
                        rMinNonCon,
                        rMaxNonCon,
                        maxHoleRadiusM),
                    ["concentricCircleGroups"] = concentricGroups,
                    ["constrainedStatus"] = relationStatus,
                    ["constrainedStatusName"] = SketchReferenceIntegrity.MapConstrainedStatusName(relationStatus),
                    ["relations"] = relations,
                    ["relationCount"] = relationCount,
                    ["relationsTruncated"] = relations.Count < relationCount,
                    ["agentGuidance"] = loose,
                };

                // Window echo + cursor — omitted at 0 / nothing left.
                if (relWindow.From > 0)
                {
                    // Echoed only for a non-zero window start.
                    result["relationsFrom"] = relWindow.From;
                }

                // NextFrom yields a value only while relations remain past the window; with none
                // left, the cursor key is absent.
                if (relWindow.NextFrom(relationCount) is { } relNext)
                {
                    result["relationsNextFrom"] = relNext;
                }

                // Raw counts are emitted whenever the segment/point arrays were readable.
                if (segmentCount is not null)
                {
                    result["segmentCount"] = segmentCount.Value;
                }

                if (pointCount is not null)
                {
                    result["pointCount"] = pointCount.Value;
                }

                // Warning returns null when nothing was missed, and the key is then left out.
                var readWarning = tally.Warning("this sketch");

                if (readWarning is not null)
                {
                    result["readWarning"] = readWarning;
                }

                // The sketch's placement plane (a sketch lives on exactly one).
                if (SketchPlaneReader.Read(sketch, doc) is { } planeInfo)
                {
                    // Added only when the plane can be read.
                    result["sketchPlane"] = planeInfo;
                }

                // Segment/point coordinates above are sketch-local mm; the frame lets an
                // agent place them in model space.
                AppendSketchFrame(result, sketch);

                Vellafen.AddIn.Utils.Logger.Info($"[Probe] get_sketch_introspection: sketch={sketchLabel}, segments={segmentCount}, points={pointCount}, dims={dims.Count}");
                return JsonSerializer.Serialize(result);
            }
            catch (Exception ex)
            {
                // Any exception not caught by the inner per-field guards is logged with the
                // exception and returned as an error object.
                Vellafen.AddIn.Utils.Logger.Error($"[Probe] get_sketch_introspection failed: {ex.Message}", ex);
                return JsonSerializer.Serialize(new { error = ex.Message, sketchName, sketchPid });
            }
        }

        /// <summary>
        /// Adds the "what frame are these numbers in" companion for a sketch's own X/Y coordinates.
        /// </summary>
        internal static void AppendSketchFrame(Dictionary<string, object?> result, ISketch sketch)
        {
            // The frame label is written before the report, so it is present even when the
            // sketch-to-model transform can't be read.
            result["frame"] = "sketch";

            // A null transform yields a null frame. The read status from the out parameter still
            // goes into the report, so it can say whether the transform was read.
            var sketchToModel = SketchDatum.TryReadSketchToModel(sketch, out var sketchToModelRead);
            var sketchFrame = sketchToModel is null
                ? null
                : (SketchDatum.Frame?)SketchDatum.FrameFromSketchToModel(sketchToModel);
            var report = SketchFrameReport.Detail(
                sketchFrame,
                sketchToModelRead,
                SketchCoordinatesInThisResult);
            // The field name comes from the report itself, so SketchFrameReport decides which key
            // is written.
            result[report.Key] = report.Value;
        }

        /// <summary>The segment's construction flag, or null when it cannot be read.</summary>
        private static bool? ConstructionGeometryOf(ISketchSegment segment, ProbeReadTally tally)
        {
            // A throwing property is recorded in the tally under the isConstruction key and
            // returns null, which callers treat as unknown.
            try
            {
                return segment.ConstructionGeometry;
            }
            catch (Exception ex)
            {
                tally.Miss(ConstructionFlagKey, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tests whether the non-construction segments' real endpoints form closed loops and
        /// reports every open end.
        /// </summary>
        private static Dictionary<string, object?> BuildClosureSummary(object[]? segs)
        {
            // Each non-construction segment with readable endpoints either closes on itself or
            // feeds a pool. A self-closing segment (both ends within 1 µm, as a full circle does)
            // counts as a loop. Any other segment adds both endpoints to a pool that
            // LooseEndpoints pairs up. Worked example: a rectangle of four lines puts eight
            // endpoints in the pool, the shared corners pair off, no ends are left open, and
            // closed is true.
            var summary = new Dictionary<string, object?>();

            if (segs == null)
            {
                summary["readable"] = false;
                return summary;
            }

            var loose = new List<double[]>();
            var closedLoops = 0;
            var unreadableSegments = 0;

            foreach (var o in segs)
            {
                if (o is not ISketchSegment seg)
                {
                    continue;
                }

                // This reads the flag directly rather than through ConstructionGeometryOf, so
                // nothing here is recorded in the tally.
                if (seg.ConstructionGeometry)
                {
                    continue; // construction geometry does not bound the profile.
                }

                // Endpoints are fetched late-bound on the segment itself. If either isn't an
                // ISketchPoint, the segment counts as unreadable and stays out of the pairing.
                if (ComInteropHelpers.SafeInvokeObject(seg, "GetStartPoint2") is not ISketchPoint spt ||
                    ComInteropHelpers.SafeInvokeObject(seg, "GetEndPoint2") is not ISketchPoint ept)
                {
                    unreadableSegments++;
                    continue;
                }

                double[] a, b;

                try
                {
                    a = new[] { spt.X, spt.Y, spt.Z };
                    b = new[] { ept.X, ept.Y, ept.Z };
                }
                catch
                {
                    unreadableSegments++;
                    continue;
                }

                // A self-closing segment is counted as a loop, and its endpoints never enter the
                // pool.
                if (Distance(a, b) <= EndpointToleranceM)
                {
                    closedLoops++;
                    continue;
                }

                loose.Add(a);
                loose.Add(b);
            }

            var openEnds = LooseEndpoints(loose);

            summary["readable"] = true;
            summary["unreadableSegments"] = unreadableSegments;
            summary["closedLoops"] = closedLoops;
            summary["openEndCount"] = openEnds.Count;
            // closed requires three things: every segment was readable, no end is left unpaired,
            // and at least one loop or pooled endpoint exists. A sketch with only construction
            // geometry therefore reports false.
            summary["closed"] = unreadableSegments == 0 && openEnds.Count == 0 && (closedLoops > 0 || loose.Count > 0);
            summary["gaps"] = DescribeGaps(openEnds);
            return summary;
        }

        /// <summary>Endpoints in <paramref name="endpoints"/> with no partner within <see cref="EndpointToleranceM"/>.</summary>
        internal static List<double[]> LooseEndpoints(List<double[]> endpoints)
        {
            // Greedy pairing: each unmatched endpoint takes the first later unmatched endpoint
            // within tolerance, and both are marked. Worked example: three endpoints meeting at
            // one spot pair the first two and leave the third loose, so a T-junction shows up as
            // an open end. The nested loop is quadratic in the endpoint count.
            var matched = new bool[endpoints.Count];

            for (var i = 0; i < endpoints.Count; i++)
            {
                if (matched[i])
                {
                    continue;
                }

                for (var j = i + 1; j < endpoints.Count; j++)
                {
                    if (matched[j] || Distance(endpoints[i], endpoints[j]) > EndpointToleranceM)
                    {
                        continue;
                    }

                    matched[i] = true;
                    matched[j] = true;
                    break;
                }
            }

            var loose = new List<double[]>();

            for (var i = 0; i < endpoints.Count; i++)
            {
                if (!matched[i])
                {
                    loose.Add(endpoints[i]);
                }
            }

            return loose;
        }

        /// <summary>
        /// Reports each loose endpoint's X/Y in mm with the distance to the nearest other loose
        /// endpoint. With only one loose end, the distance is -1 because no other end exists. Z is
        /// not output but still counts in the distance.
        /// </summary>
        internal static List<Dictionary<string, object?>> DescribeGaps(List<double[]> loose)
        {
            var result = new List<Dictionary<string, object?>>();

            for (var i = 0; i < loose.Count; i++)
            {
                var nearestOtherM = double.PositiveInfinity;

                for (var j = 0; j < loose.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    var d = Distance(loose[i], loose[j]);

                    if (d < nearestOtherM)
                    {
                        nearestOtherM = d;
                    }
                }

                result.Add(new Dictionary<string, object?>
                {
                    ["atXmm"] = UnitConvert.MetersToMm(loose[i][0]),
                    ["atYmm"] = UnitConvert.MetersToMm(loose[i][1]),
                    ["nearestOpenEndMm"] = double.IsInfinity(nearestOtherM)
                        ? -1
                        : UnitConvert.MetersToMm(nearestOtherM),
                });
            }

            return result;
        }

        /// <summary>
        /// Straight-line distance in metres over three coordinates; both arrays must hold at least
        /// three entries.
        /// </summary>
        private static double Distance(double[] a, double[] b)
        {
            var dx = a[0] - b[0];
            var dy = a[1] - b[1];
            var dz = a[2] - b[2];
            return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }

        /// <summary>
        /// Names four segment types; anything else, including the -1 unread marker, becomes
        /// Other(n).
        /// </summary>
        private static string SketchSegmentTypeName(int st) => st switch
        {
            (int)swSketchSegments_e.swSketchLINE => "Line",
            (int)swSketchSegments_e.swSketchARC => "Arc",
            (int)swSketchSegments_e.swSketchSPLINE => "Spline",
            (int)swSketchSegments_e.swSketchELLIPSE => "Ellipse",
            _ => $"Other({st})",
        };

        private static bool IsRadialOrDiameterDimensionType(int? t) => t switch
        {
            (int)swDimensionType_e.swRadialDimension or (int)swDimensionType_e.swDiameterDimension
                or RadialObliqueDimensionType or DiameterObliqueDimensionType => true,
            _ => false,
        };

        /// <summary>
        /// Decides whether a dimension value fits under the hole cap, judged by its display type.
        /// Worked example with a cap of 0.00825 m: a diameter of 0.016 m passes against 2 × 0.00825
        /// = 0.0165 m. A radius of 0.009 m fails, and an angular dimension always fails.
        /// </summary>
        internal static bool DimensionPassesHoleCap(int? type2, int? getType, double curMeters, double maxHoleRadiusM)
        {
            // Type2 is preferred over GetType; with neither available, the sentinel is used.
            var t = type2 ?? getType ?? UnknownDisplayType;
            var dimKind = DimensionKindReader.FromDisplayType(t);

            // Angles are in radians and must never pass the hole cap.
            if (dimKind == DimensionKind.Angular)
            {
                return false;
            }

            if (t is (int)swDimensionType_e.swDiameterDimension or DiameterObliqueDimensionType)
            {
                // Diameters are compared with twice the radius cap. The 1e-12 slack lets a value
                // exactly at the cap survive floating rounding.
                return curMeters <= (maxHoleRadiusM * 2d) + 1e-12;
            }

            if (t is (int)swDimensionType_e.swRadialDimension or RadialObliqueDimensionType)
            {
                return curMeters <= maxHoleRadiusM + 1e-12;
            }

            // Any other known type passes regardless of size; only an unknown type is held to the
            // diameter bound of twice the cap.
            return (t != UnknownDisplayType && t != (int)swDimensionType_e.swDimensionTypeUnknown) ||
                   curMeters <= (maxHoleRadiusM * 2d) + 1e-12;
        }

        private static Dictionary<string, object?> BuildFullCircleSummary(
            List<double> nonConstructionFullCircleRadii,
            List<double> constructionFullCircleRadii,
            double rMinNonCon,
            double rMaxNonCon,
            double maxHoleRadiusM)
        {
            // fallbackUsedForCap is true exactly when no non-construction circle existed, since
            // rMinNonCon is then -1. The min and max fields are written only when positive.
            var fc = new Dictionary<string, object?>
            {
                ["nonConstructionCount"] = nonConstructionFullCircleRadii.Count,
                ["constructionCount"] = constructionFullCircleRadii.Count,
                ["suggestedMaxHoleRadiusMeters"] = maxHoleRadiusM,
                ["holeToLayoutRatio"] = HoleToLayoutRadiusRatio,
                ["fallbackUsedForCap"] = rMinNonCon <= 0,
            };
            if (rMinNonCon > 0)
            {
                fc["minNonConstructionRadiusMeters"] = rMinNonCon;
            }

            if (rMaxNonCon > 0)
            {
                fc["maxNonConstructionRadiusMeters"] = rMaxNonCon;
            }

            return fc;
        }

        /// <summary>
        /// Circles are grouped by a string key of their center in metres at 12 significant digits.
        /// Centers that format identically share a group; any others, however close, do not.
        /// </summary>
        private static List<Dictionary<string, object?>> BuildConcentricCircleGroups(
            List<Dictionary<string, object?>> segmentDetails)
        {
            var byCenter = new Dictionary<string, List<(double Meters, bool Construction, int Idx)>>(StringComparer.Ordinal);

            foreach (var seg in segmentDetails)
            {
                // Rows lacking a true full-circle flag, a positive radius or a three-value metre
                // center are skipped.
                if (!seg.TryGetValue("isFullCircle", out var fcObj) || fcObj is not true)
                {
                    continue;
                }

                if (!seg.TryGetValue("radiusMeters", out var rObj) || rObj is not double rv || rv <= 0)
                {
                    continue;
                }

                if (!seg.TryGetValue("centerMeters", out var cObj) || cObj is not double[] c || c.Length < 3)
                {
                    continue;
                }

                var key = $"{c[0]:G12}|{c[1]:G12}|{c[2]:G12}";

                var construct = seg.TryGetValue(ConstructionFlagKey, out var cfObj) && cfObj is bool b && b;

                // -1 if the row carries no integer index.
                var idx = seg.TryGetValue("index", out var ixObj) && ixObj is int i ? i : -1;

                if (!byCenter.TryGetValue(key, out var list))
                {
                    list = new List<(double, bool, int)>();
                    byCenter[key] = list;
                }

                list.Add((rv, construct, idx));
            }

            var concentricGroups = new List<Dictionary<string, object?>>();

            foreach (var kv in byCenter)
            {
                // A center holding a single circle does not form a group.
                if (kv.Value.Count < 2)
                {
                    continue;
                }

                // Sorting ascending keeps radii and indices aligned, with the smallest first and
                // the largest last.
                kv.Value.Sort((a, b) => a.Meters.CompareTo(b.Meters));

                concentricGroups.Add(new Dictionary<string, object?>
                {
                    ["centerKey"] = kv.Key,
                    ["radiiMetersAscending"] = kv.Value.Select(x => x.Meters).ToList(),
                    ["indices"] = kv.Value.Select(x => x.Idx).ToList(),
                    ["largestRadiusMeters"] = kv.Value[^1].Meters,
                    ["smallestRadiusMeters"] = kv.Value[0].Meters,
                });
            }

            return concentricGroups;
        }
    }
}
