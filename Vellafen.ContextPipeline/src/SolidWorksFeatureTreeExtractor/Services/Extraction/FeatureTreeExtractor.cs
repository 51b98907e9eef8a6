using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

/// <summary>
/// Main extractor class that traverses the SolidWorks FeatureManager tree and extracts
/// metadata, geometry, and details for all features, sketches, planes, and components.
/// </summary>
public sealed partial class FeatureTreeExtractor
{
    private readonly ILogger<FeatureTreeExtractor>? _logger;
    private int _nodeCounter;

    private readonly MetadataExtractor _metadataExtractor;
    private readonly FeatureParameterExtractor _parameterExtractor;
    private readonly SketchExtractor _sketchExtractor;
    private readonly MateExtractor _mateExtractor;
    private readonly ComponentExtractor _componentExtractor;

    /// <summary>
    /// Features whose parameter extraction is deferred to Phase 2 (after geometry population).
    /// </summary>
    private readonly List<(IFeature Feature, FeatureTreeNode Node)> _deferredParameterExtraction = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="FeatureTreeExtractor"/> class.
    /// </summary>
    public FeatureTreeExtractor(ILogger<FeatureTreeExtractor>? logger = null)
    {
        _logger = logger;
        Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core.StaticLogger.SetLogger(logger);
        _metadataExtractor = new MetadataExtractor(logger);
        _parameterExtractor = new FeatureParameterExtractor(logger);
        _sketchExtractor = new SketchExtractor(logger);
        _mateExtractor = new MateExtractor(logger);
        _componentExtractor = new ComponentExtractor(logger);
    }

    /// <summary>
    /// Extracts the hierarchical Document, Features, and Geometry tree for downstream serialization/JSON output.
    /// </summary>
    public FeatureTreeDocument Extract(IModelDoc2 modelDoc, string? outputDirectory = null)
    {
        // Call the overload with full extraction options
        return Extract(modelDoc, ExtractionOptions.FullExtraction(), outputDirectory);
    }

    /// <summary>
    /// Extract with additional options such as a start node and a maximum depth.
    /// </summary>
    /// <param name="modelDoc">The model document to extract from.</param>
    /// <param name="options">Extraction options including start node and max depth.</param>
    /// <param name="outputDirectory">Optional output directory for performance snapshots.</param>
    public FeatureTreeDocument Extract(IModelDoc2 modelDoc, ExtractionOptions options, string? outputDirectory = null)
    {
        if (modelDoc == null)
            throw new ArgumentNullException(nameof(modelDoc));
        if (options == null)
            throw new ArgumentNullException(nameof(options));

        // Both the ID counter and the deferred queue are per-call state; resetting them here keeps
        // node IDs starting at node_0 and stops features from an earlier extraction being
        // processed again in Phase 2. Because of this shared state, one instance must not run two
        // extractions at once.
        _nodeCounter = 0;
        // The deferred list must be empty before Phase 1 so that ExtractDeferredParameters only
        // visits features found in this extraction.
        _deferredParameterExtraction.Clear();

        // 1. Extract metadata
        var metadata = ExtractMetadata(modelDoc, outputDirectory);

        var document = new FeatureTreeDocument
        {
            Metadata = metadata
        };

        // 2. Extract feature tree (support limited extraction from a starting node)
        if (!string.IsNullOrEmpty(options.StartNodeIdentifier))
        {
            // Find the specific node to start from
            var startNode = FindNodeByIdentifier(modelDoc, options.StartNodeIdentifier);
            if (startNode != null)
            {
                // Limited extraction from specific node with max depth
                var subtree = ExtractSubtree(startNode, modelDoc, options.MaxDepth);
                document.FeatureTree = subtree;
            }
            else
            {
                // Return empty document to indicate the node wasn't found
                document.FeatureTree = new List<FeatureTreeNode>();
            }
        }
        else
        {
            // Full extraction from root
            document.FeatureTree = ExtractFeatureManagerTree(modelDoc, options.MaxDepth);
        }

        // Phase 2: Extract parameters for features with invalid geometry
        // Geometry was populated during Phase 1, so invalid features can now be detected
        ExtractDeferredParameters(modelDoc);

        return document;
    }

    /// <summary>
    /// Captures screenshots of the model document from various angles.
    /// Useful for capturing a new model state after an edit.
    /// </summary>
    public string CaptureScreenshotsOnly(IModelDoc2 modelDoc, string outputDirectory)
    {
        if (modelDoc == null)
            throw new ArgumentNullException(nameof(modelDoc));

        return _metadataExtractor.CaptureScreenshotsOnly(modelDoc, outputDirectory);
    }

    /// <summary>
    /// Captures view pair screenshots at 5 azimuth angles.
    /// Returns list of primary view paths.
    /// </summary>
    public List<string> CaptureViewPairs(IModelDoc2 modelDoc, string outputDirectory)
    {
        if (modelDoc == null)
            throw new ArgumentNullException(nameof(modelDoc));

        return _metadataExtractor.CaptureViewPairs(modelDoc, outputDirectory);
    }

