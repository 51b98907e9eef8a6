/*
 * Declares the catalog entry for the sketch_set_dimension tool as one static value, built once
 * when the class is first used and shared by every reader. The entry is declarative data. Its text
 * tells a caller when to pick this tool over set_dimension, how a sketch and its dimension are
 * identified, what must hold beforehand, what the operation promises, the result shape, the error
 * kinds, and the JSON input schema. The object runs no checks of its own, so editing these strings
 * changes only what callers are told.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SketchDimSet;

/// <summary>
/// Single declarative source for the <c>sketch_set_dimension</c> tool's catalog
/// metadata, supplied to the host-layer assembler through the
/// <see cref="ToolContractProvider"/> delegate
/// (<c>() =&gt; SketchDimSetContracts.SketchSetDimension</c>).
/// </summary>
public static class SketchDimSetContracts
{
    public static readonly NativeToolContract SketchSetDimension = new()
    {
        HonoursUnitHint = true,
        UseWhen = "Set a driving dimension on a sketch, creating one when the sketch has none — including after set_dimension fails with 'no dimensions found'. Prefer set_dimension when you already know the exact dimension name (e.g. 'D1@Sketch1'); it is faster.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "sketchName",
        EntityIdentityFields = ["sketchName"],
        EntityResolutionHint = "• Discover sketch names with list_features(); list a sketch's existing dimensions with get_sketch_introspection(sketchName=...).\n" +
                               "• No existing dimension → omit dimensionName, provide orientation.\n" +
                               "• Exactly one existing dimension → omit dimensionName; it is set automatically.\n" +
                               "• Multiple existing dimensions → provide dimensionName ('D1@Sketch1') to disambiguate.",
        StaticPreconditions = [
            "Assembly document: provide componentPath. Only an existing dimension can be set — a named one, or the single one in the sketch. Adding a NEW dimension is not supported there; open the component part directly.",
        ],
        Guarantees = [
            "If a dimension already exists and is driving: value is updated via SetSystemValue3.",
            "If no dimension exists: a driving dimension is added to the line with the largest extent ALONG the requested orientation. The tool never moves sketch points to reach the value; on refusal the geometry is untouched.",
            "EditRebuild3 is called automatically and the sketch is exited — do NOT call rebuild or close the sketch separately.",
        ],
        OutputShape = "{ success: bool, featureName: string (sketch name or dimension name), featureCountDelta: 0, userFacingMessage: string, warnings: string[], durationMs: int }",
        ErrorTypes = [
            new ErrorTypeSpec("PRECONDITION_FAILED", "sketchName not found; sketch has multiple dimensions and dimensionName not provided; dimension is driven; no line runs along the requested orientation; the new dimension came back driven because relations already fix the size; AddHorizontal/VerticalDimension2 returned null; not a Part doc.",
                "Read userFacingMessage — it names what was found, including every dimension on the sketch, and how to resolve. Retry once with corrections."),
            new ErrorTypeSpec("ERROR", "SetSystemValue3 non-zero error; unexpected COM exception.", "Report to user."),
        ],
        RoutingHints = [
            "The sketch already carries the dimension you want → set_dimension with its name.",
            "The extrude THICKNESS/DEPTH is NOT a sketch dimension — it lives on the extrude feature → edit_extrude, or set_dimension on the extrude’s own depth dimension.",
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                sketchName    = new { type = "string", description = "Name of the sketch feature (e.g. 'Sketch1', 'Sketch2')." },
                dimensionName = new { type = "string", description = "Full selection-name of an existing dimension ('D1@Sketch1'). When provided, that dimension is set directly. When absent, the tool auto-selects the single existing dimension or creates one." },
                valueMm       = new { type = "number", description = "Target dimension value in MILLIMETRES (e.g. 150). Must be > 0." },
                orientation   = new
                {
                    type = "string",
                    @enum = new[] { "horizontal", "vertical" },
                    description = "Which SKETCH axis to dimension when the sketch has no dimension yet. 'horizontal' = the profile's X extent, 'vertical' = its Y extent — sketch-local axes, not viewpoint words. width/height/depth are ambiguous and must never be mapped to a fixed orientation: read get_sketch_introspection to see which profile segment runs along the axis you mean. Default: 'horizontal'. Ignored when dimensionName is provided.",
                },
                componentPath = new { type = "string", description = "Component instance name in an assembly (e.g. 'Shaft-1'), required when the active document is an Assembly. Use list_components() to discover names." },
            },
            required = new[] { "sketchName", "valueMm" },
        },
    };
}
