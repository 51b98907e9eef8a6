/*
 * Describes the insert_fastener tool as one immutable contract object. FastenerInsertFeatureTool
 * hands this object out as its Contract. It covers when to use the tool and what it needs: an
 * assembly document, no selection, and holeComponent as the field that identifies the target. It
 * also spells out what callers get back: the guarantees, the output shape, the error codes and
 * their fixes, and a find_holes → insert_fastener → find_holes loop for filling every hole. Its
 * JSON input schema lists ten properties. Only holeComponent and holeDiameterMm are required,
 * which matches the two checks FastenerInsertExecutor.ValidateSpec makes before anything is
 * touched.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert;

/// <summary>
/// Source-of-truth contract for <c>insert_fastener</c> — the MCP tool that sizes a screw to an unfilled
/// hole and auto-mates it. Add-only: it never mutates or removes existing geometry.
/// </summary>
public static class FastenerInsertContracts
{
    /// <summary>
    /// Built once during static initialization and shared by every call; it is descriptive data and
    /// the executor does not read it. Its promises follow the executor: an empty holeComponent or a
    /// holeDiameterMm of 0 or less gives VALIDATION_FAILED, and an AddComponent5 that returns null
    /// gives SILENT_FAILURE. featureCountDelta is 1 plus the number of mates applied. With both
    /// mates it is 3, with only the concentric mate it is 2, and with addMates=false it is 1. If
    /// the source text here changes, the executor's fallback order and messages should change with
    /// it.
    /// </summary>
    public static readonly NativeToolContract InsertFastener = new()
    {
        UseWhen =
            "Use to fill an empty hole with a correctly-sized screw and mate it automatically. " +
            "Typically driven by find_holes: for each unfilled hole, call insert_fastener with that hole's " +
            "component, diameter, and mouth position. The screw is sized to the hole, sourced (a company " +
            "part, SolidWorks Toolbox, or a generated parametric screw), inserted, and auto-mated " +
            "(concentric shank↔bore + coincident head↔hole-mouth).",

        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,

        PrimaryEntityField = "holeComponent",
        EntityIdentityFields = ["holeComponent"],

        StaticPreconditions =
        [
            "holeComponent must be a real component instance name (from find_holes / list_components).",
            "holeDiameterMm must be > 0 (the measured bore diameter from find_holes)."
        ],

        Guarantees =
        [
            "One screw instance is inserted at the hole mouth and (unless addMates=false) mated to the hole.",
            "The inserted screw instance name is returned in featureName.",
            "The chosen source (company/toolbox/parametric), screw size, and number of mates applied are in details."
        ],

        AfterSuccess =
            "If warnings report a missing mate, add it with add_mate or ask the user to finish constraining the screw.",

        OutputShape =
            "{ success: bool, featureName: string (screw instance), featureCountDelta: int, " +
            "details: { fastenerSource, screwSize, matesApplied }, warnings: string[], durationMs: int }",

        ErrorTypes =
        [
            new("VALIDATION_FAILED", "holeComponent empty or holeDiameterMm <= 0", "Call find_holes first and pass holeComponent + holeDiameterMm + the mouth x/y/z."),
            new("PRECONDITION_FAILED", "Not an assembly, the assembly is unsaved, or every fastener source declined — the message names why each one did", "Fix the blocker named in the message, or pass companyPartPath to source the screw from a file."),
            new("SILENT_FAILURE", "AddComponent5 returned null — the screw file is locked or incompatible", "Check the screw source; retry with a different source or companyPartPath.")
        ],

        UsageNotes =
        [
            "source: 'auto' (default — company → toolbox → parametric fallback), 'company', 'toolbox', or 'parametric'. " +
            "'parametric' needs no Toolbox and no library file — it models the screw from primitives into a new " +
            "part saved beside the assembly.",
            "companyPartPath: a screw .sldprt OR a folder of screws (the closest metric size to the hole is chosen, " +
            "parsed from filenames like 'SHCS_M5x16.sldprt').",
            "holeFacePid (optional, from find_holes): the exact bore face for an unambiguous concentric mate when " +
            "the component has several bores.",
            "addMates=false inserts the screw without mating (rough placement).",
            "x/y/zMm: the hole mouth position (from find_holes seed) — where the screw is dropped before mating."
        ],

        Composition =
            "AUTONOMOUS FILL-ALL-HOLES WORKFLOW:\n" +
            "  Step 1 — find_holes → list of holes with { unfilled, component, diameterMm, seedMm, facePid }.\n" +
            "  Step 2 — for each hole where unfilled==true: insert_fastener with holeComponent, holeDiameterMm, " +
            "x/y/zMm (=seedMm), and optionally holeFacePid.\n" +
            "  Step 3 — re-run find_holes to confirm the holes now read as filled.",

        RoutingHints =
        [
            "Filling empty holes in an assembly → find_holes, then insert_fastener."
        ],

        InputSchema = new
        {
            type = "object",
            properties = new
            {
                holeComponent = new { type = "string", description = "Component instance name that owns the hole (from find_holes/list_components)." },
                holeDiameterMm = new { type = "number", description = "Measured bore diameter in mm (from find_holes). Drives screw sizing. Required, > 0." },
                holeDepthMm = new { type = "number", description = "Optional hole depth in mm — sizes the screw shank length. 0 = unknown (3×D default)." },
                xMm = new { type = "number", description = "Hole mouth X in mm (assembly space) — where the screw is dropped before mating (use find_holes seedMm[0])." },
                yMm = new { type = "number", description = "Hole mouth Y in mm (find_holes seedMm[1])." },
                zMm = new { type = "number", description = "Hole mouth Z in mm (find_holes seedMm[2])." },
                holeFacePid = new { type = "string", description = "Optional. Assembly PID of the bore face (from find_holes) for an unambiguous concentric mate." },
                source = new { type = "string", description = "Screw source: 'auto' (default), 'company', 'toolbox', or 'parametric'." },
                companyPartPath = new { type = "string", description = "Optional. A screw .sldprt or a folder of screws for source='company' (closest size chosen)." },
                addMates = new { type = "boolean", description = "When true (default) auto-mates the screw (concentric + coincident). False = insert only." }
            },
            required = new[] { "holeComponent", "holeDiameterMm" }
        }
    };
}
