/*
 * Declares, as static data, the contract that describes the sketch_add_dimension tool to its
 * callers. The contract says when to pick the tool over sketch_set_dimension and set_dimension,
 * and how to get entity PIDs through list_features and get_sketch_introspection. It also states
 * the promised guarantees, the error codes with their remedies, the output shape and a JSON input
 * schema. Nothing here runs SolidWorks calls or validates input. The guarantee and error texts are
 * prose for the caller, and no code in this file checks them.
 */
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SketchDimAdd;

/// <summary>
/// Native contract for <c>sketch_add_dimension</c> — DRIVING dimensions on named sketch
/// entities, including a DIAMETER, a RADIUS or an ANGLE. Dimensions created here can be
/// driven afterwards by name like any other.
/// </summary>
public static class SketchDimAddContracts
{
    /// <summary>
    /// A single read-only instance, built once by the object initializer and shared by every
    /// reader. DocType is null, so any document type is accepted. The schema lists only entityPids
    /// and dimensionType as required. The sketch identifier (sketchName or sketchPid), the value
    /// field that matches the type, and the PID count appear only in description text, so a schema
    /// check alone will not reject a missing value. For example, an angle request needs two line
    /// PIDs and valueDeg, such as valueDeg=30. A diameter request needs one arc or circle PID and
    /// valueMm, such as valueMm=12.
    /// </summary>
    public static readonly NativeToolContract SketchAddDimension = new()
    {
        UseWhen = "Create a driving dimension on SPECIFIC sketch entities you have PIDs for: a bore or boss " +
                  "DIAMETER, a fillet or arc RADIUS, the ANGLE between two lines, or a linear/horizontal/vertical " +
                  "length on one chosen line. Use this whenever the thing to control is not simply the profile's " +
                  "overall X or Y extent — sketch_set_dimension only reaches the longest line of one orientation " +
                  "and cannot dimension a circle, an arc or an angle at all.",
        // Sketches live in part and assembly documents alike, so no document type is required.
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "entityPids",
        EntityIdentityFields = ["entityPids"],
        EntityResolutionHint =
            "1. list_features() → sketchName.\n" +
            "2. get_sketch_introspection(sketchName=...) → segments[].pid for the arc/circle/line(s) to dimension.",
        Guarantees =
        [
            "The entity kind is measured before the dimension is created, so a radius is never attached to a line and an angle is never attached to a circle.",
            "The created dimension's parameter type (linear vs angular) is read back and compared with the request; a mismatch is reported as SILENT_FAILURE and the value is NOT set.",
            "A dimension that comes back driven (reference) is reported as PRECONDITION_FAILED — geometry unchanged.",
            "featureCountDelta = 0 (a dimension is not a tree feature).",
            "The returned featureName is the dimension's selection name ('D1@Sketch1') — pass it straight to set_equation or set_dimension.",
        ],
        AfterSuccess = "If the plan has more steps, continue to the next native step.",
        AfterFailure =
            "Read userFacingMessage. It names what was selected and what kind of dimension that " +
            "supports. Fix entityPids or dimensionType and retry once.",
        OutputShape = "{ success, featureName: '<dimension selection name>', featureCountDelta: 0, userFacingMessage, details: { dimensionName, dimensionType, requested, measured } }",
        ErrorTypes =
        [
            new("VALIDATION_FAILED",    "Missing/unknown dimensionType; missing valueMm/valueDeg; wrong number of entityPids.",
                                        "Supply dimensionType from the allowlist with the matching value field and entity count."),
            new("PRECONDITION_FAILED",  "Sketch not found; entityPids did not resolve; the entity kind does not support the requested dimension.",
                                        "Refresh PIDs via get_sketch_introspection, pick the right entity, or remove the relation that already fixes the size."),
            new("SILENT_FAILURE",       "SolidWorks created no dimension.",
                                        "Check get_sketch_introspection for an existing dimension on that entity and set it by name instead."),
            new("ERROR",                "SetSystemValue3 returned non-zero, or an unexpected COM exception occurred.",
                                        "Report to user."),
        ],
        UsageNotes =
        [
            "diameter vs radius is a DISPLAY choice on the same circular dimension — both drive the same geometry; pick the one the drawing calls out.",
        ],
        RoutingHints =
        [
            "The profile’s overall extent rather than one entity’s own size → sketch_set_dimension.",
            "An existing dimension, by name → set_dimension.",
        ],
        Composition =
            "create_sketch → get_sketch_introspection (pids) → sketch_add_dimension (create the driving " +
            "dimension) → set_equation(kind='dimension', name=...) → fully parametric profile → " +
            "create_boss_extrude / create_cut_extrude.",
        InputSchema = new
        {
            type = "object",
            description = "Identify the sketch with sketchName or sketchPid; one is required.",
            properties = new
            {
                sketchName = new
                {
                    type = "string",
                    description = "Sketch feature name (e.g. 'Sketch1'). From list_features().",
                },
                sketchPid = new
                {
                    type = "string",
                    description = "Optional sketch feature PID instead of sketchName.",
                },
                entityPids = new
                {
                    type = "array",
                    items = new { type = "string" },
                    description =
                        "PIDs of the sketch entities to dimension, from get_sketch_introspection " +
                        "segments[].pid. One PID for linear/horizontal/vertical/radius/diameter; " +
                        "TWO line PIDs for angle.",
                },
                dimensionType = new
                {
                    type = "string",
                    @enum = new[] { "linear", "horizontal", "vertical", "radius", "diameter", "angle" },
                    description =
                        "What to measure. 'radius'/'diameter' need an arc or circle; 'angle' needs " +
                        "two lines; 'horizontal'/'vertical' drive the X or Y projection of one " +
                        "line; 'linear' drives its true length.",
                },
                valueMm = new
                {
                    type = "number",
                    description = "Target value in MILLIMETRES. Required for every dimensionType except 'angle'.",
                },
                valueDeg = new
                {
                    type = "number",
                    description =
                        "Target angle in DEGREES, stored internally in radians. Required for " +
                        "dimensionType='angle'.",
                },
                dimensionName = new
                {
                    type = "string",
                    description =
                        "Optional name for the new dimension (e.g. 'boreDia'), so set_equation can " +
                        "reference it.",
                },
            },
            required = new[] { "entityPids", "dimensionType" },
        },
    };
}
