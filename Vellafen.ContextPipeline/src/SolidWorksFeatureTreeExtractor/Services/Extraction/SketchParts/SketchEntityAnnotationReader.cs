/*
 * Adds derived facts to a sketch entity's tree node. ExtractEntityRelationships attaches the
 * relations from a SketchRelationIndex that involve the entity, matched by the entity object and
 * its persistent id. ExtractEntityAdditionalProperties mostly works from values already stored in
 * the node's Properties (startPoint/endPoint for lines, startAngle/endAngle for arcs), so it must
 * run after those keys are written; SketchEntityNodeBuilder calls it last for each segment. Read
 * failures are swallowed, and the outer handler only logs at debug level, so a bad entity never
 * stops the sketch walk.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts;

internal static class SketchEntityAnnotationReader
{
    public static void ExtractEntityRelationships(
        FeatureTreeNode entityNode,
        object entity,
        string? entityPersistentId,
        SketchRelationIndex relations)
    {
        var involved = relations.RelationsInvolving(entity, entityPersistentId);
        // With no matching relations the node gets neither key, so readers must treat a missing
        // "relationships" as zero rather than expect an empty list.
        if (involved.Count == 0)
        {
            return;
        }

        entityNode.Properties["relationships"] = involved;
        entityNode.Properties["relationshipCount"] = involved.Count;
    }

    public static void ExtractEntityAdditionalProperties(
        FeatureTreeNode entityNode,
        ISketchSegment seg,
        int segmentType)
    {
        try
        {
            // Lines get two independent results: a 2D angle and orientation from the stored
            // startPoint/endPoint arrays, and a 3D unit direction from fresh reads of the line's
            // own sketch points.
            if (segmentType == (int)swSketchSegments_e.swSketchLINE)
            {
                try
                {
                    var line = seg as ISketchLine;
                    if (line != null)
                    {
                        if (entityNode.Properties.ContainsKey("startPoint") &&
                            entityNode.Properties.ContainsKey("endPoint"))
                        {
                            var startPoint = entityNode.Properties["startPoint"] as double[];
                            var endPoint = entityNode.Properties["endPoint"] as double[];
                            if (startPoint != null && endPoint != null &&
                                startPoint.Length >= 2 && endPoint.Length >= 2)
                            {
                                var deltaX = endPoint[0] - startPoint[0];
                                var deltaY = endPoint[1] - startPoint[1];
                                // Zero-length lines are skipped because Atan2(0, 0) returns 0 and
                                // would label a degenerate line Horizontal.
                                if (System.Math.Abs(deltaX) > 1e-10 || System.Math.Abs(deltaY) > 1e-10)
                                {
                                    // Atan2 gives an angle in -π..π measured from +X; for example
                                    // start (0,0) and end (1,1) give deltaX 1 and deltaY 1, so
                                    // 0.785 rad, 45°, which falls through to Angled.
                                    var angle = System.Math.Atan2(deltaY, deltaX);
                                    entityNode.Properties["angleRadians"] = angle;
                                    entityNode.Properties["angleDegrees"] = UnitConvert.RadiansToDegrees(angle);

                                    // Horizontal covers both drawing directions: 0 for
                                    // left-to-right and ±π for right-to-left, each within 1e-6
                                    // rad.
                                    if (System.Math.Abs(angle) < 1e-6 ||
                                        System.Math.Abs(angle - System.Math.PI) < 1e-6 ||
                                        System.Math.Abs(angle + System.Math.PI) < 1e-6)
                                    {
                                        entityNode.Properties["orientation"] = "Horizontal";
                                    }
                                    else if (System.Math.Abs(angle - System.Math.PI / 2) < 1e-6 ||
                                             System.Math.Abs(angle + System.Math.PI / 2) < 1e-6)
                                    {
                                        // Vertical matches +π/2 (drawn upward) or -π/2 (drawn
                                        // downward).
                                        entityNode.Properties["orientation"] = "Vertical";
                                    }
                                    else
                                    {
                                        entityNode.Properties["orientation"] = "Angled";
                                    }
                                }
                            }
                        }

                        // A separate try keeps the angle and orientation already written when the
                        // point reads fail.
                        try
                        {
                            var startPointObj = ComReleaseScope.Own(line.GetStartPoint2());
                            var endPointObj = ComReleaseScope.Own(line.GetEndPoint2());
                            if (startPointObj != null && endPointObj != null)
                            {
                                var startCoords = ComInteropHelpers.TryGetSketchPointCoordinates(startPointObj);
                                var endCoords = ComInteropHelpers.TryGetSketchPointCoordinates(endPointObj);
                                if (startCoords != null && endCoords != null &&
                                    startCoords.Length >= 3 && endCoords.Length >= 3)
                                {
                                    var dirX = endCoords[0] - startCoords[0];
                                    var dirY = endCoords[1] - startCoords[1];
                                    var dirZ = endCoords[2] - startCoords[2];
                                    // The span is normalised to unit length; for example start
                                    // (0,0,0) and end (3,4,0) give mag 5 and direction (0.6, 0.8,
                                    // 0). The 1e-10 floor avoids dividing by zero, and this write
                                    // replaces any "direction" a geometry reader set earlier.
                                    var mag = System.Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
                                    if (mag > 1e-10)
                                        entityNode.Properties["direction"] = new[] { dirX / mag, dirY / mag, dirZ / mag };
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            if (segmentType == (int)swSketchSegments_e.swSketchARC)
            {
                try
                {
                    if (entityNode.Properties.ContainsKey("startAngle") &&
                        entityNode.Properties.ContainsKey("endAngle"))
                    {
                        var startAngle = NumberTokens.Read(entityNode.Properties["startAngle"]);
                        var endAngle = NumberTokens.Read(entityNode.Properties["endAngle"]);
                        // The sweep is wrapped into 0..2π; for example start 4.712 (3π/2) and end
                        // 1.571 (π/2) give -π, plus 2π is π, so 180°.
                        var sweepAngle = endAngle - startAngle;
                        const double twoPi = 2 * System.Math.PI;
                        while (sweepAngle < 0) sweepAngle += twoPi;
                        while (sweepAngle > twoPi) sweepAngle -= twoPi;
                        entityNode.Properties["sweepAngleRadians"] = sweepAngle;
                        entityNode.Properties["sweepAngleDegrees"] = UnitConvert.RadiansToDegrees(sweepAngle);

                        // A sweep near 0 or near 2π means the arc closes on itself; the flag is
                        // only ever set to true, otherwise it is absent.
                        if (System.Math.Abs(sweepAngle - twoPi) < 1e-6 || System.Math.Abs(sweepAngle) < 1e-6)
                        {
                            entityNode.Properties["isFullCircle"] = true;
                        }
                    }
                }
                catch { }
            }
        }
        catch (System.Exception ex)
        {
            // Only exceptions outside the inner try blocks reach this log; those inside are
            // dropped without a trace.
            StaticLogger.LogDebug(ex, "SketchExtractor: entity additional-property extraction failed");
        }
    }
}
