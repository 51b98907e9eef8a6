/*
 * Reads a SolidWorks mate through COM and records it on an existing feature node. ExtractMateInfo
 * first stores the mate's type, entity count and a synthetic Entities folder holding one child
 * node per readable mate entity, then adds a distance or angle value for those two mate types. The
 * caller's nodeCounter is passed by ref and advanced for every node created, which keeps "node_N"
 * ids unique across the whole tree. Most COM calls are wrapped so that a failing read only leaves
 * its own property out instead of aborting the extraction.
 */
using System.Collections.Generic;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

/// <summary>
/// Extracts Mate details (entities, numeric params).
/// </summary>
public sealed partial class MateExtractor
{
    private readonly ILogger? _logger;

    /// <summary>
    /// The logger is optional and is only stored here; the static helpers below never use it.
    /// </summary>
    public MateExtractor(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Extracts Mate information and child entities. Mutates featureNode (AddChild for Entities folder, Properties).
    /// </summary>
    public void ExtractMateInfo(
        FeatureTreeNode featureNode,
        IMate2 mate,
        IModelDoc2 modelDoc,
        ref int nodeCounter)
    {
        // Entities are filled in first; ExtractMateParameters reads the mate type again on its
        // own, so the two steps do not depend on each other's results.
        PopulateMateFeatureEntities(featureNode, mate, modelDoc, ref nodeCounter);
        ExtractMateParameters(featureNode, mate);
    }

    /// <summary>
    /// Populates the Mate Feature's Entities folder with child entities.
    /// </summary>
    private static void PopulateMateFeatureEntities(
        FeatureTreeNode featureNode,
        IMate2 mate,
        IModelDoc2 modelDoc,
        ref int nodeCounter)
    {
        try
        {
            featureNode.Properties["isMate"] = true;
        }
        catch
        {
            // ignored
        }

        // When the helper yields no value, both mateType and mateTypeName are left out rather than
        // filled with a default.
        int? mateType = ComInteropHelpers.SafeInvokeInt(mate, "Type");
        if (mateType.HasValue)
        {
            featureNode.Properties["mateType"] = mateType.Value;
            featureNode.Properties["mateTypeName"] = MateTypeToName(mateType.Value);
        }

        // If reading the count fails it stays 0, so the loop below does nothing and no Entities
        // folder is attached.
        int entityCount = 0;
        try
        {
            entityCount = mate.GetMateEntityCount();
        }
        catch
        {
            // ignored
        }

        featureNode.Properties["mateEntityCount"] = entityCount;

        // The folder takes an id from the counter even when it is later dropped for having no
        // children.
        var entitiesFolder = new FeatureTreeNode
        {
            Id = $"node_{nodeCounter++}",
            Name = "__Entities",
            NodeType = "Folder",
            TypeName = "Entities",
            Properties = new Dictionary<string, object> { ["isSynthetic"] = true }
        };

        var children = new List<FeatureTreeNode>();
        // The loop index is kept as "index" and in the name even when earlier entities were
        // skipped, so each node reflects its position in the mate.
        for (int i = 0; i < entityCount; i++)
        {
            IMateEntity2? mateEntity = null;
            try
            {
                mateEntity = mate.MateEntity(i);
            }
            catch
            {
                // ignored
            }

            // Entities that cannot be read are skipped without creating a node or using an id.
            if (mateEntity == null)
                continue;

            object? selectData = null;
            try
            {
                // A null reference leaves out all selection-type and persistent-id properties for
                // this entity.
                selectData = mateEntity.Reference;
            }
            catch
            {
                // ignored
            }

            // "MateEntity[i]" is only a fallback name; when the selection type is known it
            // becomes, for example, "Face[2]" for a face at index 2.
            var entityNode = new FeatureTreeNode
            {
                Id = $"node_{nodeCounter++}",
                NodeType = "Entity",
                TypeName = "MateEntity",
                Name = $"MateEntity[{i}]"
            };
            entityNode.Properties["isSynthetic"] = true;
            entityNode.Properties["index"] = i;

            try
            {
                // If reading "Type" yields null, "MateEntityType" is tried as a second source for
                // the same value.
                int? mateEntityType = ComInteropHelpers.SafeInvokeInt(mateEntity, "Type")
                    ?? ComInteropHelpers.SafeInvokeInt(mateEntity, "MateEntityType");
                if (mateEntityType.HasValue)
                {
                    entityNode.Properties["mateEntityType"] = mateEntityType.Value;
                }
            }
            catch
            {
                // ignored
            }

            if (selectData != null)
            {
                int? selectType = ComInteropHelpers.SafeInvokeInt(selectData, "GetType");
                if (selectType.HasValue)
                {
                    entityNode.Properties["selectType"] = selectType.Value;
                    entityNode.Properties["selectTypeName"] = SelectTypeToName(selectType.Value);
                    entityNode.Name = $"{SelectTypeToName(selectType.Value)}[{i}]";
                }

                // Only non-blank ids are stored, so the property stays unset instead of holding an
                // empty string.
                string? persistentId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, selectData);
                if (!string.IsNullOrWhiteSpace(persistentId))
                    entityNode.PersistentReferenceId = persistentId;
            }

            try
            {
                // The component part has its own try, so a failure here still keeps the entity
                // node with its other properties.
                Component2? component = mateEntity.ReferenceComponent;
                if (component != null)
                {
                    // A null name or path is stored as an empty string, so both keys are present
                    // whenever a component exists.
                    entityNode.Properties["componentName"] = component.Name2 ?? "";
                    entityNode.Properties["componentPath"] = component.GetPathName() ?? "";
                    try
                    {
                        string? compPid = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, component);
                        if (!string.IsNullOrWhiteSpace(compPid))
                            entityNode.Properties["componentPid"] = compPid;
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch
            {
                // ignored
            }

            children.Add(entityNode);
        }

        // Children is created lazily, so a mate with no readable entities leaves
        // featureNode.Children unchanged.
        if (children.Count > 0)
        {
            entitiesFolder.Children = children;
            (featureNode.Children ??= new List<FeatureTreeNode>()).Add(entitiesFolder);
        }
    }

    /// <summary>
    /// Extracts mate distance/angle into node.Properties. Used by MateExtractor.ExtractMateInfo.
    /// </summary>
    private static void ExtractMateParameters(FeatureTreeNode node, IMate2 mate)
    {
        try
        {
            int? mateType = ComInteropHelpers.SafeInvokeInt(mate, "Type");
            // Only distance and angle mates get a numeric parameter; every other type adds nothing
            // here.
            if (mateType == (int)swMateType_e.swMateDISTANCE)
            {
                // The GetDistance call is tried first, and the Distance property is read only when
                // it gives no value; angles use the same order.
                double? distance = ComInteropHelpers.SafeInvokeDouble(mate, "GetDistance")
                    ?? ComInteropHelpers.SafeGetPropertyDouble(mate, "Distance");
                if (distance.HasValue)
                {
                    node.Properties["mateDistance"] = distance.Value;
                }
            }
            else if (mateType == (int)swMateType_e.swMateANGLE)
            {
                double? angle = ComInteropHelpers.SafeInvokeDouble(mate, "GetAngle")
                    ?? ComInteropHelpers.SafeGetPropertyDouble(mate, "Angle");
                if (angle.HasValue)
                {
                    node.Properties["mateAngle"] = angle.Value;
                }
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Unlisted types keep their number in the name, so a value n not in the list becomes
    /// "MateType_n".
    /// </summary>
    private static string MateTypeToName(int mateType)
    {
        return mateType switch
        {
            (int)swMateType_e.swMateCOINCIDENT => "Coincident",
            (int)swMateType_e.swMateCONCENTRIC => "Concentric",
            (int)swMateType_e.swMateDISTANCE => "Distance",
            (int)swMateType_e.swMateANGLE => "Angle",
            (int)swMateType_e.swMatePERPENDICULAR => "Perpendicular",
            (int)swMateType_e.swMatePARALLEL => "Parallel",
            _ => $"MateType_{mateType}"
        };
    }

    /// <summary>
    /// Same fallback pattern as MateTypeToName, giving "SelectType_n" for unlisted selection types.
    /// </summary>
    private static string SelectTypeToName(int selectType)
    {
        return selectType switch
        {
            (int)swSelectType_e.swSelFACES => "Face",
            (int)swSelectType_e.swSelEDGES => "Edge",
            (int)swSelectType_e.swSelVERTICES => "Vertex",
            (int)swSelectType_e.swSelSKETCHSEGS => "SketchSegment",
            (int)swSelectType_e.swSelSKETCHPOINTS => "SketchPoint",
            (int)swSelectType_e.swSelDATUMPLANES => "Plane",
            (int)swSelectType_e.swSelDATUMAXES => "Axis",
            _ => $"SelectType_{selectType}"
        };
    }
}
