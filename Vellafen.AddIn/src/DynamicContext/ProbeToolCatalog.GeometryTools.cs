/*
 * Declares the geometry probes: reading and setting the selection, picking faces, edges and
 * vertices by direction or position, face and sketch introspection, the model digest, screenshots,
 * shape and topology reads, distance measurement, and manufacturability and cost checks on a part.
 * The entity selectors of set_selection come from EntityReferenceFields, and measure_distance
 * builds entityA and entityB through EntityReferenceFields.Schema, so both tools describe an
 * entity the same way. Only the description of capture_model_screenshot is a function of
 * ProbeToolSpecContext. Each other description is a string assembled per build, with tolerance
 * defaults spliced from ProbeLimits.ApproximateMatchToleranceMmText and dfm_review defaults from
 * Number.
 */
using Vellafen.AddIn.Core.Registry;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Evidence;
using Vellafen.Shared;
using System;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static partial class ProbeToolCatalog
{
    /// <summary>
    /// New array per call. Probes places this group between the feature reads and the assembly
    /// tools. Only select_entity_by_geometry (direction) and capture_model_screenshot (views)
    /// require inputs, and the locate tools state their default direction in text, not in the
    /// schema. The lead sentence of capture_model_screenshot switches on context.ReadOnlyAskMode:
    /// true yields the last-resort Ask Mode guidance, false the see-the-model guidance. The
    /// view-choice tail after it is the same in both cases.
    /// </summary>
    private static ProbeToolContract[] GeometryTools()
    {
        // The C# keywords enum and for are written @enum and @for, so the anonymous members are
        // named enum and for. Number prints the dfm_review defaults 1 and 0.5 as "1" and "0.5",
        // with a period whatever the current culture. The views of capture_model_screenshot and
        // the screenshotView of locate_vertex take their allowed values from
        // ScreenshotViews.CanonicalTokens. The faceType of get_body_topology takes them from
        // FaceTypeNames.All, so the accepted tokens change with those lists. maxRankedFaces is
        // bounded by ProbeLimits.RankedFacesMax.
        return
        [
            Tool(
                "get_selection",
                "Get currently selected entities: pid, COM type, name; for faces/edges also featureName/featureType/featurePid (owning solid feature) and when applicable primarySketchFeatureName, sketchFeatureNames, sketchFeatures (name+pid), sketchIntrospectionHint. Treat this as the user's primary target for localized edits (assume face selection when they picked geometry). For deep sketch geometry call get_sketch_introspection with that sketch name. A selected FACE or EDGE also carries `geometry` — the same record get_body_topology returns for it (surface/edge type, areaMm2 or lengthMm, normal, radiusMm, boxCenterMm, pointOnFaceMm, axis) — and `frame`, which is 'part' or 'assembly' depending on whether the pick belongs to a component — do not spend a round on get_face_geometry to re-read either. A selected DIMENSION carries `dimensionName` (\"D1@Sketch1\" — pass straight to set_dimension), `dimensionType` (swDimensionType_e: 2=linear, 3=angular, 5=radial, 6=diameter) and `valueMm`. STICKY: a non-empty result is cached 90 s, so a later empty selection replays the last real pick (SolidWorks drops selections constantly). clear_selection invalidates it — only then is empty the truth.",
                NoProperties),

            Tool(
                "set_selection",
                "Select any SolidWorks-selectable entity. Send ONE mode — pid, name (+entityType), sketchName + sketchXMm/sketchYMm, or xMm/yMm/zMm — and the host takes the most specific present. Omit an unused mode; \"\", {} and null read as unused, never as a selector. NEVER use emit_solidworks_macro for selection-only requests.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        pid = EntityReferenceFields.Pid,
                        name = EntityReferenceFields.Name,
                        entityType = EntityReferenceFields.EntityType,
                        sketchName = EntityReferenceFields.SketchName,
                        sketchXMm = EntityReferenceFields.SketchXMm,
                        sketchYMm = EntityReferenceFields.SketchYMm,
                        xMm = EntityReferenceFields.XMm,
                        yMm = EntityReferenceFields.YMm,
                        zMm = EntityReferenceFields.ZMm,
                        toleranceMm = EntityReferenceFields.ToleranceMm,
                        append = new
                        {
                            type = "boolean",
                            description = "Add to the current selection instead of REPLACING it (default false). Selecting a second face for add_mate REQUIRES append=true — a second plain call clears the first and leaves one entity selected, not two."
                        }
                    }
                }),

            Tool(
                "clear_selection",
                "Clear current selection, and drop get_selection's 90 s sticky cache so a later empty selection is the truth. Returns { success, selectedCount, error }; selectedCount is what SolidWorks still reports selected afterwards, and null means that count could not be read — not that nothing is selected.",
                NoProperties),

            Tool(
                "select_entity_by_geometry",
                "Iterates the solid-body faces or edges of the active document and selects the one whose geometric orientation/position best matches the requested descriptor. Use this instead of VBA whenever the user says 'select the top face', 'select the bottom front edge', etc. SolidWorks axis convention: Y=up (Top Plane), Z=toward viewer (Front Plane), X=right (Right Plane). Returns { success, entityType, normalX/Y/Z (faces), centroidXMm/YMm/ZMm or midpointXMm/YMm/ZMm, pid, candidateCount, message }. The returned pid can be passed directly to set_selection or as edgePids/facePids to native feature tools. Call it straight away: it scans the geometry itself, so nothing needs listing, measuring or photographing first.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        direction = new
                        {
                            type = "string",
                            description = "A face direction — top, bottom, front, back, left or right — in model space. Default top. For an edge, name the two faces it lies between, separated by a space: 'bottom front' selects the bottom-front edge. This is not a closed set of single words: the two-word form is what disambiguates an edge."
                        },
                        @for = new
                        {
                            type = "string",
                            @enum = new[] { "face", "edge" },
                            description = "'face' (default) or 'edge'."
                        },
                        componentName = new
                        {
                            type = "string",
                            description = "Assembly only: component instance name from list_components; omit to scan every resolved Part component."
                        },
                        planarOnly = new
                        {
                            type = "boolean",
                            description = "When true (default for faces) only considers flat planar faces. Set false to also match cylindrical/curved faces."
                        },
                        edgeTypeFilter = new
                        {
                            type = "string",
                            description = "Edge filter: 'circle' = only closed-loop circular/elliptical edges, 'line' = only open edges (straight/arc), 'any' = no filter (default)."
                        },
                        approximateXMm = new
                        {
                            type = "number",
                            description = "Optional: filter to edges/faces whose midpoint/centroid X is within toleranceMm of this value (mm)."
                        },
                        approximateYMm = new
                        {
                            type = "number",
                            description = "Optional: filter to edges/faces whose midpoint/centroid Y is within toleranceMm of this value (mm). Use to disambiguate circular edges at different heights."
                        },
                        approximateZMm = new
                        {
                            type = "number",
                            description = "Optional: filter to edges/faces whose midpoint/centroid Z is within toleranceMm of this value (mm)."
                        },
                        toleranceMm = new
                        {
                            type = "number",
                            description = "Position filter tolerance in mm (default " + ProbeLimits.ApproximateMatchToleranceMmText + " mm). Increase if the filter is too tight and returns 'no edges found'."
                        }
                    },
                    required = new[] { "direction" }
                }),

            Tool(
                "get_face_geometry",
                "Get geometric properties of the currently selected face. Returns surfaceType (swSurfaceTypes_e int: 4001=Plane, 4002=Cylinder, 4003=Cone, 4004=Sphere, 4005=Torus, 4006=BSurf, 4007=Blend, 4008=Offset, 4009=Extrusion), surfaceTypeName, and holeWizardSupported (boolean, true only for 4001/4002). For cylindrical faces also returns cylinder.axisX/Y/Z (unit vector), cylinder.pointOnAxisX/Y/ZMeters (raw SI, for VBA sketch geometry) and cylinder.pointOnAxisX/Y/ZMm (millimetres, for mm-input tools), cylinder.radiusMeters, cylinder.radiusMm, and faceCenterMeters/faceCenterMm. For planar faces returns plane.normalX/Y/Z (unit vector) and plane.pointX/Y/ZMeters (and plane.pointX/Y/ZMm). Reads the face named by facePid or faceSelector, or the current selection when neither is given — the same face vocabulary the mutating tools accept, so a face you verify here is the face you cut. ALWAYS call this before generating a Hole Wizard macro (reject non-4001/4002 faces) and before any revolve-cut macro on a selected body.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        facePid = new
                        {
                            type = "string",
                            description = "Persistent id of the face to read, exactly as locate_face, get_body_topology or get_selection returned it."
                        },
                        faceSelector = new
                        {
                            type = "string",
                            description = "Face selector, same vocabulary as the mutating tools (e.g. 'top', 'bore', 'largest')."
                        },
                        faceIndex = new
                        {
                            type = "integer",
                            description = "1-based index into the current selection, used only when neither facePid nor faceSelector is given (default: 1)."
                        }
                    }
                }),

            Tool(
                "get_model_digest",
                "The whole model's spatial shape in one bounded block: envelope WITH its position (X min..max, Y min..max, Z min..max in mm), mass / volume / surface area / centre of mass, every body with its extents and centre, every feature in tree order with its extents and centre, every hole with its position and diameter, every cylindrical face with its axis and radius, every component with its placement, and the mirror planes and rotational axis the geometry actually proves. Call it FIRST when you need to know where things are, how they line up, or whether the part is symmetric — it answers in one round what get_body_topology + get_mass_properties + find_holes + list_bodies answer in four, and it never needs a selection.",
                NoProperties),

            Tool(
                "get_sketch_introspection",
                "Read-only deep snapshot of a sketch feature: segment list (arcs/circles with radiusMeters, isConstruction, isFullCircle, centerMeters), driving dimensions with type2/getType and passesHolePatternRadiusCap, fullCircles summary, concentricCircleGroups, sketchPlane (the plane or face it is built on), agentGuidance. segmentCount and pointCount are the TRUE totals in the sketch; segmentDetailsTruncated and pointDetailsTruncated say whether segments[] / points[] were capped below them — compare the COUNTS, never the array lengths, when checking an import came through whole. relationCount is the same for relations[], whose index is the position delete_sketch_relation takes — every removal renumbers it, so re-read before a second call — and relationsNextFrom continues the list past the cap. An angular dimension publishes valueDeg (degrees); every other dimension publishes valueMm. Assembly: pass componentName or componentPid plus sketchName.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        sketchName = new { type = "string", description = "Sketch feature name (e.g. Sketch6)" },
                        sketchPid = new { type = "string", description = "Optional persistent id for the sketch feature" },
                        componentName = new { type = "string", description = "Assembly: component instance name (e.g. Part-1)" },
                        componentPid = new { type = "string", description = "Assembly: component PRID" },
                        fromRelationIndex = new
                        {
                            type = "integer",
                            description = "First relations[] index to publish (default 0); send relationsNextFrom to continue. Index values do not shift with it."
                        }
                    }
                }),

            Tool(
                "capture_model_screenshot",
                new Func<ProbeToolSpecContext, string>(context =>
                    (context.ReadOnlyAskMode
                        ? "LAST-RESORT visual check (Ask Mode). PRECONDITION: you have ALREADY read the feature tree this conversation (list_features / get_feature_details / [CONTEXT].knownEntities) AND the question still hinges on visual appearance or spatial layout that those probes cannot express (overall shape judgment, design/casting/aesthetic review, 'what does it look like'). NEVER call this as your first tool; for 'what is this part / assembly' questions the feature tree, get_doc_meta, and get_mass_properties are the answer source. One targeted view maximum unless the user explicitly asks for more. "
                        : "See the model. The captured views come back as IMAGES you can look at, so this is the only probe that can tell you whether what you built LOOKS like what was asked for — proportion, alignment, stance and silhouette are not readable from a feature tree. The host already captures the model after a batch that changed its shape; call this for a view that capture did not show. ")
                    + "Pick a view that actually REVEALS the feature you are checking: use top for anything INSIDE an open/shelled box (interior standoffs, bosses, pockets, ribs) — the isometric view HIDES interior geometry behind the walls; use front/right for side-wall cutouts; isometric only for overall shape. list_features (and get_mass_properties for mass changes) is the source of truth for whether a feature EXISTS — a feature missing from one screenshot is occluded, not absent. Use all_standard only for broad visual scans. Returns requestedViews and capturedViews beside the attached images; when the conversation reaches the images its model accepts in one request, the oldest captures are replaced with a note, so read a capture in the round it arrives."),
                new
                {
                    type = "object",
                    properties = new
                    {
                        views = new
                        {
                            type = "array",
                            items = new { type = "string", @enum = ScreenshotViews.CanonicalTokens },
                            description = "Requested views. For interior features inside an open/shelled box use \"top\"; isometric hides them."
                        },
                        reason = new { type = "string", description = "Brief reason for the visual inspection." }
                    },
                    required = new[] { "views" }
                }),

            Tool(
                "locate_face",
                "Resolves a faceSelector or a facePid to one face and selects it, returning facePid plus the face's normal, centroid (mm), area (mm²) and how many faces matched. A tool that takes a faceSelector re-resolves it on each call, so pass that tool the selector token, never this facePid; this facePid is for an input that names a face only by pid. When 'ambiguous' is true the selector ties on comparable faces: no facePid is returned, and the next face tool call takes the chosen candidate's facePid. A screenshot comes back only for a tie or a face named by facePid. Non-mutating: it only changes selection. Part documents only: in an assembly, call open_component_part first to switch to the component's Part context, then locate_face works normally.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        faceSelector = new
                        {
                            type = "string",
                            description = "Token to resolve: front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x, largest/smallest, outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper."
                        },
                        facePid = new
                        {
                            type = "string",
                            description = "Resolve/verify an exact face by its persistent reference (from get_features_bulk / get_selection) instead of a selector."
                        },
                        screenshotView = new
                        {
                            type = "string",
                            description = "View for the screenshot a tie or a facePid returns (default isometric): front, back, right, left, top, bottom, isometric."
                        }
                    }
                }),

            Tool(
                "locate_edge",
                "FIND and VERIFY an edge before passing its pid to create_fillet / create_chamfer (Part or Assembly). Scores all edges in the model (or one assembly component when componentPath is set), selects the best match, HIGHLIGHTS it, captures a screenshot, and returns the edgePid — in ASSEMBLY context in an assembly, so it goes straight to create_fillet/create_chamfer — plus midpoint coordinates (mm). Call it whenever you do not already have a pid from get_features_bulk or get_selection. SolidWorks axis convention: Y=up (Top Plane), Z=toward viewer (Front Plane), X=right (Right Plane). Non-mutating: it only changes selection + captures a screenshot. Returns { edgePid, midpointXMm/YMm/ZMm, pointRole, radiusMm, diameterMm, edgeType, componentName, message, screenshot }. On a closed circular edge the point is the CENTRE of the circle, not a midpoint — pointRole says which — and radiusMm/diameterMm carry the bore or boss size.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        direction = new
                        {
                            type = "string",
                            description = "Primary direction for scoring: top, bottom, front, back, left, right. Combine with space for edges: 'bottom front'. Default: top."
                        },
                        edgeTypeFilter = new
                        {
                            type = "string",
                            description = "'circle' = closed-loop circular/elliptical edges only, 'line' = open edges only (straight/arc), 'any' = no filter (default)."
                        },
                        componentName = new
                        {
                            type = "string",
                            description = "Assembly only: component instance name (e.g. 'Shaft-1' from list_components). Omit to scan all resolved Part components."
                        },
                        approximateXMm = new { type = "number", description = "Optional: restrict to edges whose midpoint X is within toleranceMm of this value." },
                        approximateYMm = new { type = "number", description = "Optional: restrict to edges whose midpoint Y is within toleranceMm of this value. Use to pick the correct circular rim at a specific height." },
                        approximateZMm = new { type = "number", description = "Optional: restrict to edges whose midpoint Z is within toleranceMm of this value." },
                        toleranceMm = new { type = "number", description = "Position tolerance in mm (default " + ProbeLimits.ApproximateMatchToleranceMmText + " mm)." },
                        screenshotView = new { type = "string", description = "Screenshot view for visual confirmation (default: isometric). Options: front, back, right, left, top, bottom, isometric." }
                    }
                }),

            Tool(
                "locate_vertex",
                "FIND and VERIFY a vertex before passing its pid to create_chamfer(chamferType='vertex', vertexPids=[...]) (Part documents only). Scores all vertices in the model by position, selects the best match, HIGHLIGHTS it, captures a screenshot, and returns the resolved vertexPid plus its coordinates (mm). Use before every autonomous vertex chamfer when you do not already have a pid from get_body_topology or get_selection. Axis convention: Y=up, Z=toward viewer, X=right. Combine directions to target corners: direction='top front right' scores the vertex farthest toward top + front + right; approximateYMm picks the right one on a stepped part. Non-mutating: only changes selection + captures a screenshot. Returns { vertexPid, positionXMm/YMm/ZMm, message, screenshot }.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        direction = new { type = "string", description = "Corner direction: combine up to 3 words from top/bottom/front/back/left/right. E.g. 'top front right' = topmost-front-right corner. Default: top." },
                        approximateXMm = new { type = "number", description = "Optional: restrict to vertices whose X is within toleranceMm of this value." },
                        approximateYMm = new { type = "number", description = "Optional: restrict to vertices whose Y is within toleranceMm of this value. Use to pick the right vertex on a stepped part." },
                        approximateZMm = new { type = "number", description = "Optional: restrict to vertices whose Z is within toleranceMm of this value." },
                        toleranceMm = new { type = "number", description = "Position tolerance in mm for approximate filters (default " + ProbeLimits.ApproximateMatchToleranceMmText + " mm)." },
                        screenshotView = new
                        {
                            type = "string",
                            @enum = ScreenshotViews.CanonicalTokens,
                            description = "Screenshot view for visual confirmation (default: isometric)."
                        }
                    }
                }),

            Tool(
                "get_shape_signature",
                "Measures the FORM of what you have built — the one read that tells a faired, varying shape apart from a constant-section extrusion wearing the right bounding box: mass, volume, bbox and face counts are all identical between a lofted fuselage and a prism of the same envelope. Read it before you claim a sculpted form is done. sectionBoxAreaProfileMm2 is the section's BOUNDING RECTANGLE — width x height of the outline, not the area it encloses — at 12 stations along the axis the shape varies LEAST on. A profile that rises then falls is a body that widens then narrows; a flat one is a constant envelope. Being an envelope, a hollow tube and a solid bar of the same size read alike — fillRatio separates those. maxSectionConstancy is min/max of that profile — 1.0 means the envelope never changes (an extrusion), and readsAsAConstantSectionExtrusion is true at or above 0.85. If the brief asked for a sculpted, tapered, faired or streamlined form and this comes back true, the shape is WRONG however correct its dimensions are — rebuild that feature as a loft over stations sized for their own position, not as one extruded silhouette. fillRatio is volume/bounding-box-volume: near 1.0 is a block, a hull or fuselage well below. curvedFaces vs planarFaces says whether the form is made of curvature at all. PART documents only, and cheap — it reads the tessellation the display already holds. Returns { solidBodies, volumeMm3, extentsMm, fillRatio, sectionBoxAreaProfileMm2[12], maxSectionConstancy, constantSectionAxis, readsAsAConstantSectionExtrusion, planarFaces, curvedFaces, aspectRatio, summary }.",
                NoProperties),

            Tool(
                "get_body_topology",
                "Every face, edge and vertex of the document's bodies — solid AND sheet (e.g. imported reference geometry) — with exact PIDs and geometry metadata. PART and ASSEMBLY; in an assembly it walks every non-suppressed component, PIDs and coordinates are ASSEMBLY-space (never open a component just to read geometry), and body names are prefixed 'Component-1/Body'. Use it when a feature-creation result did NOT include createdEdges/createdFaces, when filleting/chamfering a model you didn't just create, or to measure an imported surface-only reference part before rebuilding it natively. PIDs are deterministic — pass them straight to edgePids/facePids in create_fillet/create_chamfer, vertexPids in create_chamfer(chamferType='vertex'), or reference1/reference2/reference3 in create_reference_plane(planeType='threePoint'). START with modelMap + rankedFaces: modelMap is a one-line-per-face ranked summary, most important first, with envelope and role tags; rankedFaces gives the same faces structured, each with its adjacency degree, neighbouring facePids and role tags (mounting-face-candidate, hole-or-bore, shaft-boss-or-bearing-seat). They answer 'which is the top mounting face', 'what connects to this face', 'where is the bore' without scanning faces[]. Faces are sorted by area descending, edges and vertices by midpoint/position Y descending. solidBodyCount + bodies[] are body identity and the FIRST thing to read on any part meant to be one component: >1 means SEPARATE solid BODIES a fused envelope hides, and the faces/edges and envelope span ALL of them, so any mass/CoG reading describes the pieces together. Whether those bodies actually MEET is structure.islandCount: 1 means they form one connected assembly, >1 means they float apart, and structure.boxOverlapsMm names any pair that interpenetrates. sheetBodyCount is separate and never triggers that warning. An assembly answers connectivity with check_interference(minClearanceMm), not with structure{}. Each face carries pid, type ('plane', 'cylinder', 'cone', 'sphere', 'torus', 'bspline'), areaMm2, boxCenterMm, pointOnFaceMm, edgePids and loops[] (isOuter, plus radiusMm/centerMm when circular); cylinder/cone/torus faces add radiusMm — the exact shaft/bore/cone radius — minorRadiusMm, axisNormal + axisOriginMm (the revolve axis) and halfAngleDeg (cones only). Each edge carries faceAPid/faceBPid, the two faces it joins, so the adjacency graph is readable without a second call. Edge type: 'circle' = closed-loop circular/elliptical, where radiusMm/centerMm/axisNormal give the EXACT circle — a bore, OD or bolt-hole radius, read directly; 'arc' = open curved; 'line' = straight. Never back-solve a radius from an area, a screenshot or a bounding box. For an ANNULAR planar face (a flange ring): find it by area/boxCenterMm among the plane-type faces — boxCenterMm is the centre of the face's AXIS-ALIGNED BOX, pointOnFaceMm is a point ON the face — then read loops[]: the inner loop's radiusMm IS the bore radius and the outer loop's is the OD. A 'bspline' face is a FREEFORM surface — a lofted, swept or filleted skin — with no radius or axis to report. It carries normalSpreadDeg, the widest angle between its own surface normals sampled across the face: near 0 is effectively flat, approaching 180 wraps right around. That is the only number that separates one freeform face from another, so answer a shape question about a lofted body with normalSpreadDeg, the continuity block and get_shape_signature, never the face type alone. uvBounds gives the same face's surface parameter range. featureSpatial[] is the per-FEATURE spatial map — { feature, source, centroidMm, boxMm, bodies, faceCount } says WHERE that feature sits. TARGET by position and VERIFY by position after a mutation: a feature built on the wrong face has the same counts as a correct one, so only centroidMm/boxMm can tell them apart. On a history-less body each body appears once with source='body-fallback' and a real position. boxMmIsUpperBound=true marks a box measured on a ROTATED component: the axis-aligned envelope of a rotated box OVER-states the extent, so compare positions with it, never quote it as a size — the centre is exact either way. walkedComponents[]/skippedComponents[] name exactly which components this walk covered, so a component's absence from faces[] is never mistaken for an empty component. When the cap bites, scope the call with componentName, bodyIndex or faceType instead of re-reading the whole assembly.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        componentName = new { type = "string", description = "Assembly only: walk just this component instance (from list_components). Scopes the whole walk, so the face cap is spent on it alone." },
                        bodyIndex = new { type = "integer", description = "Walk just this body, numbered as bodies[].bodyIndex from an unscoped call." },
                        faceType = new
                        {
                            type = "string",
                            @enum = Vellafen.FeatureEngine.Context.FaceTypeNames.All,
                            description = "Return only faces of this type. A filter that matches nothing answers filterMatchedNothing with availableFaceTypes — it never reads as an empty model."
                        },
                        maxRankedFaces = new
                        {
                            type = "integer",
                            minimum = 1,
                            maximum = ProbeLimits.RankedFacesMax,
                            description = "How many faces rankedFaces[] carries (default 24). Each is complete: pid, type, area, box centre, adjacency degree, neighbouring facePids, edgePids and role tags. Set it to 500 to also get the raw faces[]/edges[]/vertices[] lists — they are withheld below that because a PID is ~372 characters, so the full lists blow the result budget and get truncated by byte length instead of by importance."
                        }
                    }
                }),

            Tool(
                "measure_distance",
                "Measure geometry like the SolidWorks Measure tool — ONE call, no selection dance: pass entityA and entityB and it selects them internally, measures, and RESTORES the user's original selection. With entityA+entityB it returns the straight-line distanceMm, normalDistanceMm, centerDistanceMm, angleDeg, deltaMm {x,y,z}, and minDistanceMm — the TRUE minimum separation — with closestPointAMm/closestPointBMm naming exactly where on each entity that minimum occurs. minDistanceMm is the one to quote for wall thickness, clearance and 'how close do these come', including curved and coaxial pairs the other fields leave undefined; 0 means they touch or intersect. With only entityA it returns lengthMm (edge), areaMm2 (face), or perimeterMm. With NEITHER, it measures the CURRENT selection (the user's own pick, or a prior set_selection/locate_face). Values are returned in both meters and millimetres. HOLE-TO-HOLE distance does NOT need this tool: a hole CENTRE coordinate lands in the bore's empty void, so {xMm,yMm,zMm} there selects nothing and fails. Read the hole axes from get_body_topology (each cylindrical face's axisOriginMm) and subtract them — no selection, no pick.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        entityA = EntityReferenceFields.Schema("First entity, named the way set_selection names one — send ONE mode. A {xMm,yMm,zMm} point must land ON solid geometry (a face/edge/vertex); a hole's centre is empty space and will not select."),
                        entityB = EntityReferenceFields.Schema("Second entity, same modes. Requires entityA."),
                        reason = new { type = "string", description = "Optional free-text note about what is being measured (ignored by the tool)." }
                    }
                }),

            Tool(
                "dfm_review",
                "Manufacturability review of the active PART against a pull direction. Per solid body: draft (faces whose WORST tessellated point misses minDraftDeg, with verdict=InsufficientDraft|PerpendicularToPull|Straddles, side=core|cavity, surfaceType, areaMm2), minRadius (internal cylindrical/toroidal faces under minRadiusMm), wallThickness (faces whose far wall is nearer than minWallMm, by a ray cast from outside the face in through it), and undercuts (faces the solid traps on their release path — +pull where the face points with the pull, -pull where it points away; samples within 5 deg of parallel to the pull graze the face, so they are excluded there and answered under draft). pullDirection is an axis (y, -y, z, -z, x, -x) or an x,y,z vector; it defaults to +Y — the model up axis, the same one every locate/select tool here declares — and it CHANGES every answer, so name the real draw direction. Bounds: 600 faces per body, 200 ray-cast faces, a 6 s budget; unmeasuredFaces counts what got no verdict, and each group lists at most 60 findings with omitted.<group> counting the rest. An ABSENT value means NOT MEASURED, never a pass.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        pullDirection = new
                        {
                            type = "string",
                            description = "Pull direction: an axis (y, -y, z, -z, x, -x) or an \"x,y,z\" vector. Defaults to +y, the model up axis every locate/select tool in this product declares — but the DEFAULT IS A GUESS. A draft or undercut verdict is entirely decided by this, so name the real draw direction whenever you know it."
                        },
                        minDraftDeg = new
                        {
                            type = "number",
                            description = "Minimum acceptable draft angle in degrees. Default " + Number(1) + "."
                        },
                        minRadiusMm = new
                        {
                            type = "number",
                            description = "Minimum acceptable internal radius in millimetres. Default " + Number(0.5) + "."
                        },
                        minWallMm = new
                        {
                            type = "number",
                            description = "Minimum acceptable wall thickness in millimetres. Default " + Number(1) + "."
                        }
                    }
                }),

            Tool(
                "estimate_cost",
                "Material and machining cost for the active PART, decomposed rather than a bare number. Returns material{name, category, densityKgPerM3, densitySource, pricePerKgUsd, stockMassKg, partMassKg, costUsd} and machining{stockVolumeMm3, partVolumeMm3, removedVolumeMm3, roughingMin, setupMinPerPart, ratePerHourUsd, costUsd}, plus totalUsd and an assumptions[] list. process is REQUIRED (milled3Axis, milled5Axis, turned) because nothing in a model says how it is made, and the same part is one setup on a 5-axis and three on a 3-axis. Stock is the AXIS-ALIGNED bounding box, so a part modelled off-axis prices high. Tolerance, surface finish and tool accessibility are NOT read. When any driver is unread the total is withheld and unread[] names what was missing, rather than a default being substituted. Rates are shipped defaults from the materialStock and machineRates engineering tables, not your shop's.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        process = new
                        {
                            type = "string",
                            description = "How the part is made: milled3Axis, milled5Axis or turned. Required - it decides setup and removal rate."
                        },
                        lotSize = new
                        {
                            type = "number",
                            description = "Production lot the setup is amortised over. Default 1. NOT the assembly quantity."
                        },
                        pricePerKg = new
                        {
                            type = "number",
                            description = "Override the table stock price for this material, in USD per kilogram."
                        },
                        ratePerHourUsd = new
                        {
                            type = "number",
                            description = "Override the table machine rate, in USD per hour."
                        }
                    }
                })
        ];
    }
}
