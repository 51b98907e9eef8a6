/*
 * Describes and runs the create_sketch tool, which draws a new 2D sketch on a plane or a planar
 * face of a Part. The static contract supplies the metadata, input schema and recovery text that
 * callers read. The tool class holds no logic of its own and makes three hand-offs. The input JSON
 * goes to SketchCreateInputNormalizer.Parse. The resulting spec and document go to a new
 * SketchCreateExecutor. The result then goes through
 * Context.ToolBatchScope.NoteSketchCreationOutcome, whose return value replaces it. The only
 * shared state is the single Instance and the one static contract object it returns.
 */
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>
/// This holds the published contract for create_sketch. It covers input fields, guarantees, error
/// kinds with recovery advice, and usage notes for each entity kind. It is static because the same
/// description is served for every call and every document.
/// </summary>
public static class SketchCreateContracts
{
    /// <summary>
    /// Built once when the class is first used. The enum list comes from
    /// SketchEntityKindMap.Vocabulary and the units text from LinearUnits.SupportedHints, both read
    /// at that moment, so they appear here exactly as those members held them then.
    /// RequiresSelection is false and PrimaryEntityField is null because the target usually comes
    /// from plane, facePid or faceSelector; only useSelectedFace depends on an existing selection.
    /// The schema itself requires only "entities", so the one-target rule and most per-type
    /// coordinate roles are stated only in description text, not as schema constraints.
    /// </summary>
    public static readonly NativeToolContract CreateSketch = new NativeToolContract
    {
        HonoursUnitHint = true,
        UseWhen =
            "Author a NEW 2D sketch profile natively, on a plane or planar face only — for a " +
            "sketch in 3D space use create_3d_sketch instead.",
        DocType = swDocumentTypes_e.swDocPART,
        RequiresSelection = false,
        PrimaryEntityField = null,
        EntityIdentityFields = SketchCreateAliases.NamedTargetKeys,
        StaticPreconditions = new[]
        {
            "Assembly context is not supported.",
            "No sketch may already be open in edit mode (the tool opens its own sketch).",
            "faceSelector requires an existing solid body to pick the face from (e.g. after a boss extrude).",
            "The face target must be PLANAR — a cylindrical, conical, toroidal or spherical face cannot host a 2D sketch and is refused before anything is drawn.",
        },
        Guarantees = new[]
        {
            "A new sketch feature appears in the Part tree immediately; the tool exits the sketch.",
            "The profile is validated closed (within 0.1 mm, with snap-closure) when requireClosed is true (default); if it is NOT closed, PRECONDITION_FAILED names the exact gaps in `gaps` and `sketchKept` says whether the sketch survived (it does for a single gap, an overlap, and a segment SolidWorks dropped; its name comes back as featureName so the sketch-repair tools can target it).",
            "featureName returned is the sketch name.",
            "EditRebuild3 runs automatically after creation.",
        },
        AfterFailure =
            "Read userFacingMessage and `sketchKept`. sketchKept=false: the failed sketch is gone — " +
            "correct ONLY the endpoint coordinates named in `gaps` and call create_sketch again. " +
            "sketchKept=true: the sketch is still there under featureName — close the gap on it with " +
            "sketch_trim_corner / sketch_extend / add_sketch_relation / sketch_move_entities, or " +
            "call delete_feature on it before drawing a replacement, so attempts never stack. " +
            "When specClosed=true the coordinates already closed — re-sending them changes nothing; " +
            "read the built segments with get_sketch_introspection instead. " +
            "For a missing field, add it and retry once.",
        OutputShape =
            "{ success: bool, featureName: string (the new sketch name; on a closure refusal, the kept sketch), featureCountDelta: int, userFacingMessage: string, warnings: string[], durationMs: int, closed: bool, specClosed: bool, gaps: [{ kind, atXmm, atYmm, distanceMm }], sketchKept: bool, dimensions: [{ name, value, unit }] (fullyDefine=true: the driving dimensions it added, by the name set_equation links) }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "Doc is not a Part; a sketch is already open; neither plane nor useSelectedFace given (or both); useSelectedFace=true with nothing selected; the target face is curved, not planar; an entity is missing required coordinates",
                "Read userFacingMessage and correct the input (add plane, pick a PLANAR face, or fix coordinates). Retry once."),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "The sketch opened but no sketch feature appeared — plane/face cannot host a 2D sketch",
                "Pick a valid plane (front/top/right) or a planar face, then retry."),
            new ErrorTypeSpec(
                "ERROR",
                "Could not select the plane/face, or a CreateLine/CreateCircle/CreateArc call threw",
                "Verify the plane name and that the coordinates are plausible. Report to user if it persists."),
        },
        UsageNotes = new[]
        {
            "line {x1,y1,x2,y2} — straight segment.",
            "centerline {x1,y1,x2,y2} — always construction (dashed), used as revolve axis / symmetry ref; constructionGeometry on it is redundant.",
            "midline {midX(cx),midY(cy),endX(x2),endY(y2)} — line specified by its midpoint and one endpoint; SW mirrors to the opposite endpoint.",
            "rectangle {x1,y1,x2,y2 opposite corners} — corner rectangle (decomposed to 4 lines).",
            "centerRectangle {cx,cy,x2,y2 (one corner)}.",
            "3pointCornerRectangle {x1,y1,x2,y2 (first edge), x3,y3 (third corner)}.",
            "3pointCenterRectangle {cx,cy,x2,y2 (edge midpoint), x3,y3 (corner)}.",
            "parallelogram {x1,y1,x2,y2 (first edge), x3,y3 (width direction point)}.",
            "circle {cx,cy,radius|diameter}.",
            "perimeterCircle {x1,y1,x2,y2,x3,y3} — circle through the three points.",
            "arc (centerpointArc) {cx,cy,startX,startY,endX,endY,direction}.",
            "threePointArc {x1,y1 (start), x2,y2 (mid), x3,y3 (end)}.",
            "tangentArc {x2,y2 (through/mid), x3,y3 (end)} — arc tangent to the previous entity; start resolved automatically.",
            "straightSlot {x1,y1,x2,y2 (cap centre endpoints), width}.",
            "centerpointStraightSlot {cx,cy (slot centre), x2,y2 (one cap centre), width}.",
            "3pointArcSlot {x1,y1,x2,y2 (mid), x3,y3 (arc end), width}.",
            "centerpointArcSlot {cx,cy (arc centre), x2,y2 (arc start), x3,y3 (arc end), width, direction}.",
            "polygon {cx,cy (centre), x2,y2 (vertex/reference point), numSides, inscribed}.",
            "ellipse {cx,cy (centre), x2,y2 (major axis endpoint), x3,y3 (minor axis endpoint)} — construction axes auto-removed.",
            "partialEllipse {cx,cy,x2,y2 (major endpoint), x3,y3 (minor endpoint), startAngleDeg, endAngleDeg} — or sweepFraction (e.g. 0.5 for half).",
            "equationCurve {yExpression, rangeStart, rangeEnd} — explicit y=f(x); range/formula strings use document mm (NOT metres). Example: yExpression='10*sin(x/10)', rangeStart='0', rangeEnd='100'.",
            "sketchText {x,y,text, charHeight} — charHeight in mm.",
            "parabola {x1,y1 (focus), x2,y2 (apex), x3,y3 (curve start), x4,y4 (curve end)}.",
            "conic {x1,y1 (start), x2,y2 (end), x3,y3 (apex = virtual vertex / tangent intersection), rho} — NOT the parabola focus/apex/start/end layout.",
            "spline {points, simulateNaturalEnds}.",
            "point {x,y} — sketch reference point.",
            "fillet {vertexX,vertexY,filletRadius} — round the corner where two drawn segments meet.",
            "chamfer {vertexX,vertexY,chamferDistance,chamferAngleDeg|chamferDistance2}.",
        },
        Composition =
            "create_sketch → create_boss_extrude for a solid, or create_cut_extrude for a " +
            "pocket/hole, in the SAME round with sketchName omitted — calls run in emission order, " +
            "so the extrude/cut takes the sketch this one creates.\n" +
            "HOLES / POCKETS / SLOTS AT COORDINATES ON A FACE, ANY count and ANY position " +
            "(autonomous, no human click):\n" +
            "  Step 1 — create_sketch(faceSelector='bottom', positionRef='faceCenter', " +
            "entities=[{type:'circle', cx:X, cy:Y, radius:R}, ...]) — one circle per hole.\n" +
            "  Step 2, same round — create_cut_extrude(endCondition='through_all') — cuts all holes at once.\n" +
            "For threaded/counterbore/countersink (Toolbox) holes use create_hole_wizard(faceSelector=...) instead.",
        RoutingHints = new[]
        {
            "The path leaves the plane → create_3d_sketch, NOT create_sketch.",
            "A hole or pocket profile becomes material removal only when create_cut_extrude follows — a circle-only sketch must never be boss-extruded.",
            "Targeting a face during an autonomous build → create_sketch(faceSelector=…). set_selection on a FEATURE does not select a FACE.",
        },
        InputSchema = new
        {
            type = "object",
            description = @"Exactly one sketch target: plane OR facePid OR faceSelector OR useSelectedFace=true. The tool makes the selection itself for the first three.",
            properties = new
            {
                plane = new
                {
                    type = "string",
                    description = @"Plane to sketch on. Standard planes: 'front', 'top', or 'right' (aliases: xy/xz/yz). Reference planes: the exact featureName returned by create_reference_plane (e.g. 'Plane1'). Standard-plane axes in MODEL space (live-measured, SW 2025): front → sketch +x=+X, +y=+Y (normal +Z); top → sketch +x=+X, +y=−Z (normal +Y); right → sketch +x=−Z, +y=+Y (normal +X). NOTE the sign trap: a 'top' sketch's +y runs NEGATIVE Z, so a footprint drawn at y=0..90 on 'top' occupies model Z=0..−90. Anything you later add on the 'front' plane must reach into −Z to touch it (see flipDirection on create_boss_extrude/create_cut_extrude).",
                },
                useSelectedFace = new
                {
                    type = "boolean",
                    description = "Set true to sketch on the currently-selected planar face. Select the face first.",
                },
                facePid = new
                {
                    type = "string",
                    description = @"Exact persistent face reference from get_selection, or a tied candidate's from locate_face — for a face no faceSelector token names.",
                },
                faceSelector = new
                {
                    type = "string",
                    description = @"Autonomous face pick, resolved fresh on every call (Part, no human selection needed). Tokens: front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x, largest/smallest, outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper. The curved tokens (outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper) are REFUSED here before anything is drawn — a 2D sketch opens on a plane or a PLANAR face only, so this tool takes the directional and largest/smallest tokens. Resolves the outermost matching face and opens the sketch on it — use this to place holes/pockets at coordinates on a face during a build. Mutually exclusive with plane / facePid / useSelectedFace.",
                },
                positionRef = new
                {
                    type = "string",
                    description = @"What the entity coordinates are measured FROM when sketching on a FACE. ""faceCenter"" = the face's actual centre — the tool measures the face and translates every coordinate for you, so cx:0,cy:0 is dead centre and cx:20 is 20 mm from the middle. Use it for 'a hole in the centre of the top face' and for anything else positioned relative to the face. Omitted/""sketchOrigin"" (default) = SolidWorks' native face-sketch origin, i.e. the MODEL ORIGIN PROJECTED onto the face, which is NOT the face centre unless the part is modelled about the origin — geometry then lands off-centre by that offset and the call still reports success, naming the offset in a warning. Sending anchorX/anchorY on a face target and omitting this field measures from ""faceCenter"", because an anchor has no meaning against the model origin. Rejected on plane / refPlaneName targets: a plane has no centre.",
                },
                anchorX = new
                {
                    type = "number",
                    description = "Optional, positionRef=\"faceCenter\" only. Shifts the whole profile's origin this far along the face sketch's X axis from the face centre, in the same unit as the entity coordinates (mm by default). Rejected with the default sketchOrigin datum — add the offset to the coordinates instead.",
                },
                anchorY = new
                {
                    type = "number",
                    description = "Optional. Same as anchorX, along the face sketch's Y axis.",
                },
                units = new
                {
                    type = "string",
                    description = $"Coordinate units: {LinearUnits.SupportedHints} ('mm' default). All entity coordinates use this unit. Any OTHER value is REJECTED — omit rather than guess.",
                },
                entities = new
                {
                    type = "array",
                    description =
                        "Ordered list of 2D entities to draw, in the target's local 2D frame. Each item " +
                        "has a 'type' and the coordinate fields for that type. Lines sharing endpoints form " +
                        "a closed contour.",
                    items = new
                    {
                        type = "object",
                        properties = new
                        {
                            type = new
                            {
                                type = "string",
                                @enum = SketchEntityKindMap.Vocabulary,
                                description = "Which entity this is. The roles of x1..y4 below are read from it.",
                            },
                            cornerRadius = new
                            {
                                type = "number",
                                description = "rectangle and centerRectangle only. Optional. Radius of all four corners in mm; omit or 0 = square corners. One number rounds all 4 corners in this same call — use it for a MACHINED POCKET's minimum internal radius (the cutter radius) rather than chasing the rectangle with get_sketch_introspection + four sketch_fillet calls. Must be under half the rectangle's shorter side. On any OTHER shape (rotated 3-point rectangles, parallelogram, polygon) it is REJECTED with a clear error, never silently ignored.",
                            },
                            x1 = new
                            {
                                type = "number",
                                description = "Start X / focus X (parabola) / cap-centre X (straightSlot) / arc start X (centerpointArcSlot) / perimeter pt1 X (perimeterCircle) / corner X (rectangle / 3-pt rectangles) / conic start X / midline midpoint X",
                            },
                            y1 = new { type = "number", description = "Start Y — see x1" },
                            x2 = new
                            {
                                type = "number",
                                description = "End X / arc start X / 3-pt mid X / opp-corner X / apex X (parabola) / cap-centre X 2 (straightSlot) / one-cap-centre X (centerpointStraightSlot) / edge-mid X (3pointCenterRectangle) / centre X (centerpointArcSlot) / vertex X (polygon) / major-axis endpoint X (ellipse/partialEllipse) / conic end X / midline endpoint X",
                            },
                            y2 = new { type = "number", description = "End Y — see x2" },
                            x3 = new
                            {
                                type = "number",
                                description = "Arc end X / 3-pt arc end X / curve start X (parabola) / apex=virtual-vertex X (conic) / minor-axis endpoint X (ellipse/partialEllipse) / perimeter pt3 X / 3rd corner X (3-pt rectangles) / arc-end X (centerpointArcSlot / 3pointArcSlot)",
                            },
                            y3 = new { type = "number", description = "Arc end Y — see x3" },
                            x4 = new { type = "number", description = "Parabola curve end X (focus, apex, start, END)" },
                            y4 = new { type = "number", description = "Parabola curve end Y" },
                            cx = new { type = "number", description = "Centre X — alias for x1 on circle/arc/polygon/ellipse/centerRectangle/centerpointStraightSlot/centerpointArcSlot" },
                            cy = new { type = "number", description = "Centre Y — alias for y1" },
                            radius = new { type = "number", description = "circle/arc radius (or pass diameter)" },
                            diameter = new { type = "number", description = "circle diameter (alternative to radius)" },
                            direction = new
                            {
                                type = "number",
                                description = "Centerpoint-arc / centerpointArcSlot sweep: 1 = CCW (default), -1 = CW",
                            },
                            tangent = new
                            {
                                type = "boolean",
                                description = "arc / threePointArc: make this arc tangent-continuous with the previous entity — alternative to the tangentArc type",
                            },
                            width = new { type = "number", description = "Slot overall width (slot height, i.e. cap-circle diameter)" },
                            numSides = new { type = "integer", description = "polygon: number of sides (3–40)" },
                            inscribed = new
                            {
                                type = "boolean",
                                description = "polygon: true (default) = (x2,y2) is a vertex on the circumscribed circle, circumradius = dist(centre, x2y2); false = (x2,y2) is an edge midpoint on the inscribed circle, inradius = dist(centre, x2y2)",
                            },
                            startAngleDeg = new { type = "number", description = "partialEllipse: start angle in degrees (0 = positive major-axis direction)" },
                            endAngleDeg = new { type = "number", description = "partialEllipse: end angle in degrees" },
                            rho = new
                            {
                                type = "number",
                                description = "conic shape factor (0-1, default 0.5): 0.5=parabola, <0.5=ellipse, >0.5=hyperbola. The rho/shoulder point on the curve is derived from apex+rho.",
                            },
                            points = new
                            {
                                type = "array",
                                items = new { type = "array", items = new { type = "number" } },
                                description = "spline: ordered list of [x,y] control points (≥2 pairs)",
                            },
                            simulateNaturalEnds = new
                            {
                                type = "boolean",
                                description = "spline: true = add natural end tangency handles (CreateSpline2 flag)",
                            },
                            constructionGeometry = new
                            {
                                type = "boolean",
                                description = "true = dashed reference/construction entity (ISketchSegment.ConstructionGeometry). Works ONLY on single-segment entities. SILENTLY IGNORED on rectangles, parallelogram, slots, polygon, sketchText and point — those stay SOLID profile geometry and will be extruded. Build a construction rectangle/polygon from individual construction lines instead.",
                            },
                            vertexX = new { type = "number", description = "fillet/chamfer: X of the shared corner vertex" },
                            vertexY = new { type = "number", description = "fillet/chamfer: Y of the shared corner vertex" },
                            filletRadius = new { type = "number", description = "fillet: corner round radius" },
                            chamferDistance = new { type = "number", description = "chamfer: first setback distance" },
                            chamferDistance2 = new { type = "number", description = "chamfer: second setback distance (distance–distance mode)" },
                            chamferAngleDeg = new { type = "number", description = "chamfer: angle in degrees (distance–angle mode, e.g. 45)" },
                        },
                        required = new[] { "type" },
                    },
                },
                requireClosed = new
                {
                    type = "boolean",
                    description = "Default true: validate the profile is a closed loop (snapping gaps <0.1 mm). Set false only for intentionally-open sketches (revolve axis, thin/open profile).",
                },
                fullyDefine = new
                {
                    type = "boolean",
                    description = "Default false. Set true to auto-constrain the profile after drawing (runs Fully Define Sketch: SolidWorks adds relations + driving dimensions) so the generated sketch is fully defined and can be hand-edited / parametrically resized. A Fully-Define that cannot finish is undone and reported as a warning; it never fails the create. Equivalent to calling fully_define_sketch afterwards.",
                },
            },
            required = new[] { "entities" },
            notes = "fillet/chamfer go after the corner's two segments.",
        },
    };
}