    /// <summary>
    /// Lightweight extraction of only document metadata. No feature tree traversal.
    /// Used by the progressive loading network path.
    /// </summary>
    public MetadataModel ExtractDocMetaOnly(IModelDoc2 modelDoc)
    {
        if (modelDoc == null)
            throw new ArgumentNullException(nameof(modelDoc));

        return _metadataExtractor.ExtractDocMetaOnly(modelDoc);
    }

    /// <summary>
    /// Extracts only root-level nodes from the feature tree (no recursive children).
    /// Used by the progressive loading network path.
    /// </summary>
    public List<FeatureTreeNode> ExtractLevel1(IModelDoc2 modelDoc)
    {
        if (modelDoc == null)
            throw new ArgumentNullException(nameof(modelDoc));

        // Only the counter is reset here; this path never calls ExtractDeferredParameters, so root
        // features queued by PopulateFeatureNode stay in the list until the next full Extract
        // clears it.
        _nodeCounter = 0;
        // A maxDepth of 1 with the root siblings at depth 0 still builds one level of children
        // below each root node, because BuildNode descends while currentDepth < maxDepth.
        return ExtractFeatureManagerTree(modelDoc, maxDepth: 1);
    }

    /// <summary>
    /// Extracts a subtree of the feature tree starting from a specific TreeControlItem.
    /// Supports limited extraction with depth and node count constraints.
    /// </summary>
    /// <param name="rootItem">The starting TreeControlItem (typically found via FindNodeByIdentifier).</param>
    /// <param name="modelDoc">The model document containing the feature.</param>
    /// <param name="maxDepth">Maximum depth to traverse (0 = just this node, 1 = this node + immediate children, etc.). -1 for unlimited.</param>
    /// <returns>List of nodes representing the subtree.</returns>
    public List<FeatureTreeNode> ExtractSubtree(TreeControlItem rootItem, IModelDoc2 modelDoc, int maxDepth = -1)
    {
        if (rootItem == null)
            throw new ArgumentNullException(nameof(rootItem));
        if (modelDoc == null)
            throw new ArgumentNullException(nameof(modelDoc));

        // Build node for this item and traverse children up to maxDepth
        var node = BuildNode(rootItem, modelDoc, maxDepth, 0);
        return new List<FeatureTreeNode> { node };
    }

    /// <summary>
    /// Extracts all document-level metadata including file info, units, extents, and optional persistence IDs.
    /// </summary>
    private MetadataModel ExtractMetadata(IModelDoc2 modelDoc, string? outputDirectory = null)
    {
        return _metadataExtractor.Extract(modelDoc, outputDirectory);
    }

    /// <summary>
    /// Extracts the complete feature tree by accessing the FeatureManager root and walking all children.
    /// </summary>
    /// <param name="modelDoc">The model document.</param>
    /// <param name="maxDepth">Maximum depth to traverse (-1 for unlimited).</param>
    private List<FeatureTreeNode> ExtractFeatureManagerTree(IModelDoc2 modelDoc, int maxDepth = -1)
    {
        var featureMgr = modelDoc.FeatureManager;
        if (featureMgr == null)
            return new List<FeatureTreeNode>();

        // Root tree item of the top FeatureManager pane
        TreeControlItem? root;
        try
        {
            root = ((IFeatureManager)featureMgr).GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneTop);
        }
        catch
        {
            // Treat a failed lookup as an empty tree
            root = null;
        }
        if (root == null)
            return new List<FeatureTreeNode>();

