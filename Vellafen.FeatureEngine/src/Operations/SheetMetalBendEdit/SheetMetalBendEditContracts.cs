/*
 * Declares, as static data, the contract for a tool that changes bend radii on sheet-metal parts.
 * The contract covers when a caller should pick this tool over set_dimension, the preconditions
 * and guarantees it promises, its error kinds with recovery advice, its output shape and its input
 * schema. Nothing here performs the edit or checks input. The contract object is created once,
 * when the class is first used. The prose and the schema must be kept in step by hand: the
 * exactly-one-target rule exists only as precondition text, while the schema lists every field as
 * an optional number or string.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;
/// <summary>
/// The class has no state of its own beyond one readonly field. The contract's ErrorTypes are
/// PRECONDITION_FAILED, ERROR and partialSuccess, and OutputShape carries the counts behind them. A
/// partialSuccess of true means succeeded is above zero but below totalAttempted. That is why
/// UsageNotes forbid saying 'all bends' unless succeeded equals totalAttempted.
/// </summary>
public static class SheetMetalBendEditContracts
{
    /// <summary>
    /// The relative fields are different spellings of one change. For a 3 mm bend,
    /// reduceByPercent=10, percentDelta=-10 and scaleBy=0.9 each describe 2.7 mm,
    /// increaseByPercent=20 describes 3.6 mm, and deltaMm=1 describes 4 mm. radiusM=0.003 names the
    /// same absolute 3 mm as radiusMm=3. By the precondition text, 0, null or absent mean unused,
    /// except for scaleBy, whose neutral value is 1. DocType and PrimaryEntityField are null and
    /// RequiresSelection is false, so no preselected entity is asked for. The bends are chosen by
    /// nameFilter instead, and an omitted filter or 'all' covers every bend.
    /// </summary>
    public static readonly NativeToolContract EditSheetMetalBends = new()
    {
        UseWhen              = "Change the BEND RADIUS of a sheet-metal part — the whole part or a name-filtered subset — in one call. Triggers: 'change/reduce/increase the bend radius', 'make all bends 10% smaller', 'set every bend radius to 3 mm', 'adjust the sheet-metal bend radii'. USE THIS, NOT set_dimension: a bend that inherits the part DEFAULT radius has no driving dimension and is invisible to set_dimension — this tool reaches it via the base Sheet-Metal feature. Works in Part and Assembly (pass componentPath for a component).",
        DocType              = null,
        RequiresSelection    = false,
        PrimaryEntityField   = null,
        EntityResolutionHint = "• 'reduce all bend radii by 10%' → reduceByPercent=10 (no nameFilter → every bend).\n• 'set all bend radii to 3 mm' → radiusMm=3.\n• 'make EdgeFlange2 a 5 mm radius' → nameFilter=\"EdgeFlange2\", radiusMm=5.\n• relative multiplier form: scaleBy=0.9 (10% smaller) or percentDelta=-10.\n• 'add 1 mm to every bend radius' → deltaMm=1 (signed; -1 shrinks each radius by 1 mm).",

        StaticPreconditions =
        [
            "The active document (or the named component) must be a SHEET-METAL part — it must contain a base Sheet-Metal feature and/or flanges/bends. Call list_features to confirm before calling.",
            "Provide EXACTLY ONE target: an absolute radius (radiusMm — millimetres; radiusM for metres) OR a relative change (reduceByPercent / increaseByPercent / percentDelta / scaleBy / deltaMm). Both at once is rejected. 0 (1 for scaleBy), null, and absent all count as unused.",
            "Relative mode reads each bend's CURRENT radius and scales it (or adds deltaMm to it), so mixed radii stay proportional — never pre-compute the new value yourself.",
            "Optional nameFilter glob (like edit_fillet_batch): omit/'all' = every bend; 'EdgeFlange*' = prefix; '*2' = suffix.",
            "Assembly context: pass componentPath (e.g. 'Panel-1'); use list_components() to find the instance name.",
            "This tool only edits the radius of EXISTING bends. It creates no bend, flange or flat pattern, and is refused on a document with no sheet-metal feature — which VELLAFEN cannot create.",
        ],
        Guarantees =
        [
            "Reaches bends that inherit the PART DEFAULT radius (which set_dimension cannot) by editing the base Sheet-Metal feature, plus every per-feature override — all in a single rebuild.",
            "Each written radius is verified by reading it back from a fresh definition after the rebuild — a radius SolidWorks silently reverts is reported as a FAILURE, never a false success.",
            "Per-feature partial success is reported (succeeded / failed counts + per-item results); a bend whose new radius breaks the geometry is rolled back to its prior value.",
        ],
        ErrorTypes =
        [
            new("PRECONDITION_FAILED", "No target, both target kinds supplied, an implausible value, or NO sheet-metal feature in the document",
                "Fix the target and re-issue (radiusMm, or one of reduceByPercent / increaseByPercent / percentDelta / scaleBy / deltaMm). With no sheet-metal feature, do NOT retry or substitute a plain solid — say it must be made sheet metal in SolidWorks first."),
            new("ERROR", "No bends matched the filter, or a radius could not be read/kept",
                "Relay userFacingMessage. Suggest list_features to see the bend/flange names."),
            new("partialSuccess", "Some bends changed and some failed (see items[])",
                "Report which bends changed and which failed; do not claim the whole part changed."),
        ],
        OutputShape = "{ success: bool, partialSuccess: bool, totalAttempted: int, succeeded: int, failed: int, items: [{targetName, success, errorType?, userFacingMessage?, durationMs}], errors: string[], durationMs: int }",
        UsageNotes =
        [
            """
            Input modes (pick ONE target):
              A) Absolute, whole part:            edit_sheet_metal_bends(radiusMm=3)
              B) Relative, whole part:            edit_sheet_metal_bends(reduceByPercent=10)   // or scaleBy=0.9 / percentDelta=-10 / deltaMm=1
              C) One named bend/flange:           edit_sheet_metal_bends(nameFilter="EdgeFlange2", radiusMm=5)
            """,
            "partialSuccess=true means some bends changed and some did not — report BOTH lists; never say 'all bends' unless succeeded==totalAttempted.",
            "Summarize the count only when the host MutationReceipt is verified_changed or verified_idempotent.",
        ],
        RoutingHints =
        [
            "Bend radius on a sheet-metal part → edit_sheet_metal_bends. Do NOT use set_dimension for bend radius (it silently skips bends that inherit the part default).",
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                radiusMm        = new { type = "number", description = "Absolute target bend radius in MILLIMETRES (e.g. 3). Use this OR a relative field, never both." },
                radiusM         = new { type = "number", description = "Absolute target bend radius in METRES. Explicit metre alias for radiusMm." },
                reduceByPercent = new { type = "number", description = "Relative: shrink every bend radius by this percent (10 = 10% smaller). Reads current radius and scales it." },
                increaseByPercent = new { type = "number", description = "Relative: grow every bend radius by this percent (20 = 20% larger)." },
                percentDelta    = new { type = "number", description = "Relative: signed percent change (-10 = 10% smaller, +20 = 20% larger)." },
                scaleBy         = new { type = "number", description = "Relative: multiplier applied to each bend's current radius (0.9 = 10% smaller, 1.2 = 20% larger)." },
                deltaMm         = new { type = "number", description = "Relative: signed MILLIMETRE offset added to each bend's current radius (1 = 1 mm larger, -1 = 1 mm smaller)." },
                nameFilter      = new { type = "string", description = "Optional glob filter. Omit or 'all' = every bend in the part. 'EdgeFlange*' = prefix. '*2' = suffix." },
                componentPath   = new { type = "string", description = "Optional. Component instance name in an assembly (e.g. 'Panel-1'). Required when the active document is an Assembly." },
            },
        },
    };
}
