/*
 * Builds a dependency graph keyed by node id by walking every feature the document's feature
 * manager returns, recording each feature's parents under DependsOn and its children under
 * DependedBy. The caller's FeatureTreeNode tree is indexed first, so each SolidWorks feature can
 * be matched to a tree node by dictionary lookup or by equal name and type name. A matched feature
 * takes that node's ids and names; an unmatched one gets a "feat:" id built from its feature name.
 * The two lookup dictionaries are instance state cleared at the start of each extraction, so one
 * instance must not run two extractions at once. Failures on single features, parents or children
 * are logged at debug level and skipped, so the result can be partial instead of an exception.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction
{
    /// <summary>
    /// Extracts bidirectional dependency relationships between features, sketches, and geometry
    /// </summary>
    public sealed class DependencyGraphExtractor
    {
        private readonly ILogger<DependencyGraphExtractor>? _logger;
        /// <summary>
        /// Indexes tree nodes under both StableId and Id, so a node with both appears twice;
        /// FindNodeByFeature only scans the values, so the keys serve to collapse nodes sharing an
        /// id.
        /// </summary>
        private readonly Dictionary<string, FeatureTreeNode> _nodeMap = new();
        /// <summary>
        /// Uses the dictionary's default equality on IFeature objects, so a hit needs an object
        /// equal to the one stored while BuildNodeMaps enumerated the features.
        /// </summary>
        private readonly Dictionary<IFeature, FeatureTreeNode> _featureToNodeMap = new();

        public DependencyGraphExtractor(ILogger<DependencyGraphExtractor>? logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// Extracts complete dependency graph from feature tree
        /// </summary>
        public Dictionary<string, DependencyNode> ExtractDependencyGraph(
            List<FeatureTreeNode> featureTree,
            IModelDoc2 modelDoc)
        {
            // Both maps outlive a call; without clearing, nodes from a previous tree could still
            // match features of this document by name and type.
            _nodeMap.Clear();
            _featureToNodeMap.Clear();
            
            // Build node lookup map and feature mapping
            BuildNodeMaps(featureTree, modelDoc);

            var dependencyGraph = new Dictionary<string, DependencyNode>();

            try
            {
                var featureManager = modelDoc.FeatureManager;
                if (featureManager == null)
                {
                    _logger?.LogWarning("FeatureManager is null, cannot extract dependencies");
                    return dependencyGraph;
                }

                // A return that is not an object array becomes null here and yields an empty
                // graph.
                var features = featureManager.GetFeatures(false) as object[];
                if (features == null || features.Length == 0)
                {
                    _logger?.LogInformation("No features found in document");
                    return dependencyGraph;
                }

                // Process each feature to build dependency graph
                foreach (var obj in features)
                {
                    // Entries that are not IFeature are skipped without logging.
                    if (obj is IFeature feature)
                    {
                        try
                        {
                            // Errors from one feature are caught per feature, so the remaining
                            // features are still processed.
                            ProcessFeature(feature, modelDoc, dependencyGraph);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogDebug(ex, "Failed to process feature: {FeatureName}", GetFeatureName(feature));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error extracting dependency graph");
            }

            return dependencyGraph;
        }

        private void ProcessFeature(
            IFeature feature,
            IModelDoc2 modelDoc,
            Dictionary<string, DependencyNode> dependencyGraph)
        {
            var featureName = GetFeatureName(feature);
            var featureType = GetFeatureType(feature);
            
            // Find corresponding node
            FeatureTreeNode? node = null;
            if (_featureToNodeMap.TryGetValue(feature, out var mappedNode))
            {
                node = mappedNode;
            }
            else
            {
                // FindNodeByFeature repeats the map check and then falls back to a name and type
                // scan over the indexed tree.
                node = FindNodeByFeature(feature, featureName, featureType);
            }
            
            // Id precedence is StableId, then Id, then the feature name. A node with StableId "s1"
            // and Id "n1" gives "s1"; no node and a feature named "Boss-Extrude1" gives
            // "feat:Boss-Extrude1". Unmatched features with the same name therefore share one
            // graph entry.
            var nodeId = node?.StableId ?? node?.Id ?? $"feat:{featureName}";
            var nodeName = node?.Name ?? featureName;
            var nodeType = node?.NodeType ?? "Feature";
            var typeName = node?.TypeName ?? featureType;
            var path = node?.Path;

            // Create or update dependency node
            if (!dependencyGraph.TryGetValue(nodeId, out var depNode))
            {
                // Created only on the first sighting of this id; a later feature resolving to the
                // same id reuses this entry, keeps its name and type, and appends further parents
                // and children to it.
                depNode = new DependencyNode
                {
                    Id = nodeId,
                    Name = nodeName,
                    Type = nodeType,
                    TypeName = typeName,
                    Path = path
                };
                dependencyGraph[nodeId] = depNode;
            }

            // Extract parent dependencies (what this feature depends on)
            ExtractParentDependencies(feature, depNode, modelDoc);

            // Extract child dependencies (what depends on this feature)
            ExtractChildDependencies(feature, depNode, modelDoc);
        }

        private void ExtractParentDependencies(
            IFeature feature,
            DependencyNode depNode,
            IModelDoc2 modelDoc)
        {
            try
            {
                // Every feature is processed on its own in the outer loop, so a parent link found
                // here is recorded only on the dependent's entry; the parent's entry gets its
                // DependedBy list only when its own GetChildren reports this feature.
                var parents = feature.GetParents() as object[];
                if (parents == null || parents.Length == 0)
                    return;

                foreach (var parentObj in parents)
                {
                    if (parentObj is IFeature parentFeature)
                    {
                        try
                        {
                            var parentName = GetFeatureName(parentFeature);
                            var parentType = GetFeatureType(parentFeature);
                            var parentNode = FindNodeByFeature(parentFeature, parentName, parentType);
                            
                            // Resolved with the same precedence as the owning node, so this id
                            // matches the key the parent gets in the graph.
                            var parentId = parentNode?.StableId ?? parentNode?.Id ?? $"feat:{parentName}";
                            var parentDepName = parentNode?.Name ?? parentName;
                            var parentDepType = parentNode?.NodeType ?? "Feature";
                            var parentTypeName = parentNode?.TypeName ?? parentType;
                            var parentPath = parentNode?.Path;

                            // Avoid duplicates
                            if (depNode.DependsOn.Any(d => d.Id == parentId))
                                continue;

                            // Generate natural language description
                            var description = GenerateDependencyDescription(
                                depNode.Name, depNode.TypeName, 
                                parentDepName, parentTypeName, 
                                isParent: true);

                            // Only reached when no existing DependsOn entry has this id, so a
                            // parent listed twice, or two parents resolving to the same id, is
                            // recorded once. The check is a linear scan of the list.
                            var dependencyRef = new DependencyReference
                            {
                                Id = parentId,
                                Name = parentDepName,
                                Type = parentDepType,
                                TypeName = parentTypeName,
                                Path = parentPath,
                                Description = description
                            };

                            depNode.DependsOn.Add(dependencyRef);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogDebug(ex, "Failed to process parent feature");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Failed to get parents for feature: {FeatureName}", depNode.Name);
            }
        }

        private void ExtractChildDependencies(
            IFeature feature,
            DependencyNode depNode,
            IModelDoc2 modelDoc)
        {
            try
            {
                // Mirrors the parent pass, with the same id resolution and de-duplication against
                // DependedBy.
                var children = feature.GetChildren() as object[];
                if (children == null || children.Length == 0)
                    return;

                foreach (var childObj in children)
                {
                    if (childObj is IFeature childFeature)
                    {
                        try
                        {
                            var childName = GetFeatureName(childFeature);
                            var childType = GetFeatureType(childFeature);
                            var childNode = FindNodeByFeature(childFeature, childName, childType);
                            
                            var childId = childNode?.StableId ?? childNode?.Id ?? $"feat:{childName}";
                            var childDepName = childNode?.Name ?? childName;
                            var childDepType = childNode?.NodeType ?? "Feature";
                            var childTypeName = childNode?.TypeName ?? childType;
                            var childPath = childNode?.Path;

                            // Avoid duplicates
                            if (depNode.DependedBy.Any(d => d.Id == childId))
                                continue;

                            // Generate natural language description
                            var description = GenerateDependencyDescription(
                                childDepName, childTypeName, 
                                depNode.Name, depNode.TypeName, 
                                isParent: false);

                            // The description above passes the child as the dependent and this
                            // node as the parent, so the text reads "child depends on this
                            // feature" even though it is stored on this node.
                            var dependencyRef = new DependencyReference
                            {
                                Id = childId,
                                Name = childDepName,
                                Type = childDepType,
                                TypeName = childTypeName,
                                Path = childPath,
                                Description = description
                            };

                            depNode.DependedBy.Add(dependencyRef);
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogDebug(ex, "Failed to process child feature");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Failed to get children for feature: {FeatureName}", depNode.Name);
            }
        }

        /// <summary>
        /// Generates natural language description for a dependency relationship
        /// </summary>
        private string GenerateDependencyDescription(
            string dependentName,
            string? dependentType,
            string parentName,
            string? parentType,
            bool isParent)
        {
            var relationshipType = DetermineRelationshipType(dependentType, parentType);
            
            // With dependent "Cut-Extrude1" of type "Extrude" and parent "Sketch2" of type
            // "Sketch", this yields "Cut-Extrude1 depends on Sketch2 because it was created from
            // the sketch".
            return $"{dependentName} depends on {parentName} because {relationshipType}";
        }

        /// <summary>
        /// Determines the type of relationship between two features
        /// </summary>
        private string DetermineRelationshipType(string? dependentType, string? parentType)
        {
            // Check for specific relationship patterns
            if (dependentType?.Contains("Extrude") == true && parentType?.Contains("Sketch") == true)
                return "it was created from the sketch";
            
            // A type such as "ExtrudeCut" already matched the Extrude rule above with the same
            // text.
            if (dependentType?.Contains("Cut") == true && parentType?.Contains("Sketch") == true)
                return "it was created from the sketch";
            
            // Ignores the parent type, so a fillet or chamfer gets this text whatever it depends
            // on.
            if (dependentType?.Contains("Fillet") == true || dependentType?.Contains("Chamfer") == true)
                return "it modifies the feature's edges or faces";
            
            if (dependentType?.Contains("Sketch") == true && parentType?.Contains("Plane") == true)
                return "it is drawn on the plane";
            
            if (dependentType?.Contains("Sketch") == true && parentType?.Contains("Face") == true)
                return "it is drawn on the face";
            
            if (dependentType?.Contains("Pattern") == true)
                return "it patterns the feature";
            
            if (dependentType?.Contains("Mirror") == true)
                return "it mirrors the feature";
            
            if (dependentType?.Contains("Shell") == true)
                return "it shells the feature";
            
            if (dependentType?.Contains("Draft") == true)
                return "it applies draft to the feature";
            
            // Default relationship
            return "it references the feature";
        }

        /// <summary>
        /// Recurses into Children so that nodes at every depth are indexed; when two nodes share a
        /// key, the one visited later wins.
        /// </summary>
        private void BuildNodeMaps(List<FeatureTreeNode> nodes, IModelDoc2 modelDoc)
        {
            foreach (var node in nodes)
            {
                // StableId and Id are both registered, so a feature can later be resolved through
                // either key.
                if (!string.IsNullOrEmpty(node.StableId))
                {
                    _nodeMap[node.StableId] = node;
                }
                if (!string.IsNullOrEmpty(node.Id))
                {
                    _nodeMap[node.Id] = node;
                }
                
                if (node.Children != null)
                {
                    BuildNodeMaps(node.Children, modelDoc);
                }
            }
            
            // Build feature-to-node mapping by enumerating features
            try
            {
                // Runs after the loop at every recursion depth, including inner calls that see a
                // partly built _nodeMap. Because FindNodeByFeature checks _featureToNodeMap first,
                // a feature already mapped keeps the node it was first given.
                var featureManager = modelDoc.FeatureManager;
                if (featureManager != null)
                {
                    var features = featureManager.GetFeatures(false) as object[];
                    if (features != null)
                    {
                        foreach (var obj in features)
                        {
                            if (obj is IFeature feature)
                            {
                                var featureName = GetFeatureName(feature);
                                var featureType = GetFeatureType(feature);
                                var node = FindNodeByFeature(feature, featureName, featureType);
                                if (node != null)
                                {
                                    // Only matched features are stored; unmatched ones are
                                    // searched again by name and type each time they are met.
                                    _featureToNodeMap[feature] = node;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Failed to build feature-to-node mapping");
            }
        }

        /// <summary>
        /// Matching needs both Name and TypeName to be exactly equal. If several nodes match, the
        /// one returned depends on the dictionary's enumeration order.
        /// </summary>
        private FeatureTreeNode? FindNodeByFeature(IFeature feature, string featureName, string featureType)
        {
            // First try exact feature mapping
            if (_featureToNodeMap.TryGetValue(feature, out var node))
            {
                return node;
            }
            
            // Try matching by name and type
            foreach (var kvp in _nodeMap)
            {
                var n = kvp.Value;
                if (n.Name == featureName && n.TypeName == featureType)
                {
                    return n;
                }
            }
            
            return null;
        }

        private string GetFeatureName(IFeature feature)
        {
            try
            {
                // A null name or a failing call both give "Unknown", so such features resolve to
                // the shared id "feat:Unknown" unless a tree node matches them.
                return feature.Name ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        private string GetFeatureType(IFeature feature)
        {
            try
            {
                // The same fallback applies to the type; "Unknown" matches none of the
                // relationship patterns, so the default description is used.
                return feature.GetTypeName2() ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
