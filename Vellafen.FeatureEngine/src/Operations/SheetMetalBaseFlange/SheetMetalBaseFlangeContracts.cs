/*
 * Holds one shared contract object that tells the caller when to choose
 * create_sheet_metal_base_flange, how to prepare its sketch, what it refuses and guarantees, its
 * error types and its JSON input schema. SheetMetalBaseFlangeFeatureTool returns this object from
 * its Contract property. The object is prose and schema only; the rules it states are checked in
 * code elsewhere. SheetMetalBaseFlangeInputNormalizer reads the schema fields under many alias
 * names and converts millimetres to metres. SheetMetalBaseFlangeExecutor checks ranges and the
 * open or closed pairing, and reads the result back, so changing a rule here without that code
 * puts the text and the behaviour out of step.
 */
namespace Vellafen.FeatureEngine.Operations.SheetMetalBaseFlange;

using Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// The manifest entry the model sees for the base flange. Kept apart from the executor
/// because the description is load-bearing in a way no other tool's is: nothing else in
/// the host makes a part that can be flattened.
/// </summary>
public static class SheetMetalBaseFlangeContracts
{
    /// <summary>
    /// The error descriptions follow particular checks. VALIDATION_FAILED covers the normalizer's
    /// missing-field and flange-length-key refusals and the executor's ValidateSpec ranges, where
    /// thickness over 1 m, width over 10 m, or a kFactor of 0 or 1 or beyond is refused.
    /// PRECONDITION_FAILED covers the executor's existing-base, sketch-resolution, open or closed
    /// pairing and selection failures. SILENT_FAILURE comes back when the insert returns no
    /// feature, FeatureCountGuard sees no added feature, or the read-back says the part is not
    /// sheet metal. RequiresSelection is false because the executor selects the sketch by name
    /// itself.
    /// </summary>
    public static readonly NativeToolContract CreateSheetMetalBaseFlange = new()
    {
        UseWhen =
            "Turn a sketch into the FIRST sheet-metal feature of a part — the base flange " +
            "that gives the part its thickness, bend radius and flat pattern. A CLOSED outline " +
            "makes a FLAT part (a plate, a blank, a laser-cut panel); an OPEN profile plus " +
            "widthMm makes a BENT part, where the sketch is the cross-section and its legs are " +
            "the flange lengths. Use this whenever the customer says sheet metal, laser cut, " +
            "press brake, bent from plate, flat pattern, or asks for a DXF for cutting. A part " +
            "built with create_boss_extrude is NOT sheet metal however thin it is: it carries no " +
            "bend table and no flat pattern, so it can never be unfolded or costed as a blank.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "thicknessMm",
        EntityResolutionHint =
            "• FLAT part: sketch the outline CLOSED with create_sketch, exit it, then call this with sketchName. No widthMm.\n" +
            "• BENT part: sketch the cross-section OPEN — its legs are the flange lengths — then call this with sketchName AND widthMm for the width across the bend.\n" +
            "• Omit sketchName to use the part's last unconsumed sketch; the host echoes which one it chose.\n" +
            "• Either way the sketch must hold exactly ONE contour. Several separate regions in one sketch are refused.",
        StaticPreconditions = new[]
        {
            "thicknessMm and bendRadiusMm are MILLIMETRES. Never send metres.",
            "The part must not already carry a sheet-metal base feature — a part has exactly one.",
            "The named sketch must hold EXACTLY ONE contour. A multi-contour sketch is refused.",
            "A CLOSED outline builds a FLAT part and takes no widthMm. An OPEN profile builds a BENT part and REQUIRES widthMm. Both wrong pairings are refused at the edge, because SolidWorks accepts each one and answers success: it silently ignores widthMm on a closed outline, and returns a body 0.0002 mm wide for an open profile without one.",
            "bendRadiusMm must be greater than 0; a zero inside radius is not manufacturable.",
        },
        Guarantees = new[]
        {
            "Creates the base flange plus the Sheet-Metal and Flat-Pattern features, so the part can be unfolded and exported for cutting.",
            "Both are READ BACK from the feature tree before success is reported. A feature that builds without making the part genuinely sheet metal is a SILENT_FAILURE, never a success — the difference is invisible in the graphics area and decides whether the part can be manufactured.",
            "The committed thickness and bend radius are read off the created feature and attached as verification evidence; a value SolidWorks did not accept contradicts the receipt.",
            "kFactor is applied through a custom bend allowance and read back. Omitted, the document's own sheet-metal defaults decide bend allowance — the host never invents a K-factor, because a guessed one produces a blank that is wrong at every bend and is only discovered at the brake.",
        },
        AfterSuccess =
            "Report the thickness, bend radius and where the bend allowance came from. If the " +
            "customer needs a cutting file, follow with save_or_export — the flat pattern now exists.",
        AfterFailure =
            "Read userFacingMessage. If the sketch could not be resolved, call list_features to " +
            "name it and retry with sketchName. If the part already has a base flange, change it " +
            "with edit_sheet_metal_bends instead of creating a second one.",
        OutputShape =
            "{ success: bool, featureName: string, featureCountDelta: int, warnings: string[], " +
            "durationMs: int, kFactorSource: string, flatPattern: bool, sheetMetalFeature: bool }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec(
                "PRECONDITION_FAILED",
                "No usable sketch, the named sketch is missing or already consumed, or the part already carries a sheet-metal base feature.",
                "Name the sketch with sketchName after checking list_features. If a base already exists, use edit_sheet_metal_bends."),
            new ErrorTypeSpec(
                "VALIDATION_FAILED",
                "thicknessMm or bendRadiusMm missing or <= 0, thickness implausibly large for sheet, kFactor outside 0 to 1, widthMm <= 0, or a flangeLengthMm-style key that this tool refuses because the flange lengths come from the sketch.",
                "Re-send lengths in MILLIMETRES. A 2 mm sheet on a 2 mm inside radius is thicknessMm=2, bendRadiusMm=2. If you meant a bent part, send widthMm and sketch the profile OPEN."),
            new ErrorTypeSpec(
                "SILENT_FAILURE",
                "The call returned no feature, or a feature was created but the part did not become sheet metal (the Sheet-Metal or Flat-Pattern feature is missing).",
                "The profile is usually the cause: check the sketch holds ONE contour, and that a closed outline is genuinely closed."),
            new ErrorTypeSpec(
                "ERROR",
                "COM exception or unexpected failure.",
                "Report to the user."),
        },
        UsageNotes = new[]
        {
            "This is the sheet-metal entry point. create_boss_extrude makes a solid that merely looks like sheet metal; it has no bend table and cannot be flattened.",
            "Thickness and bend radius are independent. A 2 mm sheet is commonly bent on a 2 mm inside radius, but the customer's press brake may require otherwise — ask rather than assume.",
            "The sketch decides which part you get. CLOSED = flat, and widthMm is refused because SolidWorks would ignore it. OPEN = bent, and widthMm is required because without it SolidWorks returns success and a body 0.0002 mm wide.",
            "widthMm is the width ACROSS the bend, never a flange length. The flange lengths are the legs of the open sketch, so a 60x40 L bracket 50 mm wide is a sketch with 60 mm and 40 mm legs and widthMm=50.",
        },
        RoutingHints = new[]
        {
            "A part that must be laser cut, bent or unfolded → this tool, not create_boss_extrude.",
            "Changing thickness or bend radius on an EXISTING sheet-metal part → edit_sheet_metal_bends.",
        },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                thicknessMm = new
                {
                    type = "number",
                    description =
                        "Material thickness in MILLIMETRES (2 = 2 mm sheet). Required.",
                },
                bendRadiusMm = new
                {
                    type = "number",
                    description =
                        "Inside bend radius in MILLIMETRES. Required; must be greater than 0.",
                },
                widthMm = new
                {
                    type = "number",
                    description =
                        "Only for an OPEN profile sketch, and REQUIRED there: how wide the part is ACROSS the bend, " +
                        "in MILLIMETRES. The sketch supplies the bent cross-section, so the flange lengths are the " +
                        "sketch legs, NOT this. Omit it entirely for a closed outline — a flat part has no width across " +
                        "a bend and SolidWorks would silently ignore the number.",
                },
                kFactor = new
                {
                    type = "number",
                    description =
                        "Optional bend-allowance K-factor, strictly between 0 and 1 (typically 0.3 to 0.5). Omit to use the " +
                        "document's sheet-metal defaults. Do NOT invent one: a wrong K-factor is only discovered at the press brake.",
                },
                sketchName = new
                {
                    type = "string",
                    description =
                        "Name of the closed outline sketch. Omit to use the part's last unconsumed sketch.",
                },
                componentPath = new
                {
                    type = "string",
                    description =
                        "Assembly only: the component instance to edit in context.",
                },
            },
            required = new[] { "thicknessMm", "bendRadiusMm" },
        },
    };
}
