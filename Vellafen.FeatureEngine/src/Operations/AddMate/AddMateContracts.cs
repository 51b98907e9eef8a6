/*
 * Declares the add_mate tool to the dispatcher as one static, read-only contract value, and holds
 * no logic of its own. The contract pairs routing facts with text for the caller: the required
 * document type, whether a selection is needed, and one mate per call. The caller text covers
 * preconditions, guarantees, four error entries, usage notes and a workflow. Several texts and
 * schema enums are assembled from MateTypeVocabulary, MateFaceRole and AddMateInputNormalizer, so
 * the advertised mate names, aliases, entity order, face roles and constraint words follow those
 * vocabularies rather than being repeated here.
 */
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>
/// Dispatch contract and input schema for the add_mate native tool.
/// </summary>
public static class AddMateContracts
{
    public static readonly NativeToolContract AddMate = new()
    {
        UseWhen = "Constrain two components to each other. This is how an assembly is finished — every component except the one grounded base is held by mates, and an assembly whose parts are all fix_component'd carries no design intent and updates nothing when a part changes. " +
                  "Reach for it on your own initiative — the AUTONOMOUS form in USAGE NOTES needs no click and waits on nothing; the selection and PID forms are for when a click already means something. " +
                  "Concentric on a shaft, a boss or a turret ring and coincident on the face that seats carry most assemblies; width centres a tab in a slot; hinge, slot, gear, rackPinion, screw, cam, universalJoint and linearCoupler are what make a MECHANISM move rather than sit still.",
        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        InstancesPerCall = 1,

        EntityIdentityFields =
        [
            "component1",
            "component2",
            "entity1Pid",
            "entity2Pid",
            "entityPids"
        ],

        StaticPreconditions =
        [
            "The entities must be supplied as entityPids (or entity1Pid + entity2Pid for a two-entity mate), as component1 + component2 for autonomous face resolution, or already selected in SolidWorks.",
            "Each mate type takes a fixed number of entities in a fixed order — see ENTITY ORDER in USAGE NOTES.",
            "Lock takes two COMPONENTS, not faces — pass component1 + component2.",
            "For distance mates: distanceMm >= 0. For angle mates: angleDeg in [0, 360].",
        ],

        Guarantees =
        [
            "New mate constraint added to the assembly Mates folder immediately.",
            "Mate name (e.g. 'Coincident1') returned in featureName.",
            "Every component the mate holds is reported with its constrained status and how many degrees of freedom it has left, so the next mate can be chosen without another read.",
            "A mate that would OVER-DEFINE the assembly is measured and then deleted again before this call returns: the refusal names the existing mate it broke, and the MateGroup is left holding exactly what it held before."
        ],

        OutputShape = "{ success: bool, featureName: string (mate name), featureCountDelta: int, warnings: string[], durationMs: int }",

        ErrorTypes =
        [
            new("PRECONDITION_FAILED", "The mate's entities were not supplied, the wrong number were supplied, or the document is not an assembly",
                "Supply entityPids in the order this mate type names, or select the entities in SolidWorks, then retry."),
            new("ERROR", "swAddMateError code != 1: incompatible entities, over-defined assembly, or incorrect alignment. Error code is included in userFacingMessage.",
                "Check entity compatibility for the requested mate type. For alignment issues, retry with alignment='antiAligned'."),
            new("ERROR", "AddMate5 or CreateMate threw a COM exception", "Report to user."),
            new("PRECONDITION_FAILED", "The mate solved, but it over-defined the assembly — a component lost its solution, or a mate that had been clean started reporting an error. It has already been deleted again.",
                "delete_mate the conflicting mate the message names and add this one, or express the intent with a mate that leaves the freedom the existing one takes."),
        ],

        UsageNotes =
        [
            "Entity selection: call get_selection after the user clicks the entities, then pass entity1Pid + entity2Pid (or entityPids for a mate that takes more than two). OR have the user select them in SolidWorks first, then call add_mate with mateType only.",
            "AUTONOMOUS mode (no human click, no PIDs): pass component1 + component2 (instance names from list_components) plus optional faceRole1/faceRole2 — exactly " + MateFaceRole.RoleList + ", the KIND of face to mate, never a direction. " +
                "The tool resolves the best face pair for the requested mateType and reports which faces it used. Several identical holes or faces do not block it: when the geometric match is exact it mates the closest pair and names the interchangeable alternatives as pid pairs, so a wrong instance is one delete_mate + retry away. " +
                "A merely plausible match with a rival is refused instead, and the refusal carries those same pids. It serves the two-entity mates only — the advanced and mechanical mates need their entities named, because their order carries meaning geometry cannot infer.",
            "ENTITY ORDER — how many entities each mate takes, and what they must be:\n" + MateTypeVocabulary.EntityOrderList,
            "mateType aliases: " + MateTypeVocabulary.AliasList + ".",
            "LOCK mate ('lock', 'rigid', 'fixed', 'weld these together', 'move as one'): removes all 6 DOF between two components. Pass component1 + component2 instance names — lock welds COMPONENTS, so the executor selects the components directly and no face resolution or faceRole hint is involved. entity1Pid/entity2Pid also work if you already have them. distanceMm and angleDeg do not apply.",
            "alignment='closest' (the default, and what you get when it is omitted, empty or null) lets SolidWorks pick whichever side is feasible — prefer it. 'aligned' and 'antiAligned' are explicit constraints. flip=true is shorthand for 'antiAligned'; flip=false means the default, so a payload that fills every optional property behaves exactly like one that omits them. If a call fails with IncorrectAlignment (error 3), use alignment='closest', then 'antiAligned'.",
            "LIMITS make a joint move instead of freeze: minDistanceMm + maxDistanceMm on a distance mate give a slider its travel; minAngleDeg + maxAngleDeg on an angle or hinge mate give a lid or arm its swing. distanceMm / angleDeg is then the STARTING position and must lie inside the range.",
            "MECHANISM RATIOS: gear and linearCoupler take ratioNumerator/ratioDenominator (omit for 1:1). rackPinion takes EITHER pinionPitchDiameterMm OR rackTravelPerRevolutionMm. screw takes EITHER distancePerRevolutionMm (the thread lead — 1.5 for M10×1.5) OR revolutionsPerMm. reverseDirection=true flips the coupling direction.",
            "forPositioningOnly=true: moves the component without adding a permanent solver constraint — useful for rough placement before adding real mates.",
        ],

        Composition =
@"TYPICAL ASSEMBLY WORKFLOW (no human in the loop):
  Step 1 — insert_component once per part → instance names from featureName.
  Step 2 — fix_component on the BASE part only. That is the datum; nothing else gets fixed.
  Step 3 — add_mate(component1, component2, mateType) for every other part, in the same round where
           you can: concentric on a shaft, boss or ring, then coincident on the face that seats it.
  Step 4 — validate_mates / get_assembly_status to confirm what is still under-defined.
  A JOINT THAT MOVES is one mate, not a workaround: hinge for a pivot (add minAngleDeg/maxAngleDeg for a
  swing limit), slot for a pin travelling in a slot, width to centre a tab, gear/rackPinion/screw to couple
  two motions. Reach for those before modelling the motion as fixed geometry.
  The PID route (get_selection → entityPids) is for when a human has already clicked; it is
  not a prerequisite and waiting for it is not a reason to leave an assembly unconstrained.",

        RoutingHints = [],

        InputSchema = new
        {
            type = "object",
            properties = new
            {
                mateType = new
                {
                    type = "string",
                    @enum = MateTypeVocabulary.WireNames,
                    description = "Which constraint to add. Standard mates hold parts still; hinge/slot/gear/rackPinion/screw/cam/universalJoint/linearCoupler let them move. lock welds two components rigidly (all 6 DOF)."
                },
                entity1Pid = new
                {
                    type = "string",
                    description = "Optional. First entity: a handle (f7) or a pid. If omitted, uses entityPids, component1/component2 descriptors or the current SolidWorks selection."
                },
                entity2Pid = new
                {
                    type = "string",
                    description = "Optional. Second entity: a handle (e12) or a pid."
                },
                entityPids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description = "Optional. All of the mate's entities in the order its type requires (see ENTITY ORDER in usage notes) — the only way to author width, symmetric or hinge, which take more than two."
                },
                component1 = new
                {
                    type = "string",
                    description = "Optional autonomous mode. First component instance name (from list_components). With component2 and no PIDs, the tool resolves the mating faces itself. Two-entity mate types only."
                },
                faceRole1 = new
                {
                    type = "string",
                    @enum = MateFaceRole.Vocabulary,
                    description = "Optional. The KIND of face to mate on component1 — " + MateFaceRole.Guidance + ". It narrows the search; it does not aim it. To name a PARTICULAR face, pass entity1Pid from get_body_topology(componentName=…) — a direction word here cannot express which way is up in this assembly."
                },
                component2 = new
                {
                    type = "string",
                    description = "Optional autonomous mode. Second component instance name (from list_components)."
                },
                faceRole2 = new
                {
                    type = "string",
                    @enum = MateFaceRole.Vocabulary,
                    description = "Optional. The KIND of face to mate on component2 (see faceRole1)."
                },
                distanceMm = new
                {
                    type = "number",
                    description = "Gap in mm for a distance mate (distanceMm=5 for a 5 mm gap); the offset for profileCenter; the position along the slot or width when the constraint is 'distance'/'dimension'. For a LIMIT mate this is the starting position within [minDistanceMm, maxDistanceMm]. Default 0."
                },
                maxDistanceMm = new
                {
                    type = "number",
                    description = "Optional LIMIT-distance upper bound in mm. With minDistanceMm on a distance mate, the component stays movable within [min, max] (e.g. a slider's travel)."
                },
                minDistanceMm = new
                {
                    type = "number",
                    description = "Optional LIMIT-distance lower bound in mm (pairs with maxDistanceMm)."
                },
                angleDeg = new
                {
                    type = "number",
                    minimum = 0,
                    maximum = 360,
                    description = "Angle in degrees for an angle mate (angleDeg=90 for a right angle), or the starting angle of a limited hinge. Range: [0, 360]. Default 0."
                },
                maxAngleDeg = new
                {
                    type = "number",
                    description = "Optional LIMIT-angle upper bound in degrees for an angle or hinge mate — the end of the swing."
                },
                minAngleDeg = new
                {
                    type = "number",
                    description = "Optional LIMIT-angle lower bound in degrees (pairs with maxAngleDeg)."
                },
                alignment = new
                {
                    type = "string",
                    @enum = new[] { "closest", "aligned", "antiAligned" },
                    description = "Optional. 'closest' (the default) lets SolidWorks pick the feasible side. 'aligned' and 'antiAligned' are explicit constraints. On an alignment error, use 'closest' first, then 'antiAligned'."
                },
                flip = new
                {
                    type = "boolean",
                    description = "Optional shorthand for alignment='antiAligned' (faces pointing opposite directions). False means the default; it never forces 'aligned' — use alignment for that."
                },
                flipDimension = new
                {
                    type = "boolean",
                    description = "Optional. Measures the width, slot or profileCenter offset from the other end."
                },
                lockRotation = new
                {
                    type = "boolean",
                    description = "Optional. On a concentric or profileCenter mate, also stops the part spinning about the axis."
                },
                reverseDirection = new
                {
                    type = "boolean",
                    description = "Optional. Reverses the coupling direction of a gear, rackPinion, screw or linearCoupler mate — which way the driven part turns or travels. Not the same as flip, which mirrors a geometric alignment."
                },
                percent = new
                {
                    type = "number",
                    minimum = 0,
                    maximum = 100,
                    description = "Position along a slot or width as a percentage, when slotConstraint/widthConstraint is 'percent'. For an end stop use 'dimension'/'distance' with distanceMm instead — zero here reads as 'not stated'."
                },
                widthConstraint = new
                {
                    type = "string",
                    @enum = AddMateInputNormalizer.WidthConstraintVocabulary,
                    description = "How a width mate holds the tab. Default 'centered'; 'dimension' takes distanceMm from one end."
                },
                slotConstraint = new
                {
                    type = "string",
                    @enum = AddMateInputNormalizer.SlotConstraintVocabulary,
                    description = "How a slot mate holds what travels in it. Default 'free' (full travel); 'distance' takes distanceMm from one end."
                },
                ratioNumerator = new
                {
                    type = "number",
                    description = "Gear or linearCoupler ratio numerator. Omit both for 1:1."
                },
                ratioDenominator = new
                {
                    type = "number",
                    description = "Gear or linearCoupler ratio denominator."
                },
                pinionPitchDiameterMm = new
                {
                    type = "number",
                    description = "Rack-and-pinion: the pinion's pitch diameter in mm. Give this OR rackTravelPerRevolutionMm, never both."
                },
                rackTravelPerRevolutionMm = new
                {
                    type = "number",
                    description = "Rack-and-pinion: how far the rack travels per turn of the pinion, in mm."
                },
                distancePerRevolutionMm = new
                {
                    type = "number",
                    description = "Screw mate: the thread lead in mm per turn (1.5 for M10×1.5). Give this OR revolutionsPerMm, never both."
                },
                revolutionsPerMm = new
                {
                    type = "number",
                    description = "Screw mate: turns per millimetre of travel — the inverse of distancePerRevolutionMm."
                },
                forPositioningOnly = new
                {
                    type = "boolean",
                    description = "True = temporary positioning only (no solver constraint). Default false."
                }
            },
            required = new[] { "mateType" }
        },
    };
}
