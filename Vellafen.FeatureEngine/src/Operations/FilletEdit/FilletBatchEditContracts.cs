/*
 * Describes the batch fillet-radius edit tool as one static, read-only contract value for the
 * dispatch layer. The contract states when the tool applies, its preconditions, guarantees, error
 * categories and result shape, and gives an input schema built from nested anonymous objects. It
 * is data only: nothing here validates input or reads radii. Callers get the same instance every
 * time, and the text fields must agree with each other and with the schema property names.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// NativeToolContract for the fillet batch edit tool: when to use it, its preconditions,
/// guarantees, error types, usage notes, routing hints and input schema.
/// </summary>
public static class FilletBatchEditContracts
{
    /// <summary>
    /// Keep the strings in step with the schema: the property names are the keys callers are told
    /// to send, and in edits items only featureName is required. The preconditions count scaleBy=1
    /// and 0 for every other relative key as unused. Per the descriptions, a 5 mm fillet becomes
    /// 4.5 mm with reduceByPercent=10, percentDelta=-10 or scaleBy=0.9, and 3 mm with deltaMm=-2.
    /// With maxRadiusMm=4, a 5 mm fillet is set to 4 mm and a 3 mm fillet is left as it is. The
    /// last ErrorTypeSpec is named after the partialSuccess output flag, not after an errorType
    /// string.
    /// </summary>
    public static readonly NativeToolContract EditFilletBatch = new()
    {
        UseWhen =
            "Change the radius of MULTIPLE fillets in one call — uniform, per-name, relative " +
            "(percent / scale / mm delta), or bounded by a ceiling or floor. Prefer this over " +
            "calling edit_fillet N times.",
        DocType = null,
        // Fillets are matched by feature name or name filter, so no selection is needed.
        RequiresSelection = false,
        PrimaryEntityField = null,
        EntityResolutionHint = null,
        StaticPreconditions = new[]
        {
            "No SolidWorks UI selection is required — fillets are matched by feature name only.",
            "Send exactly ONE target form: a uniform 'radiusMm'/'radius' (the two are the same value, never both), " +
                "OR one relative key (reduceByPercent / increaseByPercent / percentDelta / scaleBy / deltaMm), " +
                "OR a bound (maxRadiusMm and/or minRadiusMm, which may be combined). 0 (1 for scaleBy), null, and absent all count as unused.",
            "radius/radiusMm must be > 0 and ≤ 1000 mm (a larger value is almost certainly a unit mistake).",
            "Without an 'edits' array, 'nameFilter' selects the targets. With 'edits', each item needs 'featureName' and either a per-item 'radiusMm'/'radius' " +
                "OR a top-level 'radiusMm'/'radius' fallback.",
            "Relative keys and bounds resolve against EACH fillet's OWN current radius, read by the executor — so one call handles a whole part of differing radii, and you never read radii first to compute targets yourself.",
            "Works in Part and Assembly documents. In an assembly pass componentPath for ONE component, or allComponents=true for every distinct part; omitting both is an error, never an implicit all.",
            "A fillet reached by 'nameFilter' (or by no filter at all) that carries several DIFFERENT radii — variable-radius or multi-radius — is refused a uniform 'radiusMm', because one absolute value would flatten the profile it was built with. Change it with a relative key or a bound, which resolve against each radius's own value, or name it in 'edits' to set it to one value on purpose.",
        },
        Guarantees = new[]
        {
            "All matched fillets are updated in a single SolidWorks rebuild — no per-item rebuild overhead.",
            "Every radius is re-read from a fresh definition AFTER the rebuild; an item whose radius did not land is reported as SILENT_FAILURE, never as success.",
            "Items not found get a 'did you mean' hint in userFacingMessage when possible.",
        },
        OutputShape = "{ success: bool, partialSuccess: bool, totalAttempted: int, succeeded: int, failed: int, "
                    + "items: [{targetName, success, errorType?, userFacingMessage?, durationMs}], errors: string[], durationMs: int }",
        ErrorTypes = new[]
        {
            new ErrorTypeSpec("PRECONDITION_FAILED",
                "No radius provided, or implausibly large value",
                "Re-issue with radiusMm (e.g. radiusMm=20). Stop if still failing."),
            new ErrorTypeSpec("ERROR",
                "No matching fillets found (filter mode) or all named fillets missing (explicit mode)",
                "Relay userFacingMessage. Suggest list_features(typeFilter='fillet')."),
            new ErrorTypeSpec("partialSuccess",
                "Some items failed (check items[] for per-item errorType and message)",
                "Report which fillets succeeded and which failed. Suggest retrying failed items by name."),
        },
        UsageNotes = new[]
        {
            "Input modes (pick ONE):\n"
          + "  A) Uniform:                edit_fillet_batch(radiusMm=20)\n"
          + "  B) Uniform + filter:       edit_fillet_batch(nameFilter=\"Fillet*\", radiusMm=20)\n"
          + "  C) Per-item radii:         edit_fillet_batch(edits=[{featureName:\"Fillet1\",radiusMm:20},{featureName:\"Fillet2\",radiusMm:15}])\n"
          + "  D) Named, shared radius:   edit_fillet_batch(radiusMm=20, edits=[{featureName:\"Fillet1\"},{featureName:\"Fillet2\"}])",
            "Summarize the count only when the host MutationReceipt is verified_changed or verified_idempotent.",
            "When a prior step already named the non-compliant fillets, pass those names in edits (per componentPath) — never a maxRadiusMm/minRadiusMm allComponents re-scan.",
        },
        RoutingHints = new[]
        {
            "A single named fillet → edit_fillet. Prefer this batch whenever the names are not yet known.",
            "The targets are named, so get_selection adds nothing — call this directly.",
        },
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                radiusMm = new { type = "number", description = "Uniform radius in MILLIMETRES applied to all matched fillets (e.g. 20 for 20 mm) — a bare number is mm, identical in meaning to 'radiusMm'." },
                radius = new { type = "number", description = "Uniform radius in MILLIMETRES (e.g. 20). Preferred for readability." },
                nameFilter = new { type = "string", description = "Glob filter over fillet names. null, omitted or 'all' = every fillet. 'Fillet*' = starts with 'Fillet'. '*2' = ends with '2'. Ignored when 'edits' is provided." },
                reduceByPercent = new { type = "number", description = "Relative: shrink every matched fillet by this percent (10 = 10% smaller)." },
                increaseByPercent = new { type = "number", description = "Relative: grow every matched fillet by this percent (50 = 50% larger)." },
                percentDelta = new { type = "number", description = "Relative: signed percent change (-10 = 10% smaller, +20 = 20% larger)." },
                scaleBy = new { type = "number", description = "Relative: multiplier applied to each fillet's current radius (0.5 = half)." },
                deltaMm = new { type = "number", description = "Relative: signed MILLIMETRE offset added to each fillet's current radius (-2 = 2 mm smaller)." },
                maxRadiusMm = new { type = "number", description = "Ceiling in MILLIMETRES. Every matched fillet ends up at or below it: those above are set to it, those already at or below are left untouched." },
                minRadiusMm = new { type = "number", description = "Floor in MILLIMETRES. Every matched fillet ends up at or above it; those already above are left untouched. Combine with maxRadiusMm to bound a band." },
                componentPath = new { type = "string", description = "Optional. Component instance name in an assembly (e.g. 'Shaft-1'). Use list_components() to discover names. If allComponents is also true, this wins and only the named component is edited." },
                allComponents = new { type = "boolean", description = "Assembly only: in ONE call, edit every DISTINCT part document in the assembly, once each — never one call per component. A part used by several instances is edited ONCE, so a percentage is never applied twice. Suppressed and envelope components are skipped and reported." },
                edits = new
                {
                    type = "array",
                    description = "Explicit per-item list, for mixed radii or when naming specific fillets. Example: edits=[{\"featureName\":\"Fillet1\",\"radiusMm\":20},{\"featureName\":\"Fillet2\",\"radiusMm\":15}]",
                    items = new
                    {
                        type = "object",
                        properties = new
                        {
                            featureName = new { type = "string", description = "Exact feature name from the Part tree (e.g. 'Fillet2'). Case-insensitive." },
                            radiusMm = new { type = "number", description = "Per-item radius in millimetres. Overrides top-level radiusMm for this item." },
                            radius   = new { type = "number", description = "Per-item radius in MILLIMETRES (a bare number is mm; identical in meaning to 'radiusMm')." },
                        },
                        required = new[] { "featureName" },
                    },
                },
            },
        },
    };
}
