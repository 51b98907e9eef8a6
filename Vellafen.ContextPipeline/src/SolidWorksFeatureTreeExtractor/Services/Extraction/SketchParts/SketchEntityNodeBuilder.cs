/*
 * Builds the entity children of a sketch feature node: one node per sketch segment and one per
 * sketch point, grouped under a synthetic "__Entities" folder node. Populate is the entry point
 * and threads nodeCounter by reference so every created node takes the next id, segments before
 * points. Each entity node is filled from COM reads wrapped in ComReadGuard or the SafeInvoke
 * helpers, so a failed read leaves a property out and records a fault instead of aborting. The
 * feature node itself also receives counts, text labels and the relation count, and one
 * SketchRelationIndex serves both segments and points.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts;

internal static partial class SketchEntityNodeBuilder
{
    public static void Populate(
        FeatureTreeNode featureNode,
        ISketch sketch,
        IModelDoc2 modelDoc,
        SketchRelationIndex relations,
        ref int nodeCounter)
    {
        // Set even when the sketch yields no entities.
        featureNode.Properties["isSketch"] = true;

        // The folder takes its id before any entity, so with nodeCounter at 10 the folder is
        // node_10 and the first segment node_11; the id is consumed even if the folder is later
        // dropped.
        var entityFolder = new FeatureTreeNode
        {
            Id = $"node_{nodeCounter++}",
            Name = "__Entities",
            NodeType = "Folder",
            TypeName = "Entities",
            Properties = new Dictionary<string, object?> { ["isSynthetic"] = true }
        };
        var entityChildren = new List<FeatureTreeNode>();

        AddSegmentNodes(featureNode, sketch, modelDoc, relations, entityChildren, ref nodeCounter);
        AddPointNodes(featureNode, sketch, modelDoc, relations, entityChildren, ref nodeCounter);

        // Written whether or not any entity nodes were built.
        featureNode.Properties["sketchRelationCount"] = relations.RelationCount;

        // The folder is attached only when at least one entity node exists; Children is created on
        // demand if still null.
        if (entityChildren.Count > 0)
        {
            entityFolder.Children = entityChildren;
            featureNode.Children ??= new List<FeatureTreeNode>();
            featureNode.Children.Add(entityFolder);
        }
    }

    /// <summary>
    /// Per segment the order matters: endpoints are stored before the geometry reader and before
    /// ExtractEntityAdditionalProperties, which computes angle and orientation from startPoint and
    /// endPoint.
    /// </summary>
    private static void AddSegmentNodes(
        FeatureTreeNode featureNode,
        ISketch sketch,
        IModelDoc2 modelDoc,
        SketchRelationIndex relations,
        List<FeatureTreeNode> children,
        ref int nodeCounter)
    {
        // COM setup: a failure skips this group, never the outline.
        var segments = ComReadGuard.Read(featureNode,
            ParameterReadFault.ScopeOf("ISketch", "GetSketchSegments"),
            () => ComReleaseScope.Own(sketch.GetSketchSegments()) as object[]);

        // If the segment list cannot be read, no sketchSegmentCount is written and no segment
        // nodes are added.
        if (segments == null)
        {
            return;
        }

        // The count includes array entries that are not ISketchSegment and are skipped below, so
        // it can exceed the number of segment nodes.
        featureNode.Properties["sketchSegmentCount"] = segments.Length;

        for (var i = 0; i < segments.Length; i++)
        {
            // i stays the array position, so skipped entries leave gaps in "index" and in the
            // default Segment[i] names.
            if (segments[i] is not ISketchSegment seg)
            {
                continue;
            }

            var segNode = new FeatureTreeNode
            {
                Id = $"node_{nodeCounter++}",
                Name = $"Segment[{i}]",
                NodeType = "Entity",
                TypeName = "SketchSegment"
            };
            segNode.Properties["isSynthetic"] = true;
            segNode.Properties["index"] = i;

            var isConstruction = ComInteropHelpers.SafeInvokeBool(seg, "ConstructionGeometry");
            if (isConstruction.HasValue)
            {
                segNode.Properties["isConstruction"] = isConstruction.Value;
            }

            // Without a readable type the naming, text, geometry-reader and additional-property
            // steps are all skipped, but length, endpoints, persistent id and relations are still
            // tried.
            var segmentType = ComInteropHelpers.SafeInvokeInt(seg, "GetType");
            if (segmentType.HasValue)
            {
                segNode.Properties["segmentType"] = segmentType.Value;
                segNode.Properties["segmentTypeName"] = SketchNameMaps.SketchSegmentTypeToName(segmentType.Value);

                ApplySegmentName(segNode, seg, modelDoc, segmentType.Value, i);
                ApplyTextContent(featureNode, segNode, seg, segmentType.Value);
            }

            var segLength = ComInteropHelpers.SafeInvokeDouble(seg, "GetLength");
            if (segLength.HasValue)
            {
                segNode.Properties["length"] = segLength.Value;
            }

            // For lines the geometry reader below can overwrite these endpoint values.
            ApplySegmentEndpoints(segNode, seg);

            if (segmentType.HasValue)
            {
                // Resolve can return null for a type with no reader; the null-conditional call
                // then does nothing.
                SketchSegmentGeometryReaders.Resolve(segmentType.Value)?.Read(seg, segNode);
            }

            // The id is passed to the relation lookup even when blank, but stored on the node only
            // when it has non-whitespace text.
            var persistentId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, seg);
            if (!string.IsNullOrWhiteSpace(persistentId))
            {
                segNode.PersistentReferenceId = persistentId;
            }

            SketchEntityAnnotationReader.ExtractEntityRelationships(segNode, seg, persistentId, relations);

            if (segmentType.HasValue)
            {
                SketchEntityAnnotationReader.ExtractEntityAdditionalProperties(segNode, seg, segmentType.Value);
            }

            children.Add(segNode);
        }
    }

    /// <summary>
    /// Only text segments are read; each non-empty text goes on the segment node and is appended to
    /// the feature's "textLabels" list, created on the first text found.
    /// </summary>
    private static void ApplyTextContent(FeatureTreeNode featureNode, FeatureTreeNode segNode, ISketchSegment seg, int segmentType)
    {
        if (segmentType != (int)swSketchSegments_e.swSketchTEXT)
        {
            return;
        }

        var text = ComReadGuard.Read(segNode,
            ParameterReadFault.ScopeOf("ISketchText", "Text"),
            () => SketchSegmentReads.TextOf(seg));

        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        segNode.Properties["textContent"] = text;

        featureNode.Properties["hasText"] = true;
        if (!featureNode.Properties.ContainsKey("textLabels"))
        {
            featureNode.Properties["textLabels"] = new List<string>();
        }
        // If "textLabels" already holds something other than a List<string>, the text is not
        // appended although hasText is still set.
        if (featureNode.Properties["textLabels"] is List<string> labels)
        {
            labels.Add(text);
        }
    }

    /// <summary>
    /// Both endpoints are written together or not at all; a COM failure is recorded on the segment
    /// node under the GetStartPoint2 scope.
    /// </summary>
    private static void ApplySegmentEndpoints(FeatureTreeNode segNode, ISketchSegment seg)
    {
        ComReadGuard.Run(segNode,
            ParameterReadFault.ScopeOf("ISketchSegment", "GetStartPoint2"),
            () =>
            {
                if (SketchSegmentReads.Ends(seg) is not { } ends)
                {
                    return;
                }

                segNode.Properties["startPoint"] = new[] { ends.Start.X, ends.Start.Y, ends.Start.Z };
                segNode.Properties["endPoint"] = new[] { ends.End.X, ends.End.Y, ends.End.Z };
            });
    }

    /// <summary>
    /// Points are read through SafeInvokeObject first; only when that gives null or a non-array is
    /// the guarded GetSketchPoints2 call tried.
    /// </summary>
    private static void AddPointNodes(
        FeatureTreeNode featureNode,
        ISketch sketch,
        IModelDoc2 modelDoc,
        SketchRelationIndex relations,
        List<FeatureTreeNode> children,
        ref int nodeCounter)
    {
        // COM setup: GetSketchPoints is the by-design path; GetSketchPoints2 the fallback.
        var sketchPoints = ComInteropHelpers.SafeInvokeObject(sketch, "GetSketchPoints") as object[]
            ?? ComReadGuard.Read(featureNode,
                ParameterReadFault.ScopeOf("ISketch", "GetSketchPoints2"),
                () => ComReleaseScope.Own(sketch.GetSketchPoints2()) as object[]);

        if (sketchPoints == null)
        {
            return;
        }

        // As with segments, this counts every array entry, including ones that are not
        // ISketchPoint.
        featureNode.Properties["sketchPointCount"] = sketchPoints.Length;

        for (var p = 0; p < sketchPoints.Length; p++)
        {
            if (sketchPoints[p] is not ISketchPoint pt)
            {
                continue;
            }

            var nodeName = ComReadGuard.Read(featureNode,
                ParameterReadFault.ScopeOf("IModelDoc2", "GetEntityName"),
                () => SketchSegmentReads.PointName(modelDoc, pt));

            var synthesizedName = false;
            // Points with no entity name get a label built from "Point" and the index p; the
            // synthesized flag is recorded only when the helper reports it.
            if (string.IsNullOrEmpty(nodeName))
            {
                (nodeName, synthesizedName) = SketchExtractor.SynthesizeUnnamedEntityLabel("Point", p);
            }

            var ptNode = new FeatureTreeNode
            {
                Id = $"node_{nodeCounter++}",
                Name = nodeName,
                NodeType = "Entity",
                TypeName = "SketchPoint"
            };
            ptNode.Properties["isSynthetic"] = true;
            ptNode.Properties["index"] = p;
            if (synthesizedName)
            {
                ptNode.Properties["displayNameSynthesized"] = true;
            }

            // A failed coordinate read leaves "point" out and records the fault on the point node,
            // not the feature node.
            ComReadGuard.Run(ptNode,
                ParameterReadFault.ScopeOf("ISketchPoint", "X"),
                () => ptNode.Properties["point"] = new[] { pt.X, pt.Y, pt.Z });

            var ptPersistentId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, pt);
            if (!string.IsNullOrWhiteSpace(ptPersistentId))
            {
                ptNode.PersistentReferenceId = ptPersistentId;
            }

            // Points get relations but do not go through ExtractEntityAdditionalProperties, which
            // handles only lines and arcs.
            SketchEntityAnnotationReader.ExtractEntityRelationships(ptNode, pt, ptPersistentId, relations);

            children.Add(ptNode);
        }
    }
}
