/*
 * Holds the static contract for the create_fillet tool: its input schema, preconditions,
 * guarantees, output shape, error types and routing guidance. The contract is data only.
 * FilletCreateFeatureTool returns this same object as its Contract. The alias sets for fields that
 * name geometry come from FilletCreateInputNormalizer, so the contract and the parser use the same
 * key lists. The schema lists only canonical property names, while the normalizer also accepts
 * many aliases and a unit hint; HonoursUnitHint is set to match that hint handling.
 */
namespace Vellafen.FeatureEngine.Operations.FilletCreate;

using Vellafen.FeatureEngine.Dispatch;

using SolidWorks.Interop.swconst;

/// <summary>
/// Contract for <c>create_fillet</c>.
/// </summary>
public static class FilletCreateContracts
{
    /// <summary>
    /// The contract is built once as a static readonly instance. The schema requires only radiusMm,
    /// and PrimaryEntityField also names radiusMm. DocType is null, which the trailing comment
    /// reads as part or assembly. The filletType enum leaves out 'variable', but the normalizer
    /// still maps 'variable', 'var' and start/end radii so that it can reject them; its message
    /// matches the text in StaticPreconditions. The error, usage and routing texts speak to the
    /// calling agent and describe what it should retry. They do not describe branches in this code.
    /// </summary>
    public static readonly NativeToolContract CreateFillet = new()
    {
        HonoursUnitHint = true,
        UseWhen =
            "Create a NEW 3D fillet on solid edges or faces — rounding an edge, breaking a " +
            "corner, blending between two faces. Constant, face and full-round fillets all " +
            "build here.",
        DocType = null,        // part or assembly
        RequiresSelection = true,
        InputSchema = new
        {
            type = "object",
            description =
                "Exactly one of edgeSelector / edgePids / a viewport selection names the edges of a constant fillet; " +
                "facePids (or a viewport selection) names the faces of a face or full-round fillet.",
            properties = new
            {
                radiusMm = new
                {
                    type = "number",
                    description =
                        "Fillet radius in MILLIMETRES (5 for 5 mm, never 0.005). Required and > 0 for every filletType, " +
                        "including fullround, whose actual radius SolidWorks derives from the three faces — pass any positive number there."
                },
                filletType = new
                {
                    type = "string",
                    @enum = new[] { "constant", "face", "fullround" },
                    description = "Default 'constant'. There is no 'variable' option."
                },
                tangentPropagation = new
                {
                    type = "boolean",
                    description = "Propagate the fillet to tangent edges. Default true."
                },
                componentPath = new
                {
                    type = "string",
                    description =
                        "Assembly only: the component instance name (e.g. 'Crank Shaft final-1'), from get_selection " +
                        "items[0].componentName. The tool enters Edit Part mode itself."
                },
                selectSimilarEdges = new
                {
                    type = "boolean",
                    description =
                        "With ONE seed edge selected in the viewport, fillet every edge parallel to it. Needs that selection; " +
                        "with nothing selected use edgeSelector instead."
                },
                edgeSelector = new
                {
                    type = "string",
                    description =
                        "PREFERRED over edgePids: a description of the edges, resolved inside this tool against the current model, " +
                        "so it needs no probe call and cannot go stale. Grammar: optional 'all' + predicates + at most one ranking term. " +
                        "Predicates: sharp, notSharp, rounded, line, circle, arc, and ONE orientation — 'vertical', or 'parallel <axis>'/'along <axis>' " +
                        "with axis in x/y/z, +y/-y/+z/-z/+x/-x, or top/bottom/left/right/front/back. An orientation FILTERS by the direction " +
                        "the edge runs along; a bare direction RANKS by position (the edge furthest that way). Ranking: a direction, " +
                        "longest/shortest, or largestRadius/smallestRadius (circular only). Two rankings or two orientations in one selector " +
                        "is rejected. Examples: 'all sharp' (every unfilleted edge), 'all vertical sharp' (the upright edges of a box), " +
                        "'all top' (the four edges on the top face), 'longest'. WITHOUT 'all' it targets exactly one edge and refuses a tie, " +
                        "listing each rival's edgePid; 'all' alone is rejected as too broad. Ignored for filletType 'face'/'fullround'."
                },
                edgePids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description =
                        "Edge references from locate_edge, select_entity_by_geometry or a `candidates` entry, for the one edge a selector " +
                        "cannot name. SAME ROUND ONLY: any feature that rebuilds the body retires references taken before it, so spend " +
                        "these in the round you got them. All must resolve or the call is refused whole; if all are dead and edgeSelector " +
                        "was passed too, the selector rescues it."
                },
                facePids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Face references from locate_face. Face fillet: [face1, face2]. Full-round: [side1, centre, side2]."
                }
            },
            required = new[] { "radiusMm" }
        },
        EntityInputAliases = FilletCreateInputNormalizer.EntityInputAliases,
        EntityIdentityFields = FilletCreateInputNormalizer.EntityIdentityAliases,
        PrimaryEntityField = "radiusMm",
        StaticPreconditions =
        [
            "Variable-radius fillets do not build on this host — every documented API path was " +
            "live-probed and returns no feature. filletType='variable' and " +
            "startRadiusMm/endRadiusMm are rejected before anything runs. Build a constant " +
            "radius and say the taper was not applied; a macro cannot do it either."
        ],
        Guarantees =
        [
            "Creates one Fillet feature (featureCountDelta = 1). If SolidWorks refuses the " +
            "edges as one feature they are split into groups it accepts: featureCountDelta " +
            "counts them, featureName is the first, and a warning gives SolidWorks' reason " +
            "and how many stay sharp."
        ],
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, warnings: string[], durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec("PRECONDITION_FAILED",  "No edge or face was named, too few faces for the requested filletType, or an assembly document with no componentPath.",                               "The message names which of those it was. For 'is ambiguous — N edges tie' you asked for one edge and several matched: repeat the selector with an 'all' prefix if you meant the family, or take an edgePid from the candidates list on the result if you meant one."), new ErrorTypeSpec("TARGET_STALE",         "An edgePid or facePid no longer resolves.", "'a rebuild invalidated' means the reference expired — re-issue with edgeSelector, which resolves at use time and cannot go stale. 'the value never decoded' means the string arrived mangled — resend it exactly as it was returned and do not re-probe."), new ErrorTypeSpec("VALIDATION_FAILED",      "radiusMm missing or <= 0, or a variable-radius fillet was requested.",                                               "Send a positive radiusMm. For the variable-radius case, retry once with filletType='constant'."), new ErrorTypeSpec("SILENT_FAILURE",        "FeatureFillet returned no feature; the message leads with SolidWorks' reason.", "Read the adjacent face widths with get_body_topology and retry with a radiusMm below the smallest, or with edgeSelector='all sharp', which excludes fillet-boundary arcs by construction."),
            new ErrorTypeSpec("ERROR", "COM exception or unexpected failure", "Report to user.")
        ],
        UsageNotes =
        [
            "success=true means the fillet exists. Do not re-fillet from a screenshot — vision misreads fillet boundaries as sharp lines.",
            "get_body_topology's filletableSharpEdgeCount counts only straight edges long enough to target that do not already touch a fillet face. 0 means no long straight unfilleted edges remain, NOT that every fillet asked for exists — judge completeness against the request."
        ],
        RoutingHints =
        [
            "The fillet already exists and only its radius changes → edit_fillet; several of them → edit_fillet_batch.",
            "Nobody has picked anything: resolve the geometry yourself with edgeSelector, or locate_edge → edgePids, or locate_face → facePids.",
            "A closed-loop circular edge is reachable through locate_edge(edgeType='circle') without vertex endpoints.",
            "get_selection reporting type '__ComObject' or 'swSelType_1' is still an Edge — the pid resolves."
        ],
        Composition =
            "To fillet what a previous fillet left behind, call create_fillet(edgeSelector='all sharp') " +
            "again — it re-reads the topology, so the consumed edges are simply gone from the answer and " +
            "there is no pid to refresh."
    };
}
