/*
 * Declares three sets of tools kept apart from the probe list. find_tools loads deferred tools by
 * exact name. The implementation tools cover the sketch registry, VBA patterns, running a macro
 * and proposing design concepts. The advisor tools cover preliminary sizing, web search and page
 * fetch, engineering tables, indexed document text and the material library. Each set is read
 * through its own catalog property (FindTools, Implementation, Advisors) rather than concatenated
 * into Probes. Pattern keys come from VbaApiReference.PatternNameList, so get_vba_pattern and
 * emit_solidworks_macro quote the same key list.
 */
using Vellafen.AddIn.Core.Registry;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using System.Collections.Generic;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static partial class ProbeToolCatalog
{
    /// <summary>
    /// Returns one contract rather than an array and is read by the FindTools property, which
    /// builds it again on each read. The tools array must hold between 1 and 24 names, so a plan
    /// needing more than 24 tools has to be split across calls.
    /// </summary>
    private static ProbeToolContract FindToolsTool()
        => Tool(
            "find_tools",
            "Load VELLAFEN tools that are not in your current tool list. Most tools exist but are not loaded until you ask for them. The names are listed in your system prompt under NATIVE TOOL CATEGORIES and READ-ONLY PROBES — name EVERY tool the REST OF YOUR PLAN needs in ONE call, not just the next step: loading one tool and loading twenty cost exactly the same. The loaded tools arrive on the NEXT round, so a round whose only calls are this one and update_plan builds nothing and is a round spent for no geometry — issue it ALONGSIDE the work of that round, or at the first moment you can see what the plan will need. If a capability is listed there but you cannot see its schema, it is deferred — load it here rather than falling back to emit_solidworks_macro.",
            new
            {
                type = "object",
                properties = new
                {
                    tools = new
                    {
                        type = "array",
                        items = new { type = "string" },
                        minItems = 1,
                        maxItems = 24,
                        description = "Exact tool names, copied from NATIVE TOOL CATEGORIES / READ-ONLY PROBES in your system prompt. What you name is what loads — no search and no ranking, so nothing you did not ask for arrives. A name already loaded, or that does not exist, is reported back and costs nothing."
                    }
                },
                required = new[] { "tools" }
            });

    /// <summary>
    /// Builds the group returned by the Implementation property, a new array per call. The text
    /// after "e.g." comes from RegistryToolIds.ExampleList(4) in get_registry_tool_info and from
    /// ExampleList(2) in emit_solidworks_macro, so both follow that list. propose_design_concepts
    /// requires conceptCount, bounded 2 to 4.
    /// </summary>
    private static ProbeToolContract[] ImplementationTools()
    {
        // emit_solidworks_macro takes its vba description from VbaHostContract.ForVbaProperty and
        // limits targetScope to assembly or component_part; the targetRef* fields describe a
        // component_part target. The description of get_vba_pattern is an interpolated string, so
        // its pattern list is whatever PatternNameList holds when this array is built.
        return
        [
            Tool(
                "get_registry_tool_info",
                "Fetch verified SolidWorks API signatures and VBA for a SKETCH primitive — its ids are all sw.sketch.*, and list_registry_tools enumerates them. Every non-sketch feature has a native tool: call the native tool.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        tool_id = new
                        {
                            type = "string",
                            description = "Registry tool ID. The registry serves SKETCH operations only — e.g. " + RegistryToolIds.ExampleList(4) + ". Every non-sketch feature has a native tool; do not look one up here."
                        }
                    },
                    required = new[] { "tool_id" }
                }),

            Tool(
                "list_registry_tools",
                "List every SKETCH operation the registry documents, with a compact description each. Every non-sketch feature has a native tool; this registry does not describe one.",
                new
                {
                    type = "object",
                    properties = new { }
                }),

            Tool(
                "get_vba_pattern",
                "Fetch the SolidWorks VBA reference, or a code pattern. pattern_name='solidworks_api_reference' returns the full VBA rulebook — selection marks, parameter counts, operation codes — and is what to read BEFORE writing a macro for anything no native tool covers, so the first attempt is written from the API rather than from memory. The remaining keys are sketch-primitive patterns. Hole Wizard, Fillet edit, Circular Pattern and the other migrated features are NOT here — call create_hole_wizard / edit_fillet / create_circular_pattern directly.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        pattern_name = new
                        {
                            type = "string",
                            description = $"Allowed: {VbaApiReference.PatternNameList}. solidworks_api_reference = the whole VBA rulebook, ~30k tokens, fetch it once and only when you are about to improvise a macro; sketch_basics = lines/circles/dimensions; sketch_hole / sketch_hole_edit / sketch_hole_resize = point sketch for placement; sketch_hole_scaling = scaling per-instance hole points; sketch_rib = L-bracket fixture + open-profile rib sketch (use BEFORE calling create_rib when the part has no suitable rib geometry)."
                        }
                    },
                    required = new[] { "pattern_name" }
                }),

            Tool(
                "emit_solidworks_macro",
                "Run VBA for an operation NO native tool covers — the universal fallback, and the route named under each CAPABILITY BOUNDARY. NEVER for an operation any native tool lists under USE WHEN: native is typed, verified and faster. The macro RUNS on this call and the result you get back is the real one: feature-count delta, new rebuild errors, and the host's mutation receipt. A failed macro is rolled back automatically and you may rewrite and call again, or batch it with native tools in the same round. Do NOT paste macro bodies or ACTION_JSON lines in assistant message text — only use this tool.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        vba = new
                        {
                            type = "string",
                            description = VbaHostContract.ForVbaProperty
                        },
                        targetScope = new
                        {
                            type = "string",
                            @enum = new[] { "assembly", "component_part" },
                            description = "'assembly' (default) runs the macro in the ACTIVE document, Part or Assembly alike. Use 'component_part' only to edit a component INSIDE the active assembly."
                        },
                        reasoningSummary = new { type = "string", description = "Internal plan: probes used, targets, verification steps." },
                        finalUserSummary = new { type = "string", description = "What the user will see after success (plain language)." },
                        targetRefPid = new { type = "string", description = "When targetScope=component_part: component persistent id." },
                        targetRefComponentName = new { type = "string", description = "When targetScope=component_part: component instance name." },
                        targetRefPartPath = new { type = "string", description = "Required for component_part: path to the part document being edited." },
                        targetRefDocumentType = new { type = "string", description = "Optional: Part / Assembly." },
                        targetRefOwningAssemblyPath = new { type = "string", description = "Optional: owning assembly doc id." },
                        targetRefSketchName = new { type = "string", description = "Sketch feature name for sketch-edit macros when known." },
                        mateAssemblySteps = new { type = "string", description = "Optional: mate checks / repairs for assembly edits." },
                        vbaPatternNamesConsulted = new
                        {
                            type = "array",
                            items = new { type = "string" },
                            description = "Pattern keys you called get_vba_pattern for. Valid keys: " + VbaApiReference.PatternNameList + ". Leave it empty when you consulted none — never invent a key."
                        },
                        registryToolIdsConsulted = new
                        {
                            type = "array",
                            items = new { type = "string" },
                            description = "Registry tool ids consulted, if any. The registry serves SKETCH operations only — e.g. " + RegistryToolIds.ExampleList(2) + ". Leave empty for a non-sketch op: there is no registry entry to consult."
                        }
                    },
                    required = new[] { "vba", "targetScope", "executionSummary", "finalUserSummary" }
                }),

            Tool(
                "propose_design_concepts",
                "START HERE for a design brief whose form is still open — REQUEST SUFFICIENCY rule 3 and [CONTEXT].requestIntent say when that is. Call it FIRST, before create_new_document or any modeling: the host generates distinct design concepts with rendered images, the user picks one, and the build restarts with the chosen concept. After calling: stop — no more tools, one short sentence asking the user to pick.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        brief = new
                        {
                            type = "string",
                            description = "Optional: what the concepts should explore, in your words. The host sends the user's own request as the brief; this is added beside it as yours."
                        },
                        conceptCount = new
                        {
                            type = "integer",
                            minimum = 2,
                            maximum = 4,
                            description = "How many distinct concepts to generate (2-4, default 4)."
                        }
                    },
                    required = new[] { "conceptCount" }
                })
        ];
    }

    /// <summary>
    /// Builds the group read through the Advisors property, a new array per call. web_search embeds
    /// WebResearchBudget.ServerBudget as whole seconds: the (int) cast on TotalSeconds drops the
    /// fraction, so a 12.7 s budget reads as 12 s.
    /// </summary>
    private static ProbeToolContract[] AdvisorTools()
    {
        // Numeric ranges are enforced in the schemas: web_search maxResults 1–10, fetch_url
        // maxChars 500–40000, lookup_model_context maxResults 1–20. The defaults 5, 12000 and 6
        // appear only in description text. The table enum of lookup_engineering_table lists five
        // literal names, so adding a table means editing both this enum and the table list in its
        // description. list_materials takes only an optional contains filter.
        return
        [
            Tool(
                "propose_preliminary_design",
                "Turn a natural-language MECHANICAL DESIGN BRIEF into a grounded preliminary proposal with FIRST-CUT ENGINEERING NUMBERS (deterministic sizing — bolt group, shaft, bearing, drive torque) instead of inventing dimensions. Use when the user asks you to DESIGN or PROPOSE a structure from stated requirements (e.g. 'size the drive for a 200 kg payload at 0.5 m'), especially when a load/payload is given. In a read-only mode that is the whole job. In AGENT you only ever see this tool on a turn where propose_design_concepts is NOT offered — a picked-concept BUILD, where it grounds the numbers you are about to cut. Returns sized components, the assumptions made, and the clarifying questions to ask. It does NOT touch SolidWorks — it is reasoning support, not a build.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        requirement = new
                        {
                            type = "string",
                            description = "The natural-language design brief, verbatim (e.g. 'a 6th axis for a robotic arm that grips 50 kg of fabric, reach 400 mm, 6061 aluminum')."
                        },
                        materialOverride = new
                        {
                            type = "string",
                            description = "Optional material grade override (e.g. '4140', '316 stainless'). Omit to let the brief decide."
                        }
                    },
                    required = new[] { "requirement" }
                }),

            Tool("web_search",
                "Search the public web for information NOT in the CAD model. Use for current pricing, manufacturers/suppliers, lead times, standards (ANSI/ISO/ASME/DIN/JIS), thread/tap-drill tables, material alternatives, certifications, recent product specs, Toolbox/Hole Wizard naming, and version/environment-specific error messages. Do not use for selected geometry, model dimensions, feature names, rebuild health, or macro commit status. One search can take up to " + (int)Vellafen.Shared.WebResearchBudget.ServerBudget.TotalSeconds + " s, so send every query a decision needs in ONE round, and never search for a number the brief or your committed plan already fixes. Returns ranked results with title, url, snippet and a 1-based 'n' index. Cite each web fact inline as [n] only — do not paste a trailing Sources URL list.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        query = new
                        {
                            type = "string",
                            description = "Web search query. Be specific: include version, API/enum names, exact behavior; for cost/sourcing include part name, material, dimensions, region."
                        },
                        maxResults = new
                        {
                            type = "integer",
                            minimum = 1,
                            maximum = 10,
                            description = "How many results to return (1-10, default 5)."
                        }
                    },
                    required = new[] { "query" }
                }),

            Tool("fetch_url",
                "Read a public https page and return its text. Use it to FOLLOW a url web_search returned — the search snippet is rarely the whole answer. Markup is stripped; only https is fetched and private hosts are refused. Cite what you read as [n] against the search result it came from.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        url = new
                        {
                            type = "string",
                            description = "Absolute https URL to read."
                        },
                        maxChars = new
                        {
                            type = "integer",
                            minimum = 500,
                            maximum = 40000,
                            description = "Characters of page text to return (default 12000). truncated says whether more remains."
                        }
                    },
                    required = new[] { "url" }
                }),

            Tool("lookup_engineering_table",
                "Look up a standard engineering value instead of recalling one. Tables: metricThreads (ISO coarse: pitch, tap drill, close clearance hole, minor diameter), unifiedThreads (UNC: TPI, tap drill, clearance, in and mm), shaftHoleFits (ISO 286 hole-basis deviations for H7/g6, H7/h6, H7/k6, H7/p6, H8/f7, H11/c11 by diameter band), sheetGauge (gauge number to steel and aluminium thickness), pipeSchedule (NPS outside diameter and schedule 40/80 wall). Omit key to get the whole table; pass key for one row. Every table states its standard and its units. A value not in these tables is a web_search question, never a recollection.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        table = new
                        {
                            type = "string",
                            @enum = new[] { "metricThreads", "unifiedThreads", "shaftHoleFits", "sheetGauge", "pipeSchedule" },
                            description = "Which table to read."
                        },
                        key = new
                        {
                            type = "string",
                            description = "Optional row key exactly as the table lists it (e.g. 'M8', '1/4-20', 'NPS 2'). Omit for every row."
                        }
                    },
                    required = new[] { "table" }
                }),

            Tool("lookup_model_context",
                "Search the INDEXED TEXT of the open document — its notes, custom properties and extracted text — for something the model probes cannot read: a revision note, a supplier or spec reference, a written requirement, a name used in the file. It answers from what is written in the document, never from geometry: measure geometry with get_body_topology, get_mass_properties and the other probes. Returns ranked passages with a 1-based 'n' index, the same shape web_search returns; cite each one as [n].",
                new
                {
                    type = "object",
                    properties = new
                    {
                        query = new
                        {
                            type = "string",
                            description = "What you want answered, in the words the document would use."
                        },
                        maxResults = new
                        {
                            type = "integer",
                            minimum = 1,
                            maximum = 20,
                            description = "How many passages to return (1-20, default 6)."
                        }
                    },
                    required = new[] { "query" }
                }),

            Tool("list_materials",
                "List the material names THIS install actually has, grouped by SolidWorks classification. set_material accepts a name from this list and nothing else, so read it before naming a material you are not certain of rather than discovering the gap through a failed call. Pass contains to narrow to one family; omit it for the whole library. Same result shape as web_search.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        contains = new
                        {
                            type = "string",
                            description = "Optional substring of a material name or classification (e.g. 'steel', 'nickel'). Omit for every entry."
                        }
                    }
                })
        ];
    }
}
