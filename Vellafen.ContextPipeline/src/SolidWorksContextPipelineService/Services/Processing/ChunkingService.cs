/*
 * Turns an extracted feature tree document into a flat list of text chunks, each with a string
 * key, a JSON text body and a payload dictionary of filter fields. Chunkify adds a document
 * summary chunk, then a chunk each for equations, global variables and configurations when those
 * lists are non-empty, then one chunk per tree node in depth-first pre-order. Before walking the
 * nodes it builds a map from each node's StableId to its list of ancestors, which CreateChunk
 * reads to fill the parent chain; the direct parent passed down by ProcessNode covers nodes the
 * map cannot resolve. ChunkifyDependencyGraph is a separate entry point that emits one chunk per
 * dependency graph entry. All chunk text is serialized with one shared options instance.
 */
using System.Text.Json;
using Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Processing
{
    /// <summary>
    /// Service that converts SolidWorks feature tree documents into chunks.
    /// </summary>
    public sealed class ChunkingService : IChunkingService
    {
        /// <summary>
        /// Shared by every serialization call, so changing it changes the text of every chunk kind
        /// at once; nulls are omitted, so absent fields such as a missing color disappear from the
        /// JSON instead of showing as null.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;

        public ChunkingService()
        {
            // CamelCase renames properties of typed model objects such as equations or colors; the
            // anonymous objects built here already use lowercase names and pass through unchanged.
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,  // Pretty-print JSON
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
            };
        }

        /// <summary>
        /// Converts a SolidWorks document feature tree into a collection of chunks for storage.
        /// </summary>
        public List<VellafenChunk> Chunkify(
            FeatureTreeDocument doc,
            string orgId,
            string projectId,
            string docId,
            string docType)
        {
            // Chunk order is fixed: summary first, then the optional metadata chunks, then nodes
            // in tree order.
            var chunks = new List<VellafenChunk>();

            // 1. Create document summary chunk
            chunks.Add(CreateDocumentSummaryChunk(doc, orgId, projectId, docId, docType));

            // 2. Create equations chunk (if equations exist)
            if (doc.Metadata.Equations != null && doc.Metadata.Equations.Count > 0)
            {
                // A null or empty list produces no chunk, so a consumer cannot assume an equations
                // key exists for every document; the same holds for the two checks below.
                chunks.Add(CreateEquationsChunk(doc, orgId, projectId, docId));
            }

            // 3. Create global variables chunk (if variables exist)
            if (doc.Metadata.GlobalVariables != null && doc.Metadata.GlobalVariables.Count > 0)
            {
                chunks.Add(CreateGlobalVariablesChunk(doc, orgId, projectId, docId));
            }

            // 4. Create configurations chunk (if configurations exist)
            if (doc.Metadata.ConfigurationDetails != null && doc.Metadata.ConfigurationDetails.Count > 0)
            {
                chunks.Add(CreateConfigurationsChunk(doc, orgId, projectId, docId));
            }

            // Pre-build parent chain map for efficient lookups
            var parentChainMap = BuildParentChainMap(doc.FeatureTree);

            // 5. Process feature tree nodes recursively with full parent-child context
            foreach (var node in doc.FeatureTree)
            {
                // Top-level nodes start with no direct parent; ProcessNode recurses from here and
                // reads the ancestor map, which must already be built.
                ProcessNode(node, chunks, orgId, projectId, docId, docType, null, parentChainMap);
            }

            return chunks;
        }

        /// <summary>
        /// Pre-builds a map of nodeId -> full parent chain for O(1) lookup during chunk creation.
        /// </summary>
        private Dictionary<string, List<FeatureTreeNode>> BuildParentChainMap(
            List<FeatureTreeNode> nodes,
            List<FeatureTreeNode>? parentChain = null)
        {
            // Built fresh on every call and merged upward, so an entry for a node at depth d is
            // copied d times before it reaches the top-level map.
            var map = new Dictionary<string, List<FeatureTreeNode>>();
            // The top-level call starts with an empty ancestor list; recursive calls receive a
            // list already copied for them, so siblings never share a mutable chain.
            var currentParents = parentChain ?? new List<FeatureTreeNode>();

            foreach (var node in nodes)
            {
                // Use StableId for stable indexing
                if (!string.IsNullOrEmpty(node.StableId))
                {
                    // Copies the ancestors so later changes cannot leak between entries; nodes
                    // with a null or empty StableId get no entry, and when two nodes share a
                    // StableId the one visited later overwrites the earlier.
                    map[node.StableId] = new List<FeatureTreeNode>(currentParents);
                }

                // Recursively process children with updated parent chain
                if (node.Children != null)
                {
                    // Example: for root A with child B and grandchild C, the map ends as A -> [],
                    // B -> [A], C -> [A, B].
                    var childParentChain = new List<FeatureTreeNode>(currentParents) { node };
                    var childMap = BuildParentChainMap(node.Children, childParentChain);
                    foreach (var kvp in childMap)
                    {
                        // Child entries overwrite same-key entries already in this level's map,
                        // including the current node's own entry if a descendant reuses its
                        // StableId.
                        map[kvp.Key] = kvp.Value;
                    }
                }
            }

            return map;
        }

        private VellafenChunk CreateDocumentSummaryChunk(
            FeatureTreeDocument doc,
            string orgId,
            string projectId,
            string docId,
            string docType)
        {
            // For docId "d1" the key is "d1:summary:document", so each document has exactly one
            // summary key.
            var chunkKey = $"{docId}:summary:document";

            // Serialize the entire metadata object to capture ALL fields
            var metadataJson = JsonSerializer.Serialize(new
            {
                name = doc.Metadata.DocumentName,
                type = doc.Metadata.DocumentType,
                filePath = doc.Metadata.FilePath,
                title = doc.Metadata.Title,
                extractedAt = doc.Metadata.ExtractedAt,
                color = doc.Metadata.Color != null ? new
                {
                    hex = doc.Metadata.Color.Hex,
                    rgb = doc.Metadata.Color.Rgb,
                    source = doc.Metadata.Color.Source
                } : null,
                colors = doc.Metadata.Colors,  // Per-part/solid body colors
                physicalProperties = new
                {
                    mass = doc.Metadata.Mass,
                    volume = doc.Metadata.Volume,
                    surfaceArea = doc.Metadata.SurfaceArea,
                    centerOfMass = doc.Metadata.CenterOfMass,
                    density = doc.Metadata.Density,
                    momentsOfInertia = doc.Metadata.MomentsOfInertia,
                    principalMomentsOfInertia = doc.Metadata.PrincipalMomentsOfInertia,
                    principalAxesOfInertia = doc.Metadata.PrincipalAxesOfInertia
                },
                boundingBox = doc.Metadata.BoundingBox,
                dimensions = doc.Metadata.Dimensions,
                aspectRatio = doc.Metadata.AspectRatio,
                units = doc.Metadata.Units,
                activeConfiguration = doc.Metadata.ActiveConfiguration,
                configurations = doc.Metadata.Configurations,
                componentCount = doc.Metadata.ComponentCount,
                materialsByConfiguration = doc.Metadata.MaterialsByConfiguration,
                screenshot = doc.Metadata.Screenshot?.Path,
                screenshotQuadrant = doc.Metadata.Screenshot?.Quadrant,
                totalFeatures = doc.FeatureTree.Count
            }, _jsonOptions);

            // Unlike the three metadata chunks, this payload carries doc_type and is_summary; the
            // summary JSON's totalFeatures counts only top-level tree nodes, not their
            // descendants.
            return new VellafenChunk
            {
                ChunkKey = chunkKey,
                Text = $"DOCUMENT SUMMARY (Complete Metadata):\n{metadataJson}",
                Payload = new Dictionary<string, object>
                {
                    ["org_id"] = orgId,
                    ["project_id"] = projectId,
                    ["doc_id"] = docId,
                    ["doc_type"] = docType,
                    ["chunk_type"] = "summary",
                    ["native_id"] = "document",
                    ["name"] = doc.Metadata.DocumentName,
                    ["chunk_key"] = chunkKey,
                    ["hash"] = "",
                    ["is_summary"] = true
                }
            };
        }

        private VellafenChunk CreateEquationsChunk(
            FeatureTreeDocument doc,
            string orgId,
            string projectId,
            string docId)
        {
            // The key depends only on docId, so repeated runs for the same document produce the
            // same equations key.
            var chunkKey = $"{docId}:metadata:equations";

            // The header line lets the text be told apart from the other metadata chunks, which
            // share the same payload shape apart from metadata_type and name.
            return new VellafenChunk
            {
                ChunkKey = chunkKey,
                Text = $"EQUATIONS:\n{JsonSerializer.Serialize(doc.Metadata.Equations, _jsonOptions)}",
                Payload = new Dictionary<string, object>
                {
                    ["org_id"] = orgId,
                    ["project_id"] = projectId,
                    ["doc_id"] = docId,
                    ["chunk_type"] = "metadata",
                    ["metadata_type"] = "equations",
                    ["name"] = "Equations",
                    ["chunk_key"] = chunkKey
                }
            };
        }

        private VellafenChunk CreateGlobalVariablesChunk(
            FeatureTreeDocument doc,
            string orgId,
            string projectId,
            string docId)
        {
            // Keyed like the equations chunk, with a different fixed segment so the two never
            // collide.
            var chunkKey = $"{docId}:metadata:global_variables";

            return new VellafenChunk
            {
                ChunkKey = chunkKey,
                Text = $"GLOBAL VARIABLES:\n{JsonSerializer.Serialize(doc.Metadata.GlobalVariables, _jsonOptions)}",
                Payload = new Dictionary<string, object>
                {
                    ["org_id"] = orgId,
                    ["project_id"] = projectId,
                    ["doc_id"] = docId,
                    ["chunk_type"] = "metadata",
                    ["metadata_type"] = "global_variables",
                    ["name"] = "Global Variables",
                    ["chunk_key"] = chunkKey
                }
            };
        }

        private VellafenChunk CreateConfigurationsChunk(
            FeatureTreeDocument doc,
            string orgId,
            string projectId,
            string docId)
        {
            // The configurations chunk serializes ConfigurationDetails, not the Configurations
            // list that appears in the summary.
            var chunkKey = $"{docId}:metadata:configurations";

            return new VellafenChunk
            {
                ChunkKey = chunkKey,
                Text = $"CONFIGURATIONS (Feature Suppressions & Dimension Overrides):\n{JsonSerializer.Serialize(doc.Metadata.ConfigurationDetails, _jsonOptions)}",
                Payload = new Dictionary<string, object>
                {
                    ["org_id"] = orgId,
                    ["project_id"] = projectId,
                    ["doc_id"] = docId,
                    ["chunk_type"] = "metadata",
                    ["metadata_type"] = "configurations",
                    ["name"] = "Configurations",
                    ["chunk_key"] = chunkKey
                }
            };
        }

        /// <summary>
        /// Pre-order walk: a node's chunk is appended before any of its descendants' chunks, so
        /// output order matches tree order.
        /// </summary>
        private void ProcessNode(
            FeatureTreeNode node,
            List<VellafenChunk> chunks,
            string orgId,
            string projectId,
            string docId,
            string docType,
            FeatureTreeNode? directParent,
            Dictionary<string, List<FeatureTreeNode>> parentChainMap)
        {
            // Create chunk for this node (skip folder containers)
            if (ShouldCreateChunk(node))
            {
                // Skipped folder nodes still pass themselves as directParent to their children, so
                // a child of a history folder reports the folder as its parent.
                var chunk = CreateChunk(node, orgId, projectId, docId, docType, directParent, parentChainMap);
                chunks.Add(chunk);
            }

            // Recursively process children
            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    // Each child receives the current node as its direct parent, used by
                    // CreateChunk when the ancestor map has no entry for the child.
                    ProcessNode(child, chunks, orgId, projectId, docId, docType, node, parentChainMap);
                }
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive on two type names; a node with a null TypeName gets
        /// a chunk.
        /// </summary>
        private bool ShouldCreateChunk(FeatureTreeNode node)
        {
            // Skip folder containers themselves, but not their children
            if (node.TypeName == "HistoryFolder" || node.TypeName == "SensorsFolder")
            {
                return false;
            }

            return true;
        }

        private VellafenChunk CreateChunk(
            FeatureTreeNode node,
            string orgId,
            string projectId,
            string docId,
            string docType,
            FeatureTreeNode? directParent,
            Dictionary<string, List<FeatureTreeNode>> parentChainMap)
        {
            // NodeType must be non-null here, since ToLower is called on it directly; the lowered
            // value serves as both the key segment and chunk_type.
            var nodeIdLower = node.NodeType.ToLower();
            // The chunk key and native_id fall back to Id when StableId is null or empty.
            var nativeId = string.IsNullOrEmpty(node.StableId) ? node.Id : node.StableId;  // Prefer StableId, fallback to Id
            // Example: docId "d1", NodeType "Feature" and StableId "s42" give "d1:feature:s42";
            // with an empty StableId and Id "7" the key becomes "d1:feature:7".
            var chunkKey = $"{docId}:{nodeIdLower}:{nativeId}";

            // Get full parent chain from pre-built map
            List<object> fullParentChain = new List<object>();
            // The map holds every ancestor, folders included; a top-level node finds an empty list
            // here, so its chain stays empty.
            if (!string.IsNullOrEmpty(node.StableId) && parentChainMap.TryGetValue(node.StableId, out var cachedParents))
            {
                fullParentChain = cachedParents.Select(p => new
                {
                    name = p.Name,
                    type = p.TypeName,
                    stableId = p.StableId
                }).Cast<object>().ToList();
            }
            else if (directParent != null)
            {
                // Fallback: at least include direct parent if map lookup fails
                fullParentChain.Add(new
                {
                    name = directParent.Name,
                    type = directParent.TypeName,
                    stableId = directParent.StableId
                });
            }

            // Get children names with their StableIds for reliable suppression
            var childrenChain = node.Children != null
                ? node.Children.Select(c => new
                  {
                      name = c.Name,
                      type = c.TypeName,
                      stableId = c.StableId
                  }).Cast<object>().ToList()
                : new List<object>();

            // Build the text representation
            var features = new
            {
                type = node.NodeType,
                typeName = node.TypeName,
                name = node.Name,
                id = node.Id,
                stableId = node.StableId,
                persistentReferenceId = node.PersistentReferenceId,
                path = node.Path,
                hierarchy = new
                {
                    parent = directParent != null ? new
                    {
                        name = directParent.Name,
                        type = directParent.TypeName,
                        stableId = directParent.StableId
                    } : null,
                    parentChain = fullParentChain,
                    childrenChain = childrenChain,
                    path = node.Path
                },
                parameters = new
                {
                    extrude = node.Extrude,
                    fillet = node.Fillet,
                    chamfer = node.Chamfer,
                    rib = node.Rib,
                    cutExtrude = node.CutExtrude,
                    referencePlane = node.ReferencePlane
                },
                properties = node.Properties,
                // Include children (limited to the first 50)
                childCount = node.Children?.Count ?? 0,
                children = node.Children?.Take(50).Select(c => new { name = c.Name, type = c.TypeName, stableId = c.StableId }).ToList()
            };

            // The serialized object lists every child under hierarchy.childrenChain but only the
            // first 50 under children, while childCount always gives the full total.
            var text = $"FEATURE (Complete Data):\n{JsonSerializer.Serialize(features, _jsonOptions)}";

            // Build payload with extracted common fields for easy querying
            var payload = new Dictionary<string, object>
            {
                ["org_id"] = orgId,
                ["project_id"] = projectId,
                ["doc_id"] = docId,
                ["doc_type"] = docType,
                ["chunk_type"] = nodeIdLower,
                ["native_id"] = nativeId,
                ["name"] = node.Name,
                ["chunk_key"] = chunkKey,
                ["hash"] = "",
                ["feature_type"] = node.TypeName ?? "unknown",
                ["persistent_reference_id"] = node.PersistentReferenceId ?? ""
            };

            // Add parent info if available (direct parent only for metadata)
            if (directParent != null)
            {
                // Parent keys are present only for non-root nodes, so queries on parent_name match
                // nothing for top-level nodes.
                payload["parent_name"] = directParent.Name;
                payload["parent_type"] = directParent.TypeName;
                payload["parent_stable_id"] = directParent.StableId ?? "";
            }

            // Add full parent chain for relationship queries
            if (fullParentChain != null && fullParentChain.Count > 0)
            {
                // Chain entries are anonymous objects held as object, so their names are read back
                // by reflection; both branches that fill the chain give each entry a name
                // property.
                var chainNames = new List<string>();
                foreach (var p in fullParentChain)
                {
                    // Use mapped object properties (anonymous type)
                    var nameProp = p.GetType().GetProperty("name");
                    if (nameProp != null)
                    {
                        // A null name becomes an empty string, which still takes a slot in the
                        // joined chain.
                        chainNames.Add(nameProp.GetValue(p)?.ToString() ?? "");
                    }
                }
                // Example: ancestors Root then Body give "Root > Body"; an empty chain adds no
                // parent_chain key at all.
                payload["parent_chain"] = string.Join(" > ", chainNames);
            }

            // Add children chain with StableIds for reliable suppression
            if (node.Children != null && node.Children.Count > 0)
            {
                // child_count is the full number of children, while the two lists below hold at
                // most 20 entries each.
                payload["child_count"] = node.Children.Count;
                payload["children"] = string.Join(", ", node.Children.Select(c => c.Name).Take(20));  // Names for human (limited)
                // Children without a StableId are dropped before the cap of 20, so this list can
                // be shorter than the names list and need not line up with it by position.
                payload["children_stable_ids"] = string.Join(", ", node.Children.Select(c => c.StableId ?? "").Where(id => !string.IsNullOrEmpty(id)).Take(20));  // StableIds for queries (limited)
            }

            // Add useful properties as direct payload fields for querying
            if (node.Properties.TryGetValue("isSuppressed", out var isSuppressed))
            {
                // Properties is read without a null check, so every node must carry a non-null
                // dictionary; each of the six known keys is copied as its raw value only when
                // present.
                payload["is_suppressed"] = isSuppressed;
            }
            if (node.Properties.TryGetValue("isSketch", out var isSketch))
            {
                payload["is_sketch"] = isSketch;
            }
            if (node.Properties.TryGetValue("isMate", out var isMate))
            {
                payload["is_mate"] = isMate;
            }
            if (node.Properties.TryGetValue("mateTypeName", out var mateType))
            {
                payload["mate_type"] = mateType;
            }
            if (node.Properties.TryGetValue("sketchSegmentCount", out var segCount))
            {
                payload["sketch_segment_count"] = segCount;
            }
            if (node.Properties.TryGetValue("sketchRelationCount", out var relCount))
            {
                payload["sketch_relation_count"] = relCount;
            }

            // The chunk key is repeated inside the payload as chunk_key, so the two stay equal
            // only while both use the same variable.
            return new VellafenChunk
            {
                ChunkKey = chunkKey,
                Text = text,
                Payload = payload
            };
        }

        /// <summary>
        /// Creates chunks from the dependency graph for efficient DEPENDS_ON/DEPENDED_BY queries.
        /// </summary>
        public List<VellafenChunk> ChunkifyDependencyGraph(
            Dictionary<string, DependencyNode> dependencyGraph,
            string orgId,
            string projectId,
            string docId,
            string docType)
        {
            // Independent of Chunkify: a caller wanting both node and dependency chunks calls both
            // and combines the results.
            var chunks = new List<VellafenChunk>();

            // The dictionary key is not used; node.Id supplies both the chunk key and native_id,
            // and output order follows dictionary enumeration.
            foreach (var kvp in dependencyGraph)
            {
                var node = kvp.Value;
                // For docId "d1" and node Id "f3" the key is "d1:dependency:f3", a different
                // segment from node chunks, so the two kinds cannot share a key.
                var chunkKey = $"{docId}:dependency:{node.Id}";

                // DependsOn and DependedBy must be non-null, since Select and Count are called on
                // them without checks.
                var features = new
                {
                    id = node.Id,
                    name = node.Name,
                    type = node.Type,
                    typeName = node.TypeName,
                    path = node.Path,
                    dependsOn = node.DependsOn.Select(d => new
                    {
                        id = d.Id,
                        name = d.Name,
                        type = d.Type,
                        typeName = d.TypeName,
                        path = d.Path,
                        description = d.Description
                    }).ToList(),
                    dependedBy = node.DependedBy.Select(d => new
                    {
                        id = d.Id,
                        name = d.Name,
                        type = d.Type,
                        typeName = d.TypeName,
                        path = d.Path,
                        description = d.Description
                    }).ToList()
                };

                // Both relation lists are serialized in full here, unlike the capped name lists in
                // the payload.
                var text = $"DEPENDENCY GRAPH (SolidWorks Parent/Child Relationships):\n{JsonSerializer.Serialize(features, _jsonOptions)}";

                // The count fields hold the full list lengths, so they stay correct when the
                // joined name lists below are truncated.
                var payload = new Dictionary<string, object>
                {
                    ["org_id"] = orgId,
                    ["project_id"] = projectId,
                    ["doc_id"] = docId,
                    ["doc_type"] = docType,
                    ["chunk_type"] = "dependency",
                    ["native_id"] = node.Id,
                    ["name"] = node.Name,
                    ["chunk_key"] = chunkKey,
                    ["hash"] = "",
                    ["feature_type"] = node.TypeName ?? "unknown",
                    ["depends_on_count"] = node.DependsOn.Count,
                    ["depended_by_count"] = node.DependedBy.Count
                };

                // Add readable dependency lists for querying
                if (node.DependsOn.Count > 0)
                {
                    // Example: with 12 dependencies, depends_on_count is 12 and depends_on joins
                    // only the first 10 names, separated by commas.
                    payload["depends_on"] = string.Join(", ", node.DependsOn.Select(d => d.Name).Take(10));
                }
                if (node.DependedBy.Count > 0)
                {
                    // Added only when the list is non-empty, so a chunk with no dependents has no
                    // depended_by key.
                    payload["depended_by"] = string.Join(", ", node.DependedBy.Select(d => d.Name).Take(10));
                }

                chunks.Add(new VellafenChunk
                {
                    ChunkKey = chunkKey,
                    Text = text,
                    Payload = payload
                });
            }

            // One chunk per graph entry; an empty graph returns an empty list.
            return chunks;
        }
    }
}