        var firstChild = ComInteropHelpers.SafeGetFirstChild(root);
        // The invisible root item is skipped and its children become the top-level nodes at depth
        // 0.
        return TraverseSiblings(firstChild, modelDoc, maxDepth);
    }

    /// <summary>
    /// Iteratively walks all TreeControlItem siblings starting from the given first item,
    /// building a <see cref="FeatureTreeNode"/> for each one.
    /// </summary>
    /// <param name="first">The first sibling node in the linked list to traverse.</param>
    /// <param name="modelDoc">The model document for resolving geometry and references.</param>
    /// <param name="maxDepth">Maximum depth to traverse (-1 for unlimited).</param>
    /// <param name="currentDepth">Current depth level in the tree (0 = root).</param>
    /// <returns>A list of <see cref="FeatureTreeNode"/> instances for each sibling in order.</returns>
    private List<FeatureTreeNode> TraverseSiblings(TreeControlItem? first, IModelDoc2 modelDoc, int maxDepth = -1, int currentDepth = 0, string parentPath = "")
    {
        var nodes = new List<FeatureTreeNode>();
        var current = first;

        while (current != null)
        {
            nodes.Add(BuildNode(current, modelDoc, maxDepth, currentDepth, parentPath));
            current = ComInteropHelpers.SafeGetNext(current);
        }

        return nodes;
    }

    /// <summary>
    /// Builds a single <see cref="FeatureTreeNode"/> from a TreeControlItem, detecting its underlying
    /// SolidWorks object type and populating type-specific properties (features, components, bodies, faces, edges, vertices).
    /// </summary>
    /// <param name="item">The TreeControlItem to extract from.</param>
    /// <param name="modelDoc">The model document for resolving geometry and references.</param>
    /// <param name="maxDepth">Maximum depth remaining to traverse (-1 for unlimited).</param>
    /// <param name="currentDepth">Current depth level in the tree (0 = root).</param>
    /// <returns>A populated <see cref="FeatureTreeNode"/> for this tree item.</returns>
    private FeatureTreeNode BuildNode(TreeControlItem item, IModelDoc2 modelDoc, int maxDepth = -1, int currentDepth = 0, string parentPath = "")
    {
        var node = new FeatureTreeNode
        {
            Id = $"node_{_nodeCounter++}",
            Name = ComInteropHelpers.SafeGetText(item)
        };

        // A node with a blank name under a non-empty parent still gets a trailing slash, for
        // example "Part1/". Paths are not guaranteed unique because sibling names can repeat.
        node.Path = string.IsNullOrWhiteSpace(parentPath) ? node.Name : parentPath + "/" + node.Name;

        // Determine underlying object
        object? underlying = null;
        try
        {
            underlying = ((ITreeControlItem)item).Object;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to get underlying object for node: {NodeName}", node.Name);
        }

        // Classify per underlying type
        if (underlying is IComponent2 comp)
        {
            node.NodeType = "Component";
            _componentExtractor.PopulateComponentNode(node, comp, modelDoc);
        }
        else if (underlying is IFeature feat)
        {
            node.NodeType = "Feature";
            // The counter is passed by ref so mate and sketch extraction can give IDs to any extra
            // nodes they create from the same sequence, with no duplicates.
            PopulateFeatureNode(node, feat, modelDoc, ref _nodeCounter);
        }
        else if (underlying is IBody2 body)
        {
            node.NodeType = "Body";
            ComponentExtractor.PopulateBodyNode(node, body, modelDoc);
        }
        else if (underlying is IFace2 face)
        {
            node.NodeType = "Face";
            ComponentExtractor.PopulateFaceNode(node, face, modelDoc);
        }
        else if (underlying is IEdge edge)
        {
            node.NodeType = "Edge";
            ComponentExtractor.PopulateEdgeNode(node, edge, modelDoc);
        }
        else if (underlying is IVertex vertex)
        {
            node.NodeType = "Vertex";
            ComponentExtractor.PopulateVertexNode(node, vertex, modelDoc);
        }
        else
        {
            node.NodeType = "Unknown";
            try
            {
                node.TypeName = $"TreeItemType_{((ITreeControlItem)item).ObjectType}";
                node.Properties["treeItemObjectType"] = ((ITreeControlItem)item).ObjectType;
            }
            catch { }
        }

        // Persistent reference if any object supports it
        if (underlying is not null)
        {
            // This runs after classification because PopulateFeatureNode and the other populators
            // do not set the PRID themselves. ComputeStableId depends on it being set first.
            node.PersistentReferenceId = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, underlying);
        }

        // Stable ID (deterministic from PRID or type/name composition)
        node.StableId = ComputeStableId(node, underlying);

        // Traverse children (depth-limited)
        if (maxDepth < 0 || currentDepth < maxDepth)
        {
            var firstChild = ComInteropHelpers.SafeGetFirstChild(item);
            if (firstChild != null)
            {
                node.Children = TraverseSiblings(firstChild, modelDoc, maxDepth, currentDepth + 1, node.Path);
            }
        }

        return node;
    }

    /// <summary>
    /// Computes a deterministic, collision-resistant ID for a given node.
    /// If a Persistent Reference ID is available, uses it (guaranteed unique inside the document).
    /// Otherwise, uses a composite of node type, underlying type name, and tree path.
    /// </summary>
    private static string ComputeStableId(FeatureTreeNode node, object? underlying)
    {
        // Persistent ID is the gold standard: guaranteed unique inside the document
        if (!string.IsNullOrWhiteSpace(node.PersistentReferenceId))
            return $"prid:{node.PersistentReferenceId}";

        // Composite ID: node type + type/class + index context (name + path)
        // Ensures node types like Component, Body, Face, Edge, Vertex, Plane get distinct cross-type identifiers.
        // Name + path gives per-instance uniqueness within a document's tree.
        try
        {
            if (underlying is IComponent2 comp)
            {
                string compName = "";
                string modelPath = "";
                string configName = "";
                try { compName = comp.Name2 ?? ""; } catch (Exception ex) { StaticLogger.LogDebug(ex, "Failed to get component Name2"); }
                try { modelPath = comp.GetPathName() ?? ""; } catch (Exception ex) { StaticLogger.LogDebug(ex, "Failed to get component path"); }
                try { configName = comp.ReferencedConfiguration ?? ""; } catch (Exception ex) { StaticLogger.LogDebug(ex, "Failed to get component configuration"); }
                // Each part is read separately so that one failed COM getter leaves only that
                // field empty, for example "comp:Bolt-1|C:\\m\\bolt.sldprt||path:Asm/Bolt-1".
                return $"comp:{compName}|{modelPath}|{configName}|path:{node.Path}";
            }

            if (underlying is IFeature feat)
            {
                string typeName = "";
                try { typeName = feat.GetTypeName2() ?? ""; } catch { }
                return $"feat:{typeName}|name:{node.Name}|path:{node.Path}";
            }
        }
        catch { }

        // Used for bodies, faces, edges, vertices and unknown items without a PRID, and when the
        // typed branches throw. Two items with the same type and path collide.
        return $"{node.NodeType}|{node.TypeName ?? ""}|path:{node.Path}";
    }

    /// <summary>
    /// Finds a TreeControlItem by its persistent reference ID, feature ID, or name.
    /// </summary>
    /// <param name="modelDoc">The model document to search in.</param>
    /// <param name="identifier">The identifier to search for (persistent reference ID, feature ID, or name).</param>
    /// <returns>The matching TreeControlItem, or null if not found.</returns>
    public TreeControlItem? FindNodeByIdentifier(IModelDoc2 modelDoc, string identifier)
    {
        // A null or empty identifier never matches anything, so Extract treats it the same as "not
        // found".
        if (modelDoc == null || string.IsNullOrEmpty(identifier))
            return null;

        var featureMgr = modelDoc.FeatureManager;
        if (featureMgr == null)
            return null;

        TreeControlItem? root;
        try
        {
            root = ((IFeatureManager)featureMgr).GetFeatureTreeRootItem2((int)swFeatMgrPane_e.swFeatMgrPaneTop);
        }
        catch
        {
            return null;
        }
        if (root == null)
            return null;

        var firstChild = ComInteropHelpers.SafeGetFirstChild(root);

        // Traverse siblings and search
        return FindNodeInTree(firstChild, modelDoc, identifier);
    }

    /// <summary>
    /// Recursively searches a tree starting from the given item for a node matching the identifier.
    /// </summary>
    private TreeControlItem? FindNodeInTree(TreeControlItem? item, IModelDoc2 modelDoc, string identifier)
    {
        var current = item;
        while (current != null)
        {
            // The search is depth-first pre-order, so when names repeat the first match in tree
            // order wins: a parent before its children, and earlier siblings before later ones.
            if (NodeMatchesIdentifier(current, modelDoc, identifier))
                return current;

            // Search children
            var firstChild = ComInteropHelpers.SafeGetFirstChild(current);
            if (firstChild != null)
            {
                var childResult = FindNodeInTree(firstChild, modelDoc, identifier);
                if (childResult != null)
                    return childResult;
            }

            current = ComInteropHelpers.SafeGetNext(current);
        }

        return null;
    }

    /// <summary>
    /// Checks if a tree item matches the identifier (PRID, feature ID, or name).
    /// </summary>
    private bool NodeMatchesIdentifier(TreeControlItem item, IModelDoc2 modelDoc, string identifier)
    {
        try
        {
            // Check persistent reference ID
            var underlying = ((ITreeControlItem)item).Object;
            if (underlying != null)
            {
                var prid = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, underlying);
                // Comparison ignores case. An identifier is checked against the PRID first, then
                // the numeric feature ID, then the display text, so a name that looks like a
                // number can match a feature ID.
                if (!string.IsNullOrEmpty(prid) && prid.Equals(identifier, StringComparison.OrdinalIgnoreCase))
                    return true;

                // Check feature ID if it's a feature
                if (underlying is IFeature feature)
                {
                    try
                    {
                        var featureId = ComInteropHelpers.SafeInvokeInt(feature, "GetID");
                        if (featureId.HasValue && featureId.Value.ToString().Equals(identifier, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                }
            }

            // Check name
            var name = ComInteropHelpers.SafeGetText(item);
            if (name.Equals(identifier, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Populates feature-specific properties (suppression state, selections, feature type-specific parameters)
    /// on a <see cref="FeatureTreeNode"/> from a SolidWorks <see cref="IFeature"/>.
    /// </summary>
    /// <param name="node">The feature tree node to populate.</param>
    /// <param name="feature">The SolidWorks feature to extract from.</param>
    /// <param name="modelDoc">The model document for resolving references.</param>
    /// <param name="nodeCounter">Reference to the node counter for assigning IDs to plane reference features.</param>
    private void PopulateFeatureNode(FeatureTreeNode node, IFeature feature, IModelDoc2 modelDoc, ref int nodeCounter)
    {
        try { node.TypeName = feature.GetTypeName2(); } catch { }

        // DEFERRED: Parameter extraction happens in Phase 2 after geometry is populated
        // Previously, ConstructionGeometryRemovedWithoutValidation error on Fillet/Chamfer features
        // was occurring because SelectionMgr was being accessed while features had invalid geometry states.
        // Now we defer parameter extraction until after all geometry has been populated.
        _deferredParameterExtraction.Add((feature, node));

        // Suppressed state
        var isSuppressed = TryIsFeatureSuppressed(feature);
        if (isSuppressed.HasValue)
            node.Properties["isSuppressed"] = isSuppressed.Value;

        // Feature ID & folder flags
        try
        {
            var fid = ComInteropHelpers.SafeInvokeInt(feature, "GetID");
            if (fid.HasValue) node.Properties["featureId"] = fid.Value;
        }
        catch { /* ignore */ }
        try
        {
            var isFolder = ComInteropHelpers.SafeInvokeBool(feature, "IsFolder");
            if (isFolder.HasValue) node.Properties["isFolder"] = isFolder.Value;
        }
        catch { /* ignore */ }

        // Mates and sketches return early, so they never reach ExtractFeatureParameters; they
        // still get Phase 2 parameters unless they are skipped.
        var specific = TryGetSpecificFeature(feature);

        if (specific is IMate2 mate)
        {
            _mateExtractor.ExtractMateInfo(node, mate, modelDoc, ref nodeCounter);
            return;
        }

        if (specific is ISketch sketch)
        {
            _sketchExtractor.ExtractSketchInfo(node, sketch, modelDoc, ref nodeCounter);
            return;
        }

        // For other feature types, extract detailed parameters if specific was obtained (e.g., ICE)
        if (specific != null)
        {
            ExtractFeatureParameters(node, specific, feature, modelDoc);
        }
    }

    /// <summary>
    /// Attempts to retrieve the specific feature definition object (Sketch, Mate, etc.) from the generic IFeature.
    /// </summary>
    private static object? TryGetSpecificFeature(IFeature feature)
    {
        try { return feature.GetSpecificFeature2(); }
        catch { return null; }
    }

    /// <summary>
    /// Determines whether a feature is currently suppressed in the active configuration.
    /// </summary>
    private static bool? TryIsFeatureSuppressed(IFeature feature)
    {
        return ComInteropHelpers.TryFeatureIsSuppressedThisConfiguration(feature);
    }

    /// <summary>
    /// Extracts geometry selections associated with a feature (faces/edges/vertices) using the feature's
    /// specific feature object selection API and enriched metadata.
    /// </summary>
    private static void ExtractFeatureSelections(FeatureTreeNode node, object specificFeature, IModelDoc2 modelDoc, string featureType)
    {
        try
        {
            var selections = new List<Dictionary<string, object?>>();

            // Try different methods to get selections based on feature type
            object[]? entities = null;

            // Method 1: Try GetSelections (works for many features)
            try
            {
                // SafeInvokeObject is expected not to throw, so the AccessSelections fallback only
                // runs if that call does throw. A null or non-array result does not trigger the
                // fallback.
                entities = ComInteropHelpers.SafeInvokeObject(specificFeature, "GetSelections") as object[];
            }
            catch
            {
                // Method 2: Try AccessSelections (fallback)
                try
                {
                    var result = ComInteropHelpers.SafeInvokeObject(specificFeature, "AccessSelections");
                    if (result is object[] arr)
                        entities = arr;
                }
                catch { }
            }

            if (entities != null && entities.Length > 0)
            {
                // The raw index i is kept even when null entries are skipped, so "index" always
                // refers to the position in the source array.
                for (var i = 0; i < entities.Length; i++)
                {
                    var entity = entities[i];
                    if (entity == null)
                        continue;

                    // Build robust selection recipe with multiple methods
                    var selectionList = new List<Dictionary<string, object?>>();

                    // 1. Named (selection name of the entity)
                    try
                    {
                        var selectionName = ComInteropHelpers.SafeInvokeObject(entity, "GetNameForSelection") as string;
                        if (!string.IsNullOrEmpty(selectionName))
                        {
                            selectionList.Add(new Dictionary<string, object?>
                            {
                                ["method"] = "Named",
                                ["name"] = selectionName
                            });
                        }
                    }
                    catch { }

                    // 2. ByFeature (owning feature of the entity)
                    try
                    {
                        // Try Edge first
                        if (entity is IEdge edge)
                        {
                            // Get adjacent faces to identify which face this edge belongs to
                            var adjacentFaces = edge.GetTwoAdjacentFaces2() as object[];
                            if (adjacentFaces != null && adjacentFaces.Length > 0)
                            {
                                // Only the first adjacent face is used to name the owning feature,
                                // so an edge between two features is credited to whichever face
                                // comes first.
                                var face = adjacentFaces[0] as IFace2;
                                if (face != null)
                                {
                                    var featureObj = face.GetFeature() as IFeature;
                                    if (featureObj != null)
                                    {
                                        var featureName = featureObj.Name;
                                        selectionList.Add(new Dictionary<string, object?>
                                        {
                                            ["method"] = "ByFeature",
                                            ["feature"] = featureName,
                                            ["edgeIndex"] = i
                                        });
                                    }
                                }
                            }
                        }
                        else if (entity is IFace2 face)
                        {
                            var featureObj = face.GetFeature() as IFeature;
                            if (featureObj != null)
                            {
                                var featureName = featureObj.Name;
                                selectionList.Add(new Dictionary<string, object?>
                                {
                                    ["method"] = "ByFeature",
                                    ["feature"] = featureName,
                                    ["faceIndex"] = i
                                });
                            }
                        }
                    }
                    catch { }

                    // 3. BySignature approach (geometry-based identification)
                    try
                    {
                        if (entity is IEdge edge)
                        {
                            var length = ComInteropHelpers.SafeInvokeDouble(edge, "GetLength");
                            if (length.HasValue)
                            {
                                var curve = edge.GetCurve() as ICurve;

                                // Determine if edge is linear or curved
                                var isLinear = curve?.IsLine() == true;
                                var curvature = isLinear ? "linear" : "curved";

                                selectionList.Add(new Dictionary<string, object?>
                                {
                                    ["method"] = "BySignature",
                                    ["length"] = length.Value,
                                    ["curvature"] = curvature
                                });
                            }
                        }
                        else if (entity is IFace2 face)
                        {
                            var area = ComInteropHelpers.SafeInvokeDouble(face, "GetArea");
                            if (area.HasValue)
                            {
                                var surface = face.GetSurface() as ISurface;
                                // A value of -1 marks a surface type that could not be read.
                                var surfaceType = -1;
                                if (surface != null)
                                {
                                    try { surfaceType = surface.Identity(); } catch { }
                                }

                                selectionList.Add(new Dictionary<string, object?>
                                {
                                    ["method"] = "BySignature",
                                    ["area"] = area.Value,
                                    ["surfaceType"] = surfaceType
                                });
                            }
                        }
                    }
                    catch { }

                    // 4. PRID (absolute fallback - least preferred but most durable)
                    var prid = ComInteropHelpers.TryGetPersistentReferenceId(modelDoc, entity);
                    if (!string.IsNullOrWhiteSpace(prid))
                    {
                        selectionList.Add(new Dictionary<string, object?>
                        {
                            ["method"] = "ByPRID",
                            ["persistentReferenceId"] = prid
                        });
                    }

                    // An entity that yields no recipe at all is left out, so the selections list
                    // can be shorter than the entity array.
                    if (selectionList.Count > 0)
                    {
                        selections.Add(new Dictionary<string, object?>
                        {
                            ["select"] = selectionList,
                            ["index"] = i
                        });
                    }
                }
            }

            if (selections.Count > 0)
            {
                node.Properties["selections"] = selections;
            }
        }
        catch
        {
            // Ignore if selections cannot be retrieved
        }
    }

    /// <summary>
    /// Extracts feature-type-specific parameters (depth, direction, radius, distance, diameter, thickness, etc.)
    /// for Extrude, Cut, Fillet, Chamfer, Hole, and Rib features and stores them in node properties.
    /// </summary>
    private static void ExtractFeatureParameters(FeatureTreeNode node, object specificFeature, IFeature feature, IModelDoc2 modelDoc)
    {
        try
        {
            // Determine feature type from node.TypeName (already extracted)
            var featureType = node.TypeName ?? "";

            // Extract type-specific parameters
            if (featureType.Contains("Extrude", StringComparison.OrdinalIgnoreCase))
            {
                // Extrude-specific parameters
                try
                {
                    // GetDepth
                    var depth = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetDepth");
                    // Each value is read first with a method call and then as a property of the
                    // same name, because the specific feature objects expose these under different
                    // shapes.
                    if (depth == null) depth = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "Depth");
                    if (depth.HasValue) node.Properties["extrusionDepth"] = depth.Value;

                    // GetDepthReverse
                    var depthReverse = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetDepthReverse");
                    if (depthReverse == null) depthReverse = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "DepthReverse");
                    if (depthReverse.HasValue) node.Properties["extrusionDepthReverse"] = depthReverse.Value;

                    // GetDirection
                    var direction = ComInteropHelpers.SafeInvokeInt(specificFeature, "GetDirection");
                    if (direction == null) direction = ComInteropHelpers.SafeInvokeInt(specificFeature, "Direction");
                    if (direction.HasValue) node.Properties["extrusionDirection"] = direction.Value;

                    // GetEndCondition / EndCondition
                    var endCondition = ComInteropHelpers.SafeInvokeInt(specificFeature, "GetEndCondition");
                    if (endCondition == null) endCondition = ComInteropHelpers.SafeInvokeInt(specificFeature, "EndCondition");
                    if (endCondition.HasValue)
                    {
                        node.Properties["endCondition"] = endCondition.Value;
                        node.Properties["endConditionName"] = ComInteropHelpers.GetEndConditionName(endCondition.Value);
                    }

                    // GetDraftAngle
                    var draftAngle = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetDraftAngle");
                    if (draftAngle == null) draftAngle = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "DraftAngle");
                    if (draftAngle.HasValue) node.Properties["draftAngle"] = draftAngle.Value;

                    // GetMergeResult
                    var mergeResult = ComInteropHelpers.SafeInvokeBool(specificFeature, "GetMergeResult");
                    if (mergeResult == null) mergeResult = ComInteropHelpers.SafeInvokeBool(specificFeature, "MergeResult");
                    if (mergeResult.HasValue) node.Properties["mergeResult"] = mergeResult.Value;
                }
                catch { }
            }
            if (featureType.Contains("Cut", StringComparison.OrdinalIgnoreCase))
            {
                // Cut-specific parameters
                try
                {
                    // GetDepth
                    var depth = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetDepth");
                    if (depth == null) depth = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "Depth");
                    if (depth.HasValue) node.Properties["cutDepth"] = depth.Value;

                    // GetEndCondition
                    var endCondition = ComInteropHelpers.SafeInvokeInt(specificFeature, "GetEndCondition");
                    if (endCondition == null) endCondition = ComInteropHelpers.SafeInvokeInt(specificFeature, "EndCondition");
                    if (endCondition.HasValue)
                    {
                        node.Properties["endCondition"] = endCondition.Value;
                        node.Properties["endConditionName"] = ComInteropHelpers.GetEndConditionName(endCondition.Value);
                    }

                    // GetFlipSideToCut
                    var flipSide = ComInteropHelpers.SafeInvokeBool(specificFeature, "GetFlipSideToCut");
                    if (flipSide == null) flipSide = ComInteropHelpers.SafeInvokeBool(specificFeature, "FlipSideToCut");
                    if (flipSide.HasValue) node.Properties["flipSideToCut"] = flipSide.Value;

                    // GetThroughAll
                    var throughAll = ComInteropHelpers.SafeInvokeBool(specificFeature, "GetThroughAll");
                    if (throughAll == null) throughAll = ComInteropHelpers.SafeInvokeBool(specificFeature, "ThroughAll");
                    if (throughAll.HasValue) node.Properties["throughAll"] = throughAll.Value;
                }
                catch { }
            }
            if (featureType.Contains("Fillet", StringComparison.OrdinalIgnoreCase))
            {
                // Fillet-specific parameters
                try
                {
                    // GetRadius
                    var radius = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetRadius");
                    if (radius == null) radius = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "Radius");
                    // Variable radius is only tried when no constant radius could be read, so
                    // filletType reflects which read succeeded.
                    if (radius.HasValue)
                    {
                        node.Properties["filletRadius"] = radius.Value;
                        node.Properties["filletType"] = "Constant";
                    }
                    else
                    {
                        // GetVariableRadius
                        var variableRadius = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetVariableRadius");
                        if (variableRadius == null) variableRadius = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "VariableRadius");
                        if (variableRadius.HasValue)
                        {
                            node.Properties["filletRadius"] = variableRadius.Value;
                            node.Properties["filletType"] = "Variable";
                        }
                    }

                    // GetTangentPropagation
                    var tangentProp = ComInteropHelpers.SafeInvokeBool(specificFeature, "GetTangentPropagation");
                    if (tangentProp == null) tangentProp = ComInteropHelpers.SafeInvokeBool(specificFeature, "TangentPropagation");
                    if (tangentProp.HasValue) node.Properties["tangentPropagation"] = tangentProp.Value;

                    // Extract selected entities (edges/faces to fillet)
                    ExtractFeatureSelections(node, specificFeature, modelDoc, "Fillet");
                }
                catch { }
            }
            if (featureType.Contains("Chamfer", StringComparison.OrdinalIgnoreCase))
            {
                // Chamfer-specific parameters
                try
                {
                    // GetDistance
                    var distance = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetDistance");
                    if (distance == null) distance = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "Distance");
                    if (distance.HasValue) node.Properties["chamferDistance"] = distance.Value;

                    // GetDistance2 (for angle-distance chamfers)
                    var distance2 = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetDistance2");
                    if (distance2 == null) distance2 = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "Distance2");
                    if (distance2.HasValue) node.Properties["chamferDistance2"] = distance2.Value;

                    // GetAngle
                    var angle = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetAngle");
                    if (angle == null) angle = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "Angle");
                    if (angle.HasValue) node.Properties["chamferAngle"] = angle.Value;

                    // Determine chamfer type based on what's available
                    if (distance.HasValue && distance2.HasValue)
                    {
                        node.Properties["chamferType"] = "DistanceDistance";
                    }
                    else if (distance.HasValue && angle.HasValue)
                    {
                        node.Properties["chamferType"] = "AngleDistance";
                    }
                    else if (distance.HasValue)
                    {
                        node.Properties["chamferType"] = "Distance";
                    }

                    // Extract selected entities (edges to chamfer)
                    ExtractFeatureSelections(node, specificFeature, modelDoc, "Chamfer");
                }
                catch { }
            }
            if (featureType.Contains("Hole", StringComparison.OrdinalIgnoreCase))
            {
                // Hole-specific parameters
                try
                {
                    // GetDepth
                    var depth = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetDepth");
                    if (depth == null) depth = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "Depth");
                    if (depth.HasValue) node.Properties["holeDepth"] = depth.Value;

                    // GetDiameter
                    var diameter = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetDiameter");
                    if (diameter == null) diameter = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "Diameter");
                    if (diameter.HasValue) node.Properties["holeDiameter"] = diameter.Value;

                    // GetEndCondition
                    var endCondition = ComInteropHelpers.SafeInvokeInt(specificFeature, "GetEndCondition");
                    if (endCondition == null) endCondition = ComInteropHelpers.SafeInvokeInt(specificFeature, "EndCondition");
                    if (endCondition.HasValue)
                    {
                        node.Properties["endCondition"] = endCondition.Value;
                        node.Properties["endConditionName"] = ComInteropHelpers.GetEndConditionName(endCondition.Value);
                    }
                }
                catch { }
            }
            if (featureType.Contains("Rib", StringComparison.OrdinalIgnoreCase))
            {
                // Rib-specific parameters
                try
                {
                    // GetThickness
                    var thickness = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetThickness");
                    if (thickness == null) thickness = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "Thickness");
                    if (thickness.HasValue) node.Properties["ribThickness"] = thickness.Value;

                    // GetSide (0=Both, 1=Left, 2=Right)
                    var side = ComInteropHelpers.SafeInvokeInt(specificFeature, "GetSide");
                    if (side == null) side = ComInteropHelpers.SafeInvokeInt(specificFeature, "Side");
                    if (side.HasValue) node.Properties["ribSide"] = side.Value;

                    // GetDraftAngle
                    var draftAngle = ComInteropHelpers.SafeInvokeDouble(specificFeature, "GetDraftAngle");
                    if (draftAngle == null) draftAngle = ComInteropHelpers.SafeGetPropertyDouble(specificFeature, "DraftAngle");
                    if (draftAngle.HasValue) node.Properties["draftAngle"] = draftAngle.Value;

                    // GetUpToNext
                    var upToNext = ComInteropHelpers.SafeInvokeBool(specificFeature, "GetUpToNext");
                    if (upToNext == null) upToNext = ComInteropHelpers.SafeInvokeBool(specificFeature, "UpToNext");
                    if (upToNext.HasValue) node.Properties["upToNext"] = upToNext.Value;

                    // Extract selected entities (plane/profile for rib)
                    ExtractFeatureSelections(node, specificFeature, modelDoc, "Rib");
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Determines if a feature type is extrude-like (Boss, Cut, Extrusion, ICE).
    /// </summary>
    private static bool IsExtrudeLike(string type)
    {
        // This helper is not called anywhere in this class.
        return type == "BossExtrude" || type == "CutExtrude" ||
               type == "Extrusion" || type == "ICE" ||
               type == "Boss" || type == "Cut";
    }

    /// <summary>
    /// Phase 2: Extracts parameters for features that were deferred to avoid invalid geometry errors.
    /// By this time, all geometry has been populated, so we can safely call Select2() without errors.
    /// </summary>
    private void ExtractDeferredParameters(IModelDoc2 modelDoc)
    {
        foreach (var (feature, node) in _deferredParameterExtraction)
        {
            try
            {
                // Skip features that have no useful parameters to extract
                if (ShouldSkipParameterExtraction(feature, node))
                    continue;

                // The extrude's selected contours are not read on this pass, so parameter reading
                // stays off the feature's selections.
                _parameterExtractor.PopulateFeatureParameters(feature, node, modelDoc, includeExtrudeContourDetails: false);
            }
            catch (Exception ex)
            {
                // A failure is logged and extraction continues, so one bad feature does not drop
                // the parameters of the others.
                StaticLogger.LogWarning(ex, "Failed to extract parameters for feature {FeatureName} in Phase 2", feature.Name);
            }
        }
    }

    private static bool ShouldSkipParameterExtraction(IFeature feature, FeatureTreeNode node)
    {
        // Skip already suppressed features
        var isSuppressed = TryIsFeatureSuppressed(feature);
        // Only a definite true skips the feature; an unknown suppression state still goes ahead
        // with extraction.
        if (isSuppressed == true)
            return true;

        // Skip folders
        try
        {
            var isFolder = ComInteropHelpers.SafeInvokeBool(feature, "IsFolder");
            if (isFolder == true)
                return true;
        }
        catch { }

        var typeName = node.TypeName;
        // A feature with no type name is still processed.
        if (string.IsNullOrEmpty(typeName)) return false;

        // Standard planes have no tunable parameters
        if (typeName == "RefPlane" && (node.Name == "Front Plane" || node.Name == "Top Plane" || node.Name == "Right Plane"))
            return true;

        // Coordinate systems and axes have no tunable parameters
        if (typeName.Contains("Axis", StringComparison.OrdinalIgnoreCase) ||
            typeName.Contains("CoordinateSystem", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
