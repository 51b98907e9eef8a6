/*
 * Builds a flat dictionary describing one entity, such as a sketch segment, sketch point, model
 * edge, face or reference plane, for use as a reference record. The entity's kind is found by type
 * checks in a fixed order where the first match wins, so an object that is both an ISketchSegment
 * and an ISketchLine is labelled SketchSegment. A persistent reference id and a short entity name
 * are then tried for every entity. A dictionary is always returned; when something throws it holds
 * whatever was written before the failure.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts;

internal static class SketchEntityReferenceReader
{
    public static Dictionary<string, object?> Extract(
        object entity,
        int index,
        IModelDoc2 modelDoc)
    {
        var reference = new Dictionary<string, object?>();

        try
        {
            // A negative index means no position is known, and the key is omitted.
            if (index >= 0)
            {
                reference["index"] = index;
            }

            // "Unknown" only survives for segments whose type cannot be read; entities matching no
            // branch get no entityType keys at all.
            var entityTypeName = "Unknown";

            if (entity is ISketchSegment segment)
            {
                var segmentType = ComInteropHelpers.SafeInvokeInt(segment, "GetType");
                if (segmentType.HasValue)
                {
                    reference["segmentType"] = segmentType.Value;
                    entityTypeName = SketchNameMaps.SketchSegmentTypeToName(segmentType.Value);
                }
                reference["entityType"] = "SketchSegment";
                reference["entityTypeName"] = entityTypeName;

                var segmentId = ComInteropHelpers.SafeInvokeInt(segment, "GetID");
                if (segmentId.HasValue)
                {
                    reference["segmentId"] = segmentId.Value;
                }

                var isConstruction = ComInteropHelpers.SafeInvokeBool(segment, "ConstructionGeometry");
                if (isConstruction.HasValue)
                {
                    reference["isConstruction"] = isConstruction.Value;
                }
            }
            else if (entity is ISketchPoint sketchPoint)
            {
                reference["entityType"] = "SketchPoint";
                reference["entityTypeName"] = "Point";
                try
                {
                    reference["point"] = new[] { sketchPoint.X, sketchPoint.Y, sketchPoint.Z };
                }
                catch
                {
                }
            }
            else if (entity is ISketchLine)
            {
                reference["entityType"] = "SketchLine";
                reference["entityTypeName"] = "Line";
            }
            else if (entity is ISketchArc)
            {
                reference["entityType"] = "SketchArc";
                reference["entityTypeName"] = "Arc";
            }
            else if (entity is IEdge)
            {
                reference["entityType"] = "Edge";
                reference["entityTypeName"] = "ModelEdge";
            }
            else if (entity is IFace2)
            {
                reference["entityType"] = "Face";
                reference["entityTypeName"] = "ModelFace";
            }
            else if (entity is IRefPlane || entity is IFeature feature && feature.GetTypeName2() == "RefPlane")
            {
                reference["entityType"] = "Plane";
                reference["entityTypeName"] = "ReferencePlane";
            }

            // Runs for every entity, including ones matching none of the type branches above.
            var persistentId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, entity);
            if (!string.IsNullOrWhiteSpace(persistentId))
            {
                reference["persistentReferenceId"] = persistentId;
            }

            string? entityName = null;
            try
            {
                entityName = ComInteropHelpers.TryGetEntityName(modelDoc, entity);
                // Only the text before the first '@' is kept; for example "Line1@Sketch2" becomes
                // "Line1".
                if (!string.IsNullOrEmpty(entityName) && entityName.Contains("@"))
                {
                    entityName = entityName.Split('@')[0];
                }
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(entityName))
            {
                reference["name"] = entityName;
            }
        }
        catch (System.Exception ex)
        {
            StaticLogger.LogDebug(ex, "SketchExtractor: sketch entity reference extraction failed");
        }

        return reference;
    }
}
