/*
 * Assembles the tool catalog. Each group's builder produces an array of ProbeToolContract, and
 * Probes joins eight of them in a fixed order: planning, document reads, feature reads, geometry,
 * assembly, diagnostics, configuration, lifecycle. FindTools, Implementation and Advisors expose
 * the remaining groups on their own. Every contract is made through the two Tool overloads, which
 * turn a fixed string or a context-dependent function into the same description delegate. Apart
 * from the TypeFilterDescription constant, each member builds its result when read, so no state is
 * held between reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext
{
    internal static partial class ProbeToolCatalog
    {
        /// <summary>
        /// Shared by the typeIn of list_features and the typeFilter of list_component_features, so
        /// one edit changes both descriptions. Being const, it is folded into each use at compile
        /// time.
        /// </summary>
        private const string TypeFilterDescription = "Filter by feature kind, in ordinary words: 'extrude' (boss and cut), 'boss', 'cut', 'fillet', 'chamfer', 'hole', 'pattern', 'mirror', 'shell', 'revolve', 'sweep', 'loft', 'draft', 'rib', 'plane', 'sheetmetal'. A native tool name ('create_hole_wizard') works too. NOTE: a filtered result sets viewIsCompleteTree=false — it cannot prove a feature is absent, only that it is not in the filtered set.";

        /// <summary>
        /// The assembly group, built with new[] rather than a collection expression, which gives
        /// the same kind of array; Probes places it after the geometry tools. Only
        /// search_component_features requires an input (query). list_mates and get_mate_details
        /// take their schemas from PagingWithNameFilterProps and PidOrNameSchema.
        /// </summary>
        private static ProbeToolContract[] AssemblyTools()
        {
            // get_component_details, validate_mates and find_mates_for_component identify a
            // component through the same componentName/componentPid pair, while the component
            // feature tools use documentName/documentPid. In check_interference, the positive
            // minClearanceMm, the default top-level scope and its bound of 12 are stated in
            // description text only.
            return new[]
            {
                Tool(
                    "list_components",
                    "List assembly components (Assembly only). Recursive by default. Returns a flat paginated `items` list AND a nested `hierarchy` tree (subassembly nesting: each node has pid, name, type, configuration, childCount, and children[]). `referencedDocument` (on every item and hierarchy node) is the PART FILE, and the only thing that identifies a part: instance names are path-qualified when nested ('SubAsm-1/Bolt-3'), so two instances of one bolt never share a name. For \"list the components\" / \"the BOM\" / \"how many of each\", read `bom`: { rows[]: { document, configuration, quantity, suppressedQuantity }, distinctParts, unidentifiedInstances }, computed over ALL components, not the page. Walk `hierarchy` for an indented multi-level BOM. WHERE each component sits comes back on every item and hierarchy node: transformMm { translationMm [x,y,z], isRotated, plus eulerAnglesDeg and axesUnit when rotated } is its origin and orientation in ASSEMBLY space, and boundingBoxMm is its envelope there — so 'where is X', 'which parts are rotated', 'what is 50 mm above the base' are one call, not one call per component. isPatternInstance/isMirrored say the instance was generated rather than placed, and `solving` ('rigid'/'flexible') appears on sub-assembly components — a rigid sub-assembly moves as one unit, so move_component on its child will not move it.",
                    new
                    {
                        type = "object",
                        properties = new
                        {
                            recursive = new { type = "boolean", description = "When true (default), the flat items include nested subassembly components" },
                            includeHierarchy = new { type = "boolean", description = "When true (default), also return the nested `hierarchy` subassembly tree" },
                            includePlacement = new { type = "boolean", description = "When true (default), every row carries transformMm, boundingBoxMm, isPatternInstance, isMirrored and solving. Set false only to cut payload on a very large assembly." },
                            pageSize = new { type = "integer", description = "Page size" },
                            pageOffset = new { type = "integer", description = "Offset for paging" },
                            nameFilter = new { type = "string", description = "Case-insensitive substring of the instance name. Use it to confirm one component exists without paging: an assembly with more components than pageSize hides everything past the first page otherwise. viewIsCompleteTree is true only when the rows returned are the whole recursive set." }
                        }
                    }),

                Tool(
                    "get_component_details",
                    "ONE component's details (Assembly only). Returns referencedDocument, componentType, configuration, suppression/lightweight state, transformMm, boundingBoxMm, and when its part document is loaded: material, materialStatus, massG, volumeMm3, surfaceAreaMm2, density, centerOfMassMm. materialStatus separates Assigned/NotAssigned/DocumentNotLoaded/NotAPart/ReadFailed, so an absent material is never confused with an unread one. `dof` names the motion still free: remainingCount plus rotationAxes[] (pointMm + directionUnit) and translationDirections[] in assembly space. isPatternInstance/isMirrored/solving report how the instance got there and whether a sub-assembly is rigid or flexible. For every component at once use get_bom.",
                    new
                    {
                        type = "object",
                        properties = new
                        {
                            componentName = new { type = "string", description = "Instance name from list_components items[].name, e.g. 'plate-holes-1'." },
                            componentPid = new { type = "string", description = "Durable id from list_components items[].pid." }
                        }
                    }),

                Tool(
                    "list_component_features",
                    "List features from a referenced component document in the active assembly. Returns up to 100 features by default — enough to see the full feature tree of most part files in one call. Check totalCount; if > pageSize, pass pageToken to get the next page.",
                    new
                    {
                        type = "object",
                        properties = new
                        {
                            documentPid = new { type = "string", description = "Persistent reference ID for the component" },
                            documentName = new { type = "string", description = "Assembly component name, including instance suffix if needed" },
                            pageSize = new { type = "integer", description = "Max features to return (default 100). Increase only if totalCount exceeds this." },
                            pageOffset = new { type = "integer", description = "Offset for paging (default 0). Set to totalCount of prior page to fetch the next page." },
                            typeFilter = new { type = "string", description = TypeFilterDescription },
                            nameFilter = new { type = "string", description = "Filter by feature name substring" }
                        }
                    }),

                Tool(
                    "search_component_features",
                    "Search features inside a referenced component document in the active assembly.",
                    new
                    {
                        type = "object",
                        properties = new
                        {
                            documentPid = new { type = "string", description = "Persistent reference ID for the component" },
                            documentName = new { type = "string", description = "Assembly component name" },
                            query = new { type = "string", description = "Feature search query" }
                        },
                        required = new[] { "query" }
                    }),

                Tool(
                    "get_component_feature_details",
                    "Get feature details from a referenced component document in the active assembly.",
                    new
                    {
                        type = "object",
                        properties = new
                        {
                            documentPid = new { type = "string", description = "Persistent reference ID for the component" },
                            documentName = new { type = "string", description = "Assembly component name" },
                            featurePid = new { type = "string", description = "Feature persistent reference ID inside the component document" },
                            featureName = new { type = "string", description = "Feature name inside the component document" }
                        }
                    }),

                Tool(
                    "list_mates",
                    "List mates in assembly (Assembly only), INCLUDING mates authored inside sub-assemblies — those carry owningComponent and a path-qualified name ('SubAsm-1/Coincident1'), and an empty pid because they live in the sub-assembly's own document. Every row carries the mate's parameters, not just its name: mateAlignmentName, mateFlipped, mateCategory, and mateDistanceMm / mateAngleDeg (millimetres and degrees, never metres or radians) plus mateIsLimit with mateMinDistanceMm/mateMaxDistanceMm or mateMinAngleDeg/mateMaxAngleDeg for a limit mate. Each row also names WHICH components the mate joins — components (instance names) and componentRefs (name + pid + path) — so one call gives the whole mate graph and get_mate_details is only needed for the per-entity detail. completenessCaveat is non-null when a sub-assembly would not open — its mates are then genuinely missing from this list. nameFilter narrows to one mate by substring — use it to confirm a mate you just added, because past the first page an unfiltered list cannot show it.",
                    PagingWithNameFilterProps()),

                Tool(
                    "get_mate_details",
                    "Get mate details (Assembly only). Provide pid or name; a sub-assembly mate is named by its qualified path ('SubAsm-1/Coincident1') or its bare name. Adds entities[] to the same fields list_mates returns.",
                    PidOrNameSchema()),

                Tool(
                    "validate_mates",
                    "Validate assembly mate health and return status buckets (healthy, suppressed, over-defined, error). Covers sub-assembly mates too. Optional filters: componentName/componentPid, onlyIssues.",
                    new
                    {
                        type = "object",
                        properties = new
                        {
                            componentName = new { type = "string", description = "Optional component name to scope mate validation" },
                            componentPid = new { type = "string", description = "Optional component persistent reference ID to scope mate validation" },
                            onlyIssues = new { type = "boolean", description = "When true, returns only problematic mates" }
                        }
                    }),

                Tool(
                    "find_mates_for_component",
                    "Find mates that reference a specific assembly component.",
                    new
                    {
                        type = "object",
                        properties = new
                        {
                            componentName = new { type = "string", description = "Assembly component name" },
                            componentPid = new { type = "string", description = "Assembly component PRID" }
                        }
                    }),

                Tool(
                    "check_interference",
                    "Run global interference (clash) detection on the active Assembly. Returns interferenceCount, hasInterference, and a list of interferences, each with the interfering component names, the clash volumeMm3, WHERE it is (boundingBoxMm, assembly space) and its span on each axis (clashExtentMm.xMm/yMm/zMm). Overlap depth is whichever axis the parts actually push into each other along — quote that axis, never a single number derived from all three. isPossibleInterference distinguishes a coincident/possible flag from a solid overlap, and isFastener marks a clash SolidWorks attributes to a fastener — never report a possible interference as a real collision. `touchingPairs` lists the pairs that meet face-on-face with no shared volume: those are seated joints, not clashes, and they are the evidence that load-bearing parts actually meet. Optionally pass minClearanceMm to ALSO verify minimum clearance: measures the pairwise minimum distance between components and returns a `clearance` object with per-pair clearanceMm vs requiredMm, meets, and allMeet. Interfering pairs count as zero clearance; a pair that cannot be measured is `indeterminate` — NEVER claim the clearance requirement is met while indeterminate pairs remain, and note that zero interference is not the same as meeting a clearance. No input scans the whole assembly (clearance scope is bounded to top-level components; narrow it with componentNames). ASSEMBLY ONLY — SolidWorks exposes no interference manager on a part. For a multi-body part ask get_body_topology instead and read structure.islandCount: 1 means every body is connected, >1 means they are separate.",
                    new
                    {
                        type = "object",
                        properties = new
                        {
                            minClearanceMm = new { type = "number", description = "Optional required minimum clearance (mm, > 0). When set, the result gains a `clearance` object with per-pair measured clearance vs this requirement." },
                            componentNames = new { type = "array", items = new { type = "string" }, description = "Optional component instance names to clearance-check (from list_components). Default: all top-level components (bounded to 12)." }
                        }
                    })
            };
        }

        /// <summary>
        /// Read separately from Probes, so find_tools is not among the concatenated probes; each
        /// read builds a new contract.
        /// </summary>
        public static ProbeToolContract FindTools => FindToolsTool();

        /// <summary>
        /// The concatenation order fixes each tool's position in the list: update_plan comes first
        /// and the lifecycle tools last. Being expression-bodied, each read runs all eight builders
        /// and allocates a new list, so repeated reads repeat that work. No de-duplication is done,
        /// so a name declared in two groups would appear twice.
        /// </summary>
        public static IReadOnlyList<ProbeToolContract> Probes =>
            PlanningTools()
            .Concat(DocumentReadTools())
            .Concat(FeatureReadTools())
            .Concat(GeometryTools())
            .Concat(AssemblyTools())
            .Concat(DiagnosticsTools())
            .Concat(ConfigurationTools())
            .Concat(DocumentLifecycleTools())
            .ToList();

        /// <summary>
        /// Returns the ImplementationTools array typed as IReadOnlyList; each read builds a new
        /// array.
        /// </summary>
        public static IReadOnlyList<ProbeToolContract> Implementation => ImplementationTools();

        /// <summary>
        /// Same shape as Implementation, for the advisor group.
        /// </summary>
        public static IReadOnlyList<ProbeToolContract> Advisors => AdvisorTools();

        /// <summary>
        /// Wraps a fixed description in a function that ignores its context, so every contract
        /// stores a description function. The string is captured once, when the contract is built.
        /// </summary>
        private static ProbeToolContract Tool(string name, string description, object schema) =>
            new(name, _ => description, schema);

        /// <summary>
        /// Passes a context-dependent description through unchanged. Its text is produced each time
        /// the function is called with a ProbeToolSpecContext, not when the catalog is built, so
        /// routing can change it.
        /// </summary>
        private static ProbeToolContract Tool(string name, Func<ProbeToolSpecContext, string> description, object schema) =>
            new(name, description, schema);

        /// <summary>
        /// Schema for a tool with no inputs: an object type with an empty properties object and no
        /// required list. Each read builds a new anonymous object.
        /// </summary>
        private static object NoProperties => new
        {
            type = "object",
            properties = new { }
        };

        /// <summary>
        /// Formats a default for description text with at most four decimals and the invariant
        /// culture. So 0.5 prints as "0.5" rather than "0,5" under a comma-decimal culture, 1
        /// prints as "1", and 0.123456 rounds to "0.1235".
        /// </summary>
        private static string Number(double value) =>
            value.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Schema for list_features: paging plus typeIn and nameIn filters, none of them required.
        /// typeIn uses the shared TypeFilterDescription, and both filters warn that a filtered
        /// result cannot prove a feature is absent.
        /// </summary>
        private static object ListFeaturesSchema() => new
        {
            type = "object",
            properties = new
            {
                pageSize = new { type = "integer", description = "Page size (default 200 — enough for a whole part in one call)" },
                pageOffset = new { type = "integer", description = "Offset for paging" },
                typeIn = new { type = "string", description = TypeFilterDescription },
                nameIn = new { type = "string", description = "Filter by name. NOTE: a filtered result sets viewIsCompleteTree=false — it cannot prove a feature is absent, only that it is not in the filtered set." }
            }
        };

        private static object PagingProps() => new
        {
            type = "object",
            properties = new
            {
                pageSize = new { type = "integer", description = "Rows per page. DEFAULT 20 — a longer list is TRUNCATED at 20 unless you raise this. Compare totalCount against the rows you got back before concluding anything is absent." },
                pageOffset = new { type = "integer", description = "Row offset for paging (default 0). For the next page add pageSize to the pageToken you just used." }
            }
        };

        /// <summary>
        /// Paging schema with a case-insensitive name filter, used by list_mates. Its nameFilter
        /// wording is written about mates.
        /// </summary>
        private static object PagingWithNameFilterProps() => new
        {
            type = "object",
            properties = new
            {
                pageSize = new { type = "integer", description = "Rows per page. DEFAULT 20 — a longer list is TRUNCATED at 20 unless you raise this. Compare totalCount against the rows you got back before concluding anything is absent." },
                pageOffset = new { type = "integer", description = "Row offset for paging (default 0). For the next page add pageSize to the pageToken you just used." },
                nameFilter = new { type = "string", description = "Case-insensitive substring of the name. Use it to confirm one mate exists without paging: an assembly with more mates than pageSize hides everything past the first page otherwise. viewIsCompleteTree is true only when the rows returned are the whole matching set." }
            }
        };

        /// <summary>
        /// Lookup schema for get_mate_details. Neither pid nor name is required, and both
        /// descriptions speak of mates.
        /// </summary>
        private static object PidOrNameSchema() => new
        {
            type = "object",
            properties = new
            {
                pid = new { type = "string", description = "Base64 PID of the mate, from list_mates." },
                name = new { type = "string", description = "Mate name as it appears in the tree, e.g. \"Concentric1\". Use pid when two mates share a name." }
            }
        };

        /// <summary>
        /// Returns clause when IsRoutedIgnoringCase reports tool as routed, and an empty string
        /// otherwise, so the surrounding concatenation needs no branch. Example:
        /// ClauseIfRouted(ctx, "save_or_export", "x ") gives "x " when save_or_export is routed and
        /// "" otherwise.
        /// </summary>
        private static string ClauseIfRouted(ProbeToolSpecContext context, string tool, string clause)
            => context.IsRoutedIgnoringCase(tool) ? clause : "";

        /// <summary>
        /// The opened-Part tools that are actually exposed this run — naming one that is not loaded would send the model to
        /// a tool it cannot see, so with none offered this drops the examples rather than failing.
        /// </summary>
        private static string OpenedPartToolsClause(ProbeToolSpecContext context)
        {
            // The seven candidates are filtered in the listed order, so the example list keeps
            // this order whatever the routing.
            var exposed = new[] { "create_sketch", "locate_face", "create_boss_extrude", "create_cut_extrude", "create_hole_wizard", "create_fillet", "create_chamfer" }
                .Where(context.IsRoutedIgnoringCase)
                .ToList();
            // Worked example: with only create_sketch and create_fillet routed, the result is " —
            // e.g. create_sketch, create_fillet". The text of open_component_part follows it with
            // ". Returns ...". The leading space and dash make it read as a continuation of
            // "operate on it".
            return exposed.Count > 0 ? " — e.g. " + string.Join(", ", exposed) : "";
        }

        /// <summary>
        /// Builds the closing sentences of create_new_document from routing: one naming the ready
        /// authoring tools, then one pointing to insert_component. Either can appear without the
        /// other, and with neither the result is empty.
        /// </summary>
        private static string NextToolsSentence(ProbeToolSpecContext context)
        {
            // Only these three tools appear by name; the sentence refers to any other routed Part
            // tools generically.
            var ready = new[] { "create_sketch", "create_boss_extrude", "create_cut_extrude" }
                .Where(context.IsRoutedIgnoringCase)
                .ToList();
            // With create_sketch and create_cut_extrude routed, this yields "With a Part active
            // you can author it with create_sketch, create_cut_extrude and the other Part tools
            // offered this run. ". Each sentence ends in a space, so the next one can be appended
            // directly.
            var buildTail = ready.Count > 0
                ? "With a Part active you can author it with " + string.Join(", ", ready) + " and the other Part tools offered this run. "
                : "";
            // Checked independently of the ready list, so the insert_component sentence can follow
            // an empty buildTail.
            if (context.IsRoutedIgnoringCase("insert_component"))
            {
                buildTail += "To place a SAVED part into an assembly, use insert_component. ";
            }
            return buildTail;
        }

    }
}
