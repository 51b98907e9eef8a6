using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Assembles the tool list sent to the model for a turn, gated by document kind, the
    /// account's plan and the turn's execution policy: write tools are offered only on
    /// model-changing turns; assembly tools are withheld from part/drawing documents on
    /// read-only turns; dependency tools are withheld from drawing documents on read-only turns.
    /// </summary>
    public sealed class ToolPackRouter
    {
        // The kind-independent reads offered on every turn.
        public static readonly System.Collections.Generic.IReadOnlyList<string> BaseTools = new[]
        {
            "get_doc_meta", "get_document_display_material", "list_features", "search_features", "get_feature_details",
            "get_feature_dimensions", "get_mass_properties",
            "get_selection", "set_selection", "clear_selection",
            // Semantic geometry inspection.
            "get_face_geometry", "get_body_topology", "get_shape_signature", "get_model_digest",
            "get_bounding_box", "get_custom_properties", "get_equations", "list_bodies",
            "measure_distance", "get_sketch_introspection",
            // Look at the active view.
            "capture_model_screenshot",
            // Frame/orient the view — view presentation only, nothing here mutates the model.
            "zoom_to_fit", "set_view_orientation",
            // Semantic geometry location and selection.
            "locate_face", "locate_edge", "locate_vertex", "select_entity_by_geometry", "find_holes", "find_dimensions",
        };
        public static readonly System.Collections.Generic.IReadOnlyList<string> AssemblyTools = new[]
        {
            "list_components", "get_component_details", "list_component_features",
            "search_component_features", "get_component_feature_details",
            "list_mates", "get_mate_details", "validate_mates", "find_mates_for_component",
            "check_interference", "get_assembly_status", "get_bom",
        };
        public static readonly System.Collections.Generic.IReadOnlyList<string> DependencyTools = new[]
        {
            "get_dependencies", "trace_feature_impact", "check_references",
            "check_external_refs",
        };
        public static readonly System.Collections.Generic.IReadOnlyList<string> ConfigTools = new[]
        {
            "list_configurations", "get_config_details", "switch_configuration",
        };

        // Edit targeting: resolve a plain design intent to one editable surface, and read
        // feature dimensions in bulk. Routed on model-changing turns only.
        public static readonly System.Collections.Generic.IReadOnlyList<string> EditTargetingTools = new[]
        {
            "resolve_edit_target", "get_feature_dimensions_bulk",
        };

        // Model snapshots: capture the model's feature/dimension state and diff two captures.
        // Routed on model-changing turns only.
        public static readonly System.Collections.Generic.IReadOnlyList<string> ModelSnapshotTools = new[]
        {
            "capture_model_snapshot", "diff_model_snapshot",
        };

        // Web and reference lookups, offered on every turn.
        public static readonly System.Collections.Generic.IReadOnlyList<string> WebTools = new[]
        {
            "web_search", "fetch_url", "lookup_engineering_table", "lookup_model_context",
            "list_materials",
        };

        // Document workflow tools that create, open, activate or close documents. Routed only
        // on a model-changing turn.
        public static readonly System.Collections.Generic.IReadOnlyList<string> DocumentWorkflowTools = new[]
        {
            "create_new_document", "open_component_part",
            "activate_document", "open_document", "close_document",
        };

        // Rebuild diagnostics on model-changing turns; the read-only checker otherwise.
        public static readonly System.Collections.Generic.IReadOnlyList<string> DiagnosticTools = new[]
        {
            "rebuild_and_collect_diagnostics", "get_whats_wrong",
        };

        public static readonly System.Collections.Generic.IReadOnlyList<string> TurnAuthoringTools = new[]
        {
            "update_plan", "propose_preliminary_design", "propose_design_concepts",
        };

        /// <summary>Worker-native feature-authoring tools, taken from the tool registry so the
        /// tool surface and the registry share one source of truth.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> NativeFeatureTools = AgentToolRegistry.NativeFeatureToolNames;

        public static readonly System.Collections.Generic.IReadOnlyList<string> AllTools =
            new System.Collections.Generic.List<string>(BaseTools)
                .Concat(AssemblyTools)
                .Concat(DependencyTools)
                .Concat(ConfigTools)
                .Concat(EditTargetingTools)
                .Concat(ModelSnapshotTools)
                .Concat(WebTools)
                .Concat(DocumentWorkflowTools)
                .Concat(Vellafen.Shared.ToolEntitlements.GatedTools)
                .Concat(DiagnosticTools)
                .Concat(TurnAuthoringTools)
                .Concat(AgentPromptPolicy.VbaToolNames)
                .Concat(NativeFeatureTools)
                .ToList();

        // The account's plan decides which entitlement-gated tools are offered.
        public ToolPackRouter() : this(null) { }

        public ToolPackRouter(string plan)
        {
            _plan = plan;
        }

        private readonly string _plan;

        /// <summary>Assembles the turn's tool list for a mode, resolving the mode into the
        /// turn's execution policy first.</summary>
        public System.Collections.Generic.IReadOnlyList<string> GetTools(string docType, string mode)
        {
            // The second Resolve argument is passed as false on this path.
            return GetTools(docType, TurnExecutionPolicy.Resolve(mode, false));
        }

        /// <summary>Assembles the turn's tool list from the turn's composed execution policy.</summary>
        public System.Collections.Generic.IReadOnlyList<string> GetTools(string docType, TurnExecutionPolicy policy)
        {
            // Every gate below reads the policy, so a null policy would silently route the wrong
            // tools.
            System.ArgumentNullException.ThrowIfNull(policy);

            var tools = new System.Collections.Generic.List<string>(BaseTools);

            // Assembly tools are offered for an assembly document, on any model-changing turn,
            // and when the document kind is unknown.
            bool model_is_assembly = string.Equals(docType, "Assembly", System.StringComparison.OrdinalIgnoreCase);
            bool is_model_changing = policy.CanMutate;
            // An empty or null docType counts as possibly an assembly, so the assembly tools are
            // offered.
            if (model_is_assembly || is_model_changing || string.IsNullOrEmpty(docType))
            {
                tools.AddRange(AssemblyTools);
            }
            // A gated capability is offered only on a plan that allows it.
            foreach (var gateTool in Vellafen.Shared.ToolEntitlements.GatedTools)
            {
                if (Vellafen.Shared.ToolEntitlements.AllowsPlan(gateTool, _plan))
                {
                    tools.Add(gateTool);
                }
            }
            tools.AddRange(ConfigTools);
            tools.AddRange(WebTools);
            // Exactly one diagnostic tool is offered: the rebuild on model-changing turns, the
            // read-only checker otherwise.
            if (is_model_changing)
            {
                tools.Add("rebuild_and_collect_diagnostics");
            }
            else
            {
                // The read-only checker over the open model.
                tools.Add("get_whats_wrong");
            }
            tools.Add("update_plan");
            // A drawing has dependency tools only on a model-changing turn.
            if (is_model_changing || !string.Equals(docType, "Drawing", System.StringComparison.OrdinalIgnoreCase))
            {
                tools.AddRange(DependencyTools);
            }

            // The single admission point for model-changing tools.
            if (policy.RoutesModelChangingTools)
            {
                tools.AddRange(DocumentWorkflowTools);
                tools.AddRange(ModelSnapshotTools);
                tools.AddRange(EditTargetingTools);
                // A native feature tool must both have a FeatureTool and be switched on; the
                // NativeFeatureTools list alone does not route it.
                foreach (var d in AgentToolRegistry.All)
                {
                    if (d.FeatureTool != null && NativeToolSwitches.IsEnabled(d.Name))
                    {
                        tools.Add(d.Name);
                    }
                }
            }

            // The flag is the inverse of the routing flag, meaning the turn does not route
            // model-changing tools.
            AgentPromptPolicy.AppendVbaToolsIfNeeded(tools, !policy.RoutesModelChangingTools);

            if (policy.ReceivesADesignBrief)
            {
                tools.Add("propose_preliminary_design");
            }
            // docType is lowered first, so "Drawing" is compared the same way as above.
            if (policy.OffersDesignConcepts && !string.Equals(docType?.ToLowerInvariant(), "drawing", System.StringComparison.OrdinalIgnoreCase))
            {
                tools.Add("propose_design_concepts");
            }

            // The per-turn mutation gate removes every tool the turn's policy refuses.
            tools.RemoveAll(name => TurnMutationGate.RefusesThisTurn(policy, name));

            // Distinct keeps the first position of each name, so the list order stays stable when
            // two packs share a tool.
            return tools.Distinct().ToList();
        }
    }
}
