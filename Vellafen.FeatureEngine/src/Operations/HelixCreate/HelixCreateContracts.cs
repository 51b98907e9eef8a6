/*
 * Describes the create_helix tool as one static, read-only contract object: when to use it, the
 * Part-only document type, sketchName as the entity field, the preconditions, guarantees, output
 * fields, error categories, usage notes and routing hints, plus a JSON input schema built from
 * anonymous objects. HelixCreateFeatureTool returns this instance as its Contract. Nothing here
 * runs logic; the values are text and schema that callers read before invoking the executor.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.HelixCreate
{
    /// <summary>
    /// The `tools/list` contract for `create_helix`, held in one place so the MCP advertisement and
    /// the dispatcher's guidance cannot drift apart.
    /// </summary>
    public static class HelixCreateContracts
    {
        public static readonly NativeToolContract CreateHelix = new()
        {
            UseWhen =
                "Create a Helix/Spiral reference CURVE from a sketch holding one circle (the circle sets the "
                + "diameter, its plane normal sets the axis). The helix adds no material: create_sweep along it "
                + "is what builds a spring, an external thread, a lead screw, an auger or a helical rib.",
            DocType = swDocumentTypes_e.swDocPART,
            RequiresSelection = false,
            PrimaryEntityField = "sketchName",
            EntityIdentityFields = SketchProfileReference.EntityInputAliases,
            EntityInputAliases = SketchProfileReference.EntityInputAliases,
            EntityResolutionHint =
                "• Recipe: create_sketch (one circle) → create_helix → create_sketch (the wire/thread profile, on a plane "
                + "through the helix START point) → create_sweep(pathSketchName=<helix name>).\n"
                + "• A helix on the Front Plane about the origin starts at (radius, 0, 0), so the Top Plane is the plane "
                + "through its start. A profile elsewhere makes the sweep fail silently.\n"
                + "• Pass exactly TWO of pitchMm / revolutions / heightMm. Springs: pitch + revolutions. "
                + "Threads: pitch + height.\n"
                + "• To thread a shank, name the SAME circle that extruded it — a sketch already consumed by "
                + "another feature can drive the helix too, and both stay parametric.",
            StaticPreconditions = new[]
            {
                "Active document is a Part (.sldprt).",
                "A sketch holds exactly ONE non-construction circle and nothing else (construction geometry "
                    + "beside it is fine).",
                "No sketch is in edit mode.",
            },
            Guarantees = new[]
            {
                "featureName is returned and is directly usable as create_sweep's pathSketchName.",
                "Pitch, revolutions, height, start angle, handedness and taper are read back from "
                    + "IHelixFeatureData and compared to the request; a helix SolidWorks silently substituted "
                    + "is deleted, not reported as success.",
            },
            OutputShape =
                "{ success, featureName, featureCountDelta, definedBy, diameterMm, pitchMm, revolutions, "
                + "heightMm, handedness, startAngleDeg, reverseDirection, tapered, endDiameterMm, "
                + "userFacingMessage, warnings }",
            ErrorTypes = new[]
            {
                new ErrorTypeSpec("VALIDATION_FAILED",
                    "Wrong number of pitchMm/revolutions/heightMm; derived pitch under 0.001 mm or over 1000 "
                    + "revolutions; startAngleDeg outside [0,360); unknown definedBy or handedness; "
                    + "taper on a spiral",
                    "The message names the value and its range. Fix the numbers and retry."),

                new ErrorTypeSpec("PRECONDITION_FAILED",
                    "Not a Part; a sketch is in edit mode; no free sketch, or several and sketchName was "
                    + "omitted; the sketch does not hold exactly one non-construction circle; an inward taper "
                    + "would drive the diameter through zero",
                    "Author a fresh sketch holding a single circle with create_sketch, then retry with "
                    + "sketchName."),

                new ErrorTypeSpec("SILENT_FAILURE",
                    "InsertHelix built nothing, or built a helix whose read-back values differ from the "
                    + "request (it substitutes rather than failing); the substituted helix is deleted first",
                    "The message lists requested vs built per parameter. Re-issue inside the accepted ranges. "),

                new ErrorTypeSpec("ERROR",
                    "The sketch could not be selected, or an unexpected COM exception",
                    "Call list_features() to confirm the sketch name, then retry with sketchName."),
            },
            UsageNotes = new[]
            {
                "Nothing is added to the model until create_sweep runs along the helix.",
                "SolidWorks enforces these by SUBSTITUTION rather than failure, so this tool refuses them up "
                    + "front: pitch >= 0.001 mm, at most 1000 revolutions — derived values included.",
                "handedness defaults to 'right', which is every standard thread and nearly every spring.",
                "definedBy='spiral' is a FLAT spiral: pitchMm is RADIAL growth per turn and there is no height.",
            },
            RoutingHints = new[]
            {
                "A helix is only the PATH: follow it with create_sweep to make the wire or the thread solid.",
                "An INTERNAL tapped hole is create_hole_wizard, never create_helix.",
            },
            InputSchema = new
            {
                type = "object",
                properties = new
                {
                    sketchName = new
                    {
                        type = "string",
                        description =
                            "Sketch holding the single circle that sets the helix diameter and axis. Optional "
                            + "only when exactly one free sketch exists. Strip the '(-) ' status prefix.",
                    },
                    pitchMm = new
                    {
                        type = "number",
                        description =
                            "Axial rise per turn in MILLIMETRES (1.75 for M12). For definedBy='spiral' it is the "
                            + "RADIAL growth per turn. Minimum 0.001.",
                    },
                    revolutions = new
                    {
                        type = "number",
                        description = "Turns; fractions allowed. Maximum 1000.",
                    },
                    heightMm = new
                    {
                        type = "number",
                        description =
                            "Total axial length in MILLIMETRES — threaded length for a thread, free length for "
                            + "a spring. Unused by definedBy='spiral'.",
                    },
                    definedBy = new
                    {
                        type = "string",
                        @enum = new[]
                        {
                            "pitchAndRevolution",
                            "heightAndRevolution",
                            "heightAndPitch",
                            "spiral",
                        },
                        description =
                            "Which pair drives the helix; the third is derived. Inferred from the two values "
                            + "you send — required only if you send all three, or for 'spiral'.",
                    },
                    handedness = new
                    {
                        type = "string",
                        @enum = new[] { "right", "left" },
                        description =
                            "Thread/coil hand. Default 'right'. Preserved when reverseDirection flips.",
                    },
                    startAngleDeg = new
                    {
                        type = "number",
                        description =
                            "Where on the circle the helix starts, 0-360. Default 0 (+X side). Use it to phase a "
                            + "second helix, e.g. 180 for a two-start thread.",
                    },
                    reverseDirection = new
                    {
                        type = "boolean",
                        description =
                            "False (default) runs along the sketch plane normal; true runs the other way — for a "
                            + "helix that must go DOWN from a sketch on top of a shaft.",
                    },
                    taperAngleDeg = new
                    {
                        type = "number",
                        description =
                            "Conical helix half-angle (conical spring, tapered thread). Omit for constant "
                            + "diameter.",
                    },
                    taperOutward = new
                    {
                        type = "boolean",
                        description = "True flares outward with height; false (default) shrinks. Needs taperAngleDeg.",
                    },
                },
                required = new string[] { },
                description = "Send exactly TWO of pitchMm / revolutions / heightMm. sketchName is required "
                    + "whenever more than one free sketch exists.",
            },
        };
    }
}
