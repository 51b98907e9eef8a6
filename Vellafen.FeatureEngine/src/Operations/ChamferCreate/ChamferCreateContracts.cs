/*
 * Declares the contract that describes create_chamfer to the dispatcher and to the agent that
 * calls it: when to use the tool, what it needs, what it guarantees, which errors it can return
 * with a recovery hint for each, and the JSON schema of its input. Nothing here executes; the
 * contract is static data read through the dispatch types. Input keys are in millimetres and
 * degrees. The alias lists and chamferType tokens come from ChamferCreateInputNormalizer, so the
 * advertised schema and the parser read the same spellings. The resolution hint steers probe calls
 * toward pids that must be spent in the very next call, while edgeSelector is resolved at use
 * time.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.ChamferCreate;

/// <summary>
/// Holds the contract as a single static field with no other state, so every reader sees the same
/// instance built once at type initialisation.
/// </summary>
public static class ChamferCreateContracts
{
    /// <summary>
    /// DocType is left null while UseWhen names both Part and Assembly documents. RequiresSelection
    /// is true, and StaticPreconditions lists which selection each mode needs and that
    /// edgeSelector, edgePids and vertexPids need none. The schema's required list is empty, so a
    /// call without distanceMm is not refused by the schema; it surfaces as VALIDATION_FAILED per
    /// ErrorTypes. Each ErrorTypes entry pairs a code with its cause and the next action, e.g.
    /// SILENT_FAILURE asks for a retry with distanceMm below the smallest adjacent face width.
    /// </summary>
    public static readonly NativeToolContract CreateChamfer = new()
    {
        UseWhen = "Create a NEW chamfer (bevel) feature on edge(s) or a vertex, in a Part document or on an edge/vertex of a component inside an Assembly. To change the distance of an existing chamfer, use edit_chamfer instead.",
        DocType = null,
        RequiresSelection = true,
        EntityInputAliases = ChamferCreateInputNormalizer.EntityInputAliases,
        PrimaryEntityField = "distanceMm",
        EntityIdentityFields = ChamferCreateInputNormalizer.EntityIdentityAliases,
        EntityResolutionHint =
            "• Edges, no probe call: pass edgeSelector — create_chamfer(distanceMm=2, edgeSelector='all sharp').\n" +
            "• Edge pids: locate_edge(direction='...') → 'edgePid', or select_entity_by_geometry(entityType='edge', direction='...') → 'pid' → create_chamfer(distanceMm=2, edgePids=['<pid>']).\n" +
            "• Circular edges (bore entry, flange OD; closed-loop circular or elliptical): locate_edge(edgeType='circle', direction='top'/'bottom') or select_entity_by_geometry(entityType='edge', edgeType='circle', approximateYMm=N).\n" +
            "• Vertex pids: locate_vertex(direction='top front right') → 'vertexPid', get_body_topology → vertices[i].pid, or get_selection.\n" +
            "• Spend a probed pid in the very next call, before it goes stale.",
        StaticPreconditions = [
            "EDGE selected for equal-distance, angle-distance and distance-distance, and as the seed for selectSimilarEdges; FACE selected for selectFaceEdges; VERTEX selected for vertex chamfers. edgeSelector, edgePids and vertexPids need no viewport selection.",
        ],
        Guarantees = [
            "Creates a new Chamfer feature in the part feature tree (featureCountDelta = 1).",
            "The selected edges/vertex receive the chamfer. SolidWorks rebuilds automatically after creation.",
        ],
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, warnings: string[], durationMs: int }",
        ErrorTypes = [
            new("PRECONDITION_FAILED",
                "No edge/vertex selected and no edgePids/vertexPids provided, or assembly doc without componentPath.",
                "Pass edgeSelector, or resolve edgePids/vertexPids as ENTITY RESOLUTION describes, then retry; in an assembly also pass componentPath."),
            new("VALIDATION_FAILED",
                "distanceMm missing or ≤ 0; or angle-distance chamfer missing angleDeg; or distance-distance missing distance2Mm; or chamferType is a value the tool does not recognize",
                "For an unrecognized chamferType, resend with one the message lists or omit it. Otherwise relay userFacingMessage to user and stop."),
            new("SILENT_FAILURE",
                "InsertFeatureChamfer returned no feature; the message leads with SolidWorks' reason.",
                "Read the adjacent face widths with get_body_topology and retry with a distanceMm below the smallest."),
            new("ERROR", "COM exception or unexpected failure", "Report to user."),
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                distanceMm = new
                {
                    type = "number",
                    description = "Chamfer distance D1 in MILLIMETRES — 2 mm is 2, never 0.002. Required.",
                },
                distance2Mm = new
                {
                    type = "number",
                    description = "Second chamfer distance D2 in MILLIMETRES for distance-distance chamfers only.",
                },
                angleDeg = new
                {
                    type = "number",
                    description = "Chamfer angle in DEGREES for angle-distance chamfers (30 for 30°). Triggers angle-distance mode automatically.",
                },
                chamferType = new
                {
                    type = "string",
                    @enum = ChamferCreateInputNormalizer.ChamferTypeTokens,
                    description = "Default 'equal', a symmetric 45° chamfer. Usually inferred from angleDeg/distance2Mm/vertexPids.",
                },
                flipDirection = new
                {
                    type = "boolean",
                    description = "Default false. Applied for distanceDistance only, where it swaps D1 and D2. No-op for equal and vertex chamfers (both symmetric). NOT applied for angleDistance — the call succeeds and returns a warning saying so.",
                },
                selectFaceEdges = new
                {
                    type = "boolean",
                    description = "Collect ALL edges of the face the user has ALREADY selected in the viewport. Requires that selection — with nothing selected use edgeSelector='all top' instead.",
                },
                selectSimilarEdges = new
                {
                    type = "boolean",
                    description = "Expand to all body edges parallel to the selected seed edge.",
                },
                componentPath = new
                {
                    type = "string",
                    description = "Assembly context: the component instance name (e.g. 'Crank Shaft final-1'), read from get_selection items[0].componentName. The tool enters Edit Part mode automatically.",
                },
                edgePids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Edge references to chamfer, from locate_edge, select_entity_by_geometry or a `candidates` entry. No UI selection needed. SAME ROUND ONLY: any feature that rebuilds the body retires references taken before it, so spend these in the round you got them. All must resolve or the call is refused whole. Prefer edgeSelector, which cannot go stale.",
                },
                vertexPids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Persistent reference IDs of vertices for vertex chamfers (CH-4). Obtain from locate_vertex(direction='...'), get_body_topology → vertices[i].pid, or get_selection. Automatically sets chamferType='vertex' when provided.",
                },
                edgeSelector = new
                {
                    type = "string",
                    description = "Geometric description of the edges, resolved inside the tool at use time against live topology — no probe call and nothing to go stale. Clears the viewport selection, so never pass it when that selection IS the target. Grammar: optional 'all' prefix + predicates + at most ONE ranking term. Predicates: sharp, notSharp, rounded, line, circle, arc, and ONE orientation — 'vertical', or 'parallel <axis>'/'along <axis>' with axis in x/y/z, +y/-y/+z/-z/+x/-x, or top/bottom/left/right/front/back. Orientation FILTERS by the direction the edge RUNS ALONG; a bare direction RANKS by POSITION (the edge furthest that way). Examples: 'all vertical sharp' (every unfilleted upright edge of a box — the 'sharp' floor excludes tangent seams and existing fillet boundaries), 'all parallel +z sharp', 'all top' (the four edges on the top face). Ranking: a direction, or longest/shortest, or largestRadius/smallestRadius (circular edges only). Without 'all' it targets exactly ONE edge and is REFUSED when several tie, listing each rival with the edgePid that picks it. 'all' alone is rejected."
                },
            },
            required = Array.Empty<string>(),
        },
    };
}
