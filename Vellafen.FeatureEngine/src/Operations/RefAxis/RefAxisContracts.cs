/*
 * Declares the contract for the create_reference_axis tool as a single static object, with no
 * logic of its own. The contract holds prose guidance, preconditions, guarantees, an output shape,
 * error codes paired with corrective actions, and an input schema. The text inside this object is
 * the only place that states which extra inputs each axisType needs.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.RefAxis;

/// <summary>
/// Describes the create_reference_axis tool to the model: when to use it, the inputs it takes, and
/// the errors it can return.
/// </summary>
public static class RefAxisContracts {
    /// <summary>
    /// The schema requires only reference1. The need for reference2 under 'twoPlanes' or
    /// 'twoPoints' is stated only in StaticPreconditions and in the PRECONDITION_FAILED error
    /// entry, not in the schema's required list. PrimaryEntityField and EntityIdentityFields both
    /// point at reference1, so reference2 and componentPath are not listed as identity fields.
    /// InputSchema is an anonymous object laid out like a JSON Schema, so a misspelled property
    /// here changes the schema without a compile error. DocType is null, RequiresSelection is false
    /// and RoutingHints is empty.
    /// </summary>
    public static readonly NativeToolContract CreateReferenceAxis = new() {
        UseWhen = "Create a new Reference Axis feature in the active Part or Assembly. " +
                  "Use when the user says 'extract the axis of this cylinder', " +
                  "'create an axis through the center', 'add axis at intersection of Front and Right planes', " +
                  "'make a reference axis from this edge', etc. " +
                  "This tool CREATES a new axis — to use an existing named axis pass it directly to other tools.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "reference1",
        EntityIdentityFields = ["reference1"],
        EntityResolutionHint =
            "• Cylindrical face PID (axisType='cylinder'): call get_selection() with the cylindrical face selected.\n" +
            "• Standard planes (axisType='twoPlanes'): pass 'Front Plane', 'Right Plane', 'Top Plane' verbatim.\n" +
            "• Named edge or axis (axisType='edge'): call list_features(typeFilter='axis') or pass edge name.\n" +
            "• Assembly context: componentPath is OPTIONAL — omit to create at assembly level; provide it (from list_components()) only to create inside a component part.",
        StaticPreconditions =
        [
            "Active document must be a Part or Assembly. In Assembly context, axes are created at assembly level unless componentPath is provided.",
            "For 'cylinder': reference1 must be a cylindrical face PID from get_selection().",
            "For 'twoPlanes': reference1 and reference2 must both be valid plane names or PIDs.",
            "For 'edge': reference1 must be a named edge or edge PID.",
            "For 'twoPoints': reference1 and reference2 must be vertex PIDs.",
        ],
        Guarantees = [
            "New Reference Axis feature appears in the Part or Assembly feature tree immediately.",
            "featureName returned for chaining (e.g. as axisName in create_circular_pattern).",
            "EditRebuild3 runs automatically after feature creation.",
        ],
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: int, userFacingMessage: string, warnings: string[], durationMs: int }",
        ErrorTypes = [
            new("PRECONDITION_FAILED", "Doc type mismatch; reference1 empty; missing reference2 for twoPlanes/twoPoints", "Read userFacingMessage for the exact corrective action. Retry once with corrections. "),
            new("SILENT_FAILURE", "InsertAxis2 returned null — reference entity unresolvable, or the entity type does not match the selected axisType (e.g. a planar face passed as 'cylinder')", "Verify the reference entity is the correct type (cylindrical face, plane, edge, vertex). Call get_selection() to refresh PIDs. Report to user if the issue persists."),
            new("ERROR", "Reference entity not found by name; unexpected COM exception", "Call list_features() to confirm plane/axis names. Report to user. "),
        ],
        UsageNotes = [
            "For 'cylinder': always use a cylindrical face PID from get_selection() — plane names will not work.",
            "For 'twoPlanes': pass both reference1 and reference2 as plane names (e.g. 'Front Plane', 'Right Plane').",
            "The returned featureName can be passed directly as axisName to create_circular_pattern.",
            "Idempotency: every call creates a new Reference Axis — calling twice produces two axis features.",
            "A cylindrical face or hole already defines its own axis: axisType='cylinder' takes it directly, with no plane pair to construct.",
        ],
        RoutingHints = [],
        InputSchema = new {
            type = "object",
            properties = new {
                axisType = new {
                    type = "string",
                    description = "How the axis is defined: 'cylinder' (from a cylindrical/conical face — default), 'twoPlanes' (at the intersection of two planes), 'edge' (along a linear edge or axis line), or 'twoPoints' (through two vertices).",
                },
                reference1 = new {
                    type = "string",
                    description = "Primary reference. For 'cylinder': cylindrical face PID from get_selection(). For 'twoPlanes': first plane name ('Front Plane', 'Right Plane', etc.). For 'edge': edge PID or named edge. For 'twoPoints': first vertex PID. Required.",
                },
                reference2 = new {
                    type = "string",
                    description = "Secondary reference. For 'twoPlanes': second plane name or PID. For 'twoPoints': second vertex PID. Not required for 'cylinder' or 'edge'.",
                },
                componentPath = new {
                    type = "string",
                    description = "Optional. Assembly component instance name (e.g. 'Shaft-1'). Omit to create the axis at the assembly level; provide only to create inside a component part.",
                },
            },
            required = new[] { "reference1" },
        },
    };
}
