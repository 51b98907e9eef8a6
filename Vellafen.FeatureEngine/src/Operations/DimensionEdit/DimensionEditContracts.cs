/*
 * Declares, as static data, the contract for the set_dimension tool. It is one NativeToolContract
 * object holding prose on when to call the tool, its preconditions and guarantees, error types
 * with recovery advice, and routing to other tools, plus an anonymous-typed JSON input schema.
 * Nothing in this class validates arguments or touches a document. The rules in its strings take
 * effect only where the code that reads this contract enforces them. The prose names schema fields
 * such as valueMm, diameterMm and scaleBy, so renaming a schema property also means editing every
 * string that mentions it.
 */
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.DimensionEdit;

/// <summary>
/// Native-tool contract for dimension editing.
/// Contains <c>set_dimension</c> (absolute write plus relative transforms).
/// </summary>
public static class DimensionEditContracts
{
    /// <summary>The wire name of the tool.</summary>
    public const string ToolName = "set_dimension";

    /// <summary>
    /// The object is created once when the class is first used, and every reader shares that same
    /// instance. RequiresSelection is false because the target is named by dimensionName, which is
    /// also the primary and only identity field and the schema's only required property. Only one
    /// target field may be set: 0, null and absent count as unused, and for scaleBy the unused
    /// value is 1. For example, on a 100 mm dimension, reduceByPercent=10, percentDelta=-10,
    /// scaleBy=0.9 and deltaMm=-10 all describe a 90 mm result.
    /// </summary>
    public static readonly NativeToolContract SetDimension = new()
    {
        HonoursUnitHint = true,
        UseWhen = "Change the numeric value of an existing driving dimension on a sketch, a feature, or an assembly mate, either to an absolute value or by a relative amount.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "dimensionName",
        EntityIdentityFields = new[] { "dimensionName" },
        EntityResolutionHint = """
            • You know the dimension name ('D1@Sketch1') → pass it directly as dimensionName.
            • You know only the feature ('Boss-Extrude1') → call get_feature_dimensions(name='Boss-Extrude1'), which lists every dimension name + current value (including the profile sketch's), then call set_dimension.
            • You only know the sketch ('Sketch1') → get_feature_dimensions(name='Sketch1') or get_sketch_introspection(sketchName='Sketch1'), read the dimensions list, then call set_dimension.
            • get_feature_dimensions / find_dimensions report sizingAxis. 'radial' means the listed dimensions size a circle, not a principal axis: send diameterMm or radiusMm here (never a bare valueMm), or resize the bore itself with set_hole_diameter, which also takes a percentage without measuring anything first.
            • sizingAxis 'none' means nothing drives a principal axis: add a driving dimension with sketch_set_dimension for an in-plane profile size; for an extrude's THICKNESS/DEPTH call get_feature_dimensions on the Boss-Extrude rather than its sketch and set the depth dimension it returns; for an imported featureless body with no sketch at all use scale_part (uniform, and it scales EVERY body in the part).
            • NEVER guess a 'D1@...' name — discover it first.
            """,
        StaticPreconditions = new[]
        {
            "Send exactly ONE target: an absolute valueMm / diameterMm / radiusMm / valueDeg, OR one relative change (reduceByPercent / increaseByPercent / percentDelta / scaleBy / deltaMm / deltaDeg). 0 (1 for scaleBy), null, and absent all count as unused. Do NOT use bare 'value' / 'newValue' / 'valueMeters'.",
            "Only driving (non-reference) dimensions can be set. Driven/reference dimensions return PRECONDITION_FAILED.",
        },
        Guarantees = new[]
        {
            "Dimension is updated in-place via SetSystemValue3; no new feature is created.",
            "EditRebuild3 is called automatically. Do not call rebuild separately.",
            "On fuzzy match: response.warnings lists the resolved name — use it on future calls.",
            "When 'configuration' is supplied, the value is written into THAT configuration via swSpecifyConfiguration and the document's ACTIVE configuration is left unchanged — no switching, no extra rebuild-triggered activation. Read-back verification (the 'was'/'actual' values in the summary) reads from the SAME target configuration, not the active one.",
            "Precedence when both 'configuration' and 'componentPath' are given: the explicit 'configuration' wins over the component instance's own referenced configuration — response.warnings notes this when the two differ.",
        },
        OutputShape = "{ success: bool, featureName: string (resolved dimension name), featureCountDelta: 0, userFacingMessage: string (e.g. \"Set 'D1@Sketch1' from 100.00 mm to 150.00 mm.\", or \"... (configuration 'Large')\" when 'configuration' was supplied), warnings: string[] (non-empty when fuzzy-matched or a target configuration was used), configuration: string (present only when 'configuration' was supplied), durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "dimensionName missing; no target (no absolute value and no relative field); absolute value ≤0; value/relative result implausibly large (>10 m); dimension is driven/reference; no open Part or Assembly document; dimension not found after fuzzy search; configuration does not exist on the target document",
                "Read userFacingMessage — it lists available dimension names or available configuration names when not found, or the exact field format when missing. Call get_sketch_introspection to discover dimension names, or list_configurations() for configuration names. Retry once with corrections. If still failing, relay to user."),
            new ErrorTypeSpec(
                "ERROR",
                "SetSystemValue3 returned a non-zero error code (value out of range or conflicting constraint); unexpected COM exception",
                "Report to user."),
        },
        Composition = """
            Typical 2-step flow:
              1. get_sketch_introspection(sketchName='Sketch1') → read dimensions[].name (e.g. 'D1@Sketch1' = 100mm).
              2. set_dimension(dimensionName='D1@Sketch1', valueMm=150).

            If the user specifies the dimension name explicitly (e.g. 'set D1@Sketch1 to 150'), skip step 1.
            """,
        RoutingHints = new[]
        {
            "An extrude or cut depth → edit_extrude, NOT set_dimension. A fillet radius → edit_fillet, several fillets → edit_fillet_batch. A hole size → set_hole_diameter, several holes → edit_hole_batch, a Hole Wizard hole → edit_hole_wizard — never set_dimension on the profile circle, whose dimension may store the radius OR the diameter, so writing the wrong one is silently off by 2x. A bend radius → edit_sheet_metal_bends. set_dimension is for a NAMED sketch or feature dimension you already have, or can get from get_feature_dimensions / find_dimensions.",
            "A LIST of variants of one dimension → configure_variants, NOT a hand-loop of set_dimension.",
            "The sketch carries NO dimension yet → sketch_set_dimension, which creates one; set_dimension only writes an existing one.",
        },
        UsageNotes = new[] { "After setting a radial or diameter dimension, measure the resulting cylindrical face and compare it against the size you intended. Reading back the dimension you just wrote cannot detect a radius/diameter mix-up, because it returns your own value. Other dimensions need no verification call." },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                dimensionName = new { type = "string", description = "Full dimension selection name in 'D1@Sketch1' format (returned by get_sketch_introspection). Short names ('D1') trigger fuzzy lookup — accepted, but may be ambiguous across features." },
                valueMm = new { type = "number", description = "Target value in MILLIMETRES (e.g. 150 for 150 mm) for a LINEAR dimension. Must be > 0. Preferred over 'value'. Do NOT send metres here. Use 'valueDeg' for angular dimensions." },
                valueDeg = new { type = "number", description = "Target value in DEGREES (e.g. 30 for 30°) for an ANGULAR dimension. Must be in (0, 360]. Use this — not valueMm — when the dimension controls an angle. The tool auto-detects type." },
                diameterMm = new { type = "number", description = "Target DIAMETER in MILLIMETRES for a radial/diameter dimension (12 for a Ø12 hole). State the diameter you want; the tool reads how the dimension is displayed and converts only when it has to — never pre-halve, and never send it together with valueMm or radiusMm." },
                radiusMm = new { type = "number", description = "Target RADIUS in MILLIMETRES for a radial/diameter dimension (6 for a Ø12 hole). State the radius you want; the tool reads how the dimension is displayed and converts only when it has to. Do not send it together with valueMm or diameterMm." },
                featureName = new { type = "string", description = "Optional. Feature name to restrict fuzzy lookup (e.g. 'Sketch1', 'Boss-Extrude1'). Ignored when dimensionName is exact." },
                componentPath = new { type = "string", description = "Optional, in an Assembly as well. Component instance name (e.g. 'Shaft-1') — pass it to target a dimension INSIDE that component's part. OMIT it to edit an ASSEMBLY-LEVEL dimension (mate distance/angle such as 'D1@Distance1', or an assembly-feature dimension); an Assembly without componentPath is valid and is the only way to reach those. If a dimension that actually lives in a component fails to resolve, the error tells you to add componentPath — retry then. Use list_components() to discover instance names." },
                configuration = new { type = "string", description = "Optional. Name of an EXISTING configuration to write the value into (create it first via manage_configuration(action='add')). Unknown names return PRECONDITION_FAILED listing the configurations that do exist." },
                reduceByPercent  = new { type = "number", description = "RELATIVE: shrink the current value by this percent (10 = 10% smaller). Reads the current value and scales it — never pre-compute the result. Works for linear and angular." },
                increaseByPercent = new { type = "number", description = "RELATIVE: grow the current value by this percent (20 = 20% larger)." },
                percentDelta = new { type = "number", description = "RELATIVE: signed percent change (-10 = 10% smaller, +20 = 20% larger)." },
                scaleBy = new { type = "number", description = "RELATIVE: multiplier on the current value (0.9 = 10% smaller, 0.5 = half, 1.2 = 20% larger)." },
                deltaMm = new { type = "number", description = "RELATIVE (linear): additive change in millimetres, signed (+5 = 5 mm bigger, -3 = 3 mm smaller)." },
                deltaDeg = new { type = "number", description = "RELATIVE (angular): additive change in degrees, signed (+10 = 10° more)." },
            },
            required = new[] { "dimensionName" },
        },
    };
}
