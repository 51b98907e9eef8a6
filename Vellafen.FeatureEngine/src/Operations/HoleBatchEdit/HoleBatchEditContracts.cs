/*
 * Defines, as static data, the contract for a batch hole-resize tool. The contract says when to
 * choose this tool over the single-hole tools, which arguments it accepts, what it guarantees, the
 * shape of its result and the kinds of error it reports. No logic runs here. Every field holds a
 * string, a string array, ErrorTypeSpec records or an anonymous object, assembled into one
 * NativeToolContract. Most argument rules exist only as prose. A renamed or added argument has to
 * be changed in UseWhen, EntityResolutionHint, StaticPreconditions and InputSchema together, or
 * the text and the schema will disagree.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.HoleBatchEdit;

/// <summary>
/// Holds one static readonly field, so the contract is built once when the class is initialized and
/// that instance is shared. The field reference cannot be reassigned. Whether the contract's own
/// members can be changed depends on NativeToolContract.
/// </summary>
public static class HoleBatchEditContracts
{
    /// <summary>
    /// DocType and PrimaryEntityField are null and RequiresSelection is false, which matches the
    /// stated precondition that holes come from the feature tree rather than a UI selection.
    /// InputSchema has no top-level required list, so the schema accepts any subset of the
    /// arguments. The rule of exactly one target (diameterMm, size or one relative field) is stated
    /// only in the text. Each edits item requires only featureName. The anonymous-type property
    /// names are the schema's key names, so renaming one renames that argument. By the contract's
    /// wording, increaseByPercent=10 on an 8 mm bore gives 8.8 mm, and scaleBy=1 or
    /// increaseByPercent=0 counts as unused.
    /// </summary>
    public static readonly NativeToolContract EditHoleBatch = new()
    {
        UseWhen =
            "Resize MANY holes from everyday language — no feature names needed. Triggers: 'increase the holes by 10%', "
            + "'all holes', 'every hole', 'set every hole to 8 mm', 'change all holes to M3'. Percentage scales each bore; "
            + "thread callout uses size (never diameterMm=3). Hole Wizard + circular cuts + equation-driven revolves. Part and "
            + "Assembly. NOT for one selected hole — that is set_hole_diameter / edit_hole_wizard.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = null,
        EntityResolutionHint =
            "• Part: increaseByPercent=10 (no other args). Assembly: also allComponents=true (or componentPath for one part). Discover features — do not ask for names/PIDs.\n"
            + "• reduceByPercent / diameterMm=8 / size=\"M3\" for smaller, absolute, or thread callout. size is a callout, never diameterMm=3 for M3.\n"
            + "• Optional nameFilter for a subset; mixed sizes → edits=[{featureName,diameterMm}].\n"
            + "• maxDiameterMm / minDiameterMm skip conforming holes without a prior read.",
        StaticPreconditions = new[]
        {
            "Holes are discovered in the feature tree — no UI selection required.",
            "Provide diameterMm OR size OR one relative field (reduceByPercent / increaseByPercent / percentDelta / scaleBy / deltaMm), never absolute and relative together. deltaMm is a diameter delta. 0 (1 for scaleBy), null, and absent all count as unused.",
            "Optional nameFilter glob ('Cut-Extrude*', '*2').",
            "Assembly: componentPath XOR allComponents=true (never omit both).",
            "Unmeasurable bores fail the item; they are not skipped silently.",
        },
        Guarantees = new[]
        {
            "Delegates to edit_hole_wizard / set_hole_diameter with that tool's read-back and rollback.",
            "One deferred rebuild for the batch; bores are re-measured after it.",
            "Partial success: succeeded/failed/skippedUnsupported plus per-item results.",
            "No-lever bores are UNSUPPORTED on casual runs; shared parts are edited once.",
        },
        OutputShape =
            "{ success: bool, partialSuccess: bool, totalAttempted: int, succeeded: int, failed: int, "
            + "skippedUnsupported: int, items: [{targetName, success, errorType?, userFacingMessage?, durationMs}], "
            + "warnings: string[], errors: string[], durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec("VALIDATION_FAILED",
                "No target (diameterMm / size / relative), both absolute and relative, or a bad edits array.",
                "Re-issue with exactly one of diameterMm, size, or a relative field."),
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "No hole features in scope, or assembly scope unresolved.",
                "Call find_holes() to list owners."),
            new ErrorTypeSpec("UNSUPPORTED",
                "Bore with no parametric diameter lever.",
                "Report honestly; do not retry set_hole_diameter on that seed."),
            new ErrorTypeSpec("partialSuccess",
                "Some holes resized; others failed or unsupported.",
                "Report counts; retry only hard failures by name."),
        },
        UsageNotes = new[]
        {
            "edits MUST be a JSON array.",
            "partialSuccess=true → report both changed and unchanged lists.",
            "Summarize only when MutationReceipt is verified_changed or verified_idempotent.",
        },
        RoutingHints = new[]
        {
            "One bore, selected or named → set_hole_diameter, or edit_hole_wizard for a Hole Wizard feature.",
        },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                size = new
                {
                    type = "string",
                    description = "Standard callout ('M3', 'M8x1.25'). Only lever for Hole Wizard tapped/CBORE/CSINK; plain cuts get nominal Ø. XOR diameterMm.",
                },
                diameterMm = new
                {
                    type = "number",
                    description = "Absolute Ø in mm. Discarded on standard-driven Hole Wizard — use size. XOR relative fields.",
                },
                reduceByPercent = new { type = "number", description = "Shrink each hole by this % of its own bore." },
                increaseByPercent = new { type = "number", description = "Grow each hole by this %." },
                percentDelta = new { type = "number", description = "Signed % (-10 / +20)." },
                scaleBy = new { type = "number", description = "Multiplier on each bore (0.5 = half)." },
                deltaMm = new { type = "number", description = "Signed diameter offset in mm." },
                maxDiameterMm = new { type = "number", description = "Ceiling mm; undersize holes skipped." },
                minDiameterMm = new { type = "number", description = "Floor mm; oversize holes skipped." },
                nameFilter = new { type = "string", description = "Optional glob; omit for every hole." },
                componentPath = new { type = "string", description = "Assembly: one instance. XOR allComponents." },
                allComponents = new { type = "boolean", description = "Assembly: each distinct part once." },
                edits = new
                {
                    type = "array",
                    description = "JSON array of per-hole overrides (featureName + diameterMm/size/relative).",
                    items = new
                    {
                        type = "object",
                        properties = new
                        {
                            featureName = new { type = "string", description = "Exact hole feature name." },
                            diameterMm = new { type = "number", description = "Per-item absolute Ø mm." },
                            size = new { type = "string", description = "Per-item callout ('M3')." },
                        },
                        required = new[] { "featureName" },
                    },
                },
            },
        },
    };
}
