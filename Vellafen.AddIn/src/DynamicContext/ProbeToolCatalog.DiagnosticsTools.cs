/*
 * Declares the diagnostic read tools: hole and dimension search, the FeatureManager What's Wrong
 * list, rebuild diagnostics, the feature dependency graph, impact tracing and reference checks.
 * Every entry is a name, the description text the model reads, and an anonymous object laid out as
 * a JSON schema. None of these schemas marks a parameter required, so which inputs matter is
 * carried only by the descriptions. Several descriptions name other tools (set_dimension,
 * set_equation, insert_fastener, get_sketch_introspection), so renaming a tool means updating
 * those mentions as well.
 */
using Vellafen.AddIn.Core.Registry;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static partial class ProbeToolCatalog
{
    /// <summary>
    /// Returns a fresh array each call. Probes concatenates it between the assembly and
    /// configuration groups, so its position in the combined list comes from that concatenation,
    /// not from here.
    /// </summary>
    private static ProbeToolContract[] DiagnosticsTools()
    {
        // find_dimensions keeps separate valueMm/toleranceMm and valueDeg/toleranceDeg pairs, and
        // the enum of its role parameter is SolidWorksProbeTools.DimensionRoles itself, so adding
        // a role there widens this schema with no edit here. get_dependencies,
        // trace_feature_impact, check_references and check_external_refs repeat the same
        // componentName/componentPid pair, so a caller can pass one component identity to each of
        // them.
        return
        [
            Tool(
                "find_holes",
                "Enumerate holes (cylindrical bores) in the active PART or across ALL components of the active Assembly. Returns each hole's featureName (pass to set_hole_diameter / edit_hole_wizard to resize), diameterMm, depthMm, axis, position, through-vs-blind, owning component, and whether it is UNFILLED (no coaxial fastener/shaft occupies it). `holes` is one row per cylindrical FACE, so a counterbore or countersink contributes several rows; `holeGroups` collapses each coaxial stack into ONE hole with entryDiameterMm, boreDiameterMm, totalDepthMm and its steps[], and `distinctHoleCount` is the number a drawing would call out. Count and chart holes from holeGroups, never from holes.length. Call it before insert_fastener. Occupancy is Assembly-only. Only bores between Ø1 and Ø60 mm are classified by default (diameterWindowMm in the reply); raise maxDiameterMm before concluding a part has no large bore.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        onlyUnfilled = new { type = "boolean", description = "When true, return only holes with no fastener/shaft occupying them." },
                        minDiameterMm = new { type = "number", description = "Optional lower bound on hole diameter (mm)." },
                        maxDiameterMm = new { type = "number", description = "Optional upper bound on hole diameter (mm)." }
                    }
                }),

            Tool(
                "find_dimensions",
                "Search EVERY driving dimension in the active document by value and by role, and hand back the selection-format name to pass straight to set_dimension. This is find_holes for dimensions: use it for 'which dimension is 40 mm', 'find the 6 mm wall thickness', 'every fillet radius', 'what drives the depth of this part'. Each row carries name ('D1@Sketch1'), valueMm (or valueDeg for angles), role (radius/distance/thickness/depth/angle/length/count), owner and driven. driven=true rows are reference-only and cannot be set. A row driven by an equation also carries drivenByEquation {index, expression, drivenBy} — set_dimension on it is overwritten on the next rebuild, so change the equation with set_equation instead. Search LENGTHS with valueMm+toleranceMm and ANGLES with valueDeg+toleranceDeg — the two never cross, so a millimetre window is never applied to a degree value. With no filter it returns every driving dimension, so narrow with valueMm+toleranceMm, role, or featureName when the model is large. Prefer this over calling get_feature_dimensions feature by feature when you do not already know which feature owns the number.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        valueMm = new { type = "number", description = "Return only dimensions measuring this value (mm for linear, degrees for angular)." },
                        toleranceMm = new { type = "number", description = "Half-window around valueMm, in MILLIMETRES (default 0.05). Widen it when the model is not modelled to exact numbers." },
                        valueDeg = new { type = "number", description = "Search ANGULAR dimensions for this value in DEGREES. valueMm never matches an angle and valueDeg never matches a length." },
                        toleranceDeg = new { type = "number", description = "Half-window around valueDeg, in DEGREES (default 0.5)." },
                        role = new { type = "string", @enum = SolidWorksProbeTools.DimensionRoles, description = "Return only this role." },
                        featureName = new { type = "string", description = "Return only dimensions owned by this feature (or its absorbed sub-features)." },
                        editableOnly = new { type = "boolean", description = "When true (default) omit driven/reference dimensions, which set_dimension cannot change." }
                    }
                }),

            Tool(
                "get_whats_wrong",
                "The FeatureManager What's Wrong list, straight from SOLIDWORKS: every feature it considers broken, each with its swFeatureError_e code and whether it is an error or only a warning. Ask this FIRST when a tree is broken - it is what SOLIDWORKS itself flags, not an inference from walking the tree. Rebuild before calling it if the document may be stale.",
                NoProperties),

            Tool(
                "rebuild_and_collect_diagnostics",
                "Run rebuild workflow and collect diagnostics (mate issues, feature warnings). Optional scope=active or component+assembly.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        scope = new { type = "string", description = "active (default) or component+assembly" },
                        componentName = new { type = "string", description = "Required for component+assembly scope: component name" },
                        componentPid = new { type = "string", description = "Required for component+assembly scope: component PRID" }
                    }
                }),

            Tool(
                "get_dependencies",
                "The parametric graph around a feature: everything upstream (dependsOn) and everything downstream (dependedBy), BOTH walked transitively — every row carries `depth` (1 = directly adjacent), and each direction reports its own completeness (dependsOnDepthScanned/dependsOnTruncated, depthScanned/truncated). equationDrivenBy lists the equations whose left-hand side is a dimension of this feature; equationDrives lists the equations that read one of its dimensions — a feature can be locked by an equation with no geometric parent. Editing this feature can break any dependedBy row, not just depth 1. Provide pid or name, or allFeatures=true to get the WHOLE model's adjacency in one call.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        featurePid = new { type = "string", description = "Feature persistent reference ID" },
                        featureName = new { type = "string", description = "Feature name" },
                        allFeatures = new { type = "boolean", description = "Return the whole feature graph (every feature with its direct dependsOn/dependedBy) plus every equation, in one call. Ignores pid/name." },
                        componentName = new { type = "string", description = "Read inside this assembly component instead of the active document" },
                        componentPid = new { type = "string", description = "Read inside this assembly component (PRID) instead of the active document" }
                    }
                }),

            Tool(
                "trace_feature_impact",
                "Trace impact of a feature edit by combining dependencies and likely affected assembly mates. Provide feature name/pid and optional component context.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        featurePid = new { type = "string", description = "Feature persistent reference ID" },
                        featureName = new { type = "string", description = "Feature name" },
                        componentName = new { type = "string", description = "Optional assembly component name context" },
                        componentPid = new { type = "string", description = "Optional assembly component PRID context" }
                    }
                }),

            Tool(
                "check_references",
                "Broken and dangling relations of a sketch, each row naming the entities it binds and its `index` into the SAME relation list get_sketch_introspection publishes, so the two join. applicable=false means the feature is not a sketch; indeterminate=true means the scan could not be read and the result proves NOTHING.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        featurePid = new { type = "string", description = "Feature persistent reference ID" },
                        featureName = new { type = "string", description = "Feature name" },
                        componentName = new { type = "string", description = "Read inside this assembly component instead of the active document" },
                        componentPid = new { type = "string", description = "Read inside this assembly component (PRID) instead of the active document" }
                    }
                }),

            Tool(
                "check_external_refs",
                "External document references of the active model: each row carries the owning feature, the referenced entity (with its PID when resolvable), the owning component and the reference data type, plus its status. Filter by featureName or entityPid to answer 'what out-of-document reference consumes this face'. indeterminate=true means the query could not run — status is UNKNOWN, not clean.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        featureName = new { type = "string", description = "Only return references owned by this feature" },
                        entityPid = new { type = "string", description = "Only return references bound to this entity PID" },
                        componentName = new { type = "string", description = "Read inside this assembly component instead of the active document" },
                        componentPid = new { type = "string", description = "Read inside this assembly component (PRID) instead of the active document" }
                    }
                })
        ];
    }
}