/// <summary>
/// This is the entry point for create_sketch. It wires parsing to SketchCreateInputNormalizer,
/// execution to SketchCreateExecutor, and outcome recording to the batch scope, and does no
/// geometry work itself. The order Parse, then Execute, then Complete is what the base class drives
/// through these overrides.
/// </summary>
public sealed class SketchCreateFeatureTool : NativeFeatureTool<SketchCreateSpec>
{
    /// <summary>
    /// The constructor is private, so Instance is the only way to get this tool. The class keeps no
    /// fields, which keeps that single shared instance free of per-call state. Per-call data
    /// belongs in the spec or the executor.
    /// </summary>
    private SketchCreateFeatureTool() { }

    /// <summary>
    /// The caller addresses the tool by this exact string. Contract prose elsewhere refers to
    /// create_sketch by the same name, so renaming it means updating that text as well.
    /// </summary>
    public override string Name => "create_sketch";
    /// <summary>
    /// This returns the shared static contract rather than a copy, so every instance and every call
    /// reports the same metadata.
    /// </summary>
    public override NativeToolContract Contract => SketchCreateContracts.CreateSketch;

    /// <summary>
    /// Parsing is kept apart from execution, so malformed or contradictory input can be refused
    /// before any document is touched. Target exclusivity, unsupported units and missing
    /// coordinates surface through the ParseFailure slot rather than through Execute.
    /// </summary>
    protected override (SketchCreateSpec Spec, Contracts.IOperationResult? Error) Parse(string inputJson)
    {
        // The normaliser returns a spec and a failure together. Both are passed back untouched,
        // and the base class decides which one wins. The spec is not checked here, so it may be
        // partial or default when a failure is present.
        var (spec, failure) = SketchCreateInputNormalizer.Parse(inputJson);
        // This re-packs the pair into the tuple element names the base signature declares (Spec,
        // ParseFailure).
        return (spec, failure);
    }

    /// <summary>
    /// A fresh executor is built on every call, so no state from one sketch carries into the next
    /// even though the tool itself is a single shared instance. Any caching added to the executor
    /// would live only for this one call.
    /// </summary>
    protected override Contracts.IOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, SketchCreateSpec spec) =>
        new SketchCreateExecutor().Execute(doc, spec);

    /// <summary>
    /// Every outcome passes through the batch scope here, whether it succeeded, failed on closure
    /// with the sketch kept, or failed outright. The value returned from NoteSketchCreationOutcome
    /// is what the caller receives, so it may differ from the executor's result. Keep this as the
    /// last step so the scope sees the final outcome rather than an intermediate one. The
    /// Composition text promises that a later extrude or cut in the same round, with sketchName
    /// omitted, takes the sketch this call creates. Calls run in emission order, so dropping or
    /// reordering this step affects what those later calls see.
    /// </summary>
    protected override Contracts.IOperationResult Complete(Contracts.IOperationResult outcome) =>
        Context.ToolBatchScope.NoteSketchCreationOutcome(outcome);

    /// <summary>
    /// This single shared instance is used for every invocation. It must stay stateless because it
    /// is reused across calls.
    /// </summary>
    public static readonly SketchCreateFeatureTool Instance = new();
}
