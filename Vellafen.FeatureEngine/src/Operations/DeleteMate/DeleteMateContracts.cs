/*
 * Describes the delete_mate tool as one static contract object: which document type it needs, how
 * a caller should pick it and name its target, what it promises and which errors it can report.
 * The object also carries the JSON input schema. The contract holds only data and no logic. The
 * key mateName appears in three places: PrimaryEntityField, EntityIdentityFields and the schema's
 * required list. Renaming the key therefore means changing all three, plus the example strings
 * that mention it.
 */
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.DeleteMate;

/// <summary>
/// Holds a single contract instance, reached through the DeleteMate field.
/// </summary>
public static class DeleteMateContracts
{
    /// <summary>
    /// DocType limits the tool to assembly documents, and RequiresSelection is false, so the mate
    /// is identified only by the mateName string and never by a selection. The Routing,
    /// Preconditions, Guarantees and UX strings are guidance written for the caller. ErrorTypes
    /// pairs each of its four codes with a cause and a recovery hint. The anonymous InputSchema
    /// object follows JSON Schema layout: an object with one required string property.
    /// </summary>
    public static readonly NativeToolContract DeleteMate = new()
    {
        // ── Routing ──
        UseWhen = "Use when the user wants to REMOVE an existing mate constraint from an assembly — " +
                  "'delete the coincident mate', 'unmate the wheels', 'remove Distance1', 'free this " +
                  "component'. This is the ONLY tool that can delete an assembly mate: delete_feature " +
                  "cannot (it does not descend the Mates folder). Requires an active Assembly document.",
        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "mateName",
        EntityIdentityFields = ["mateName"],

        // ── Preconditions ──
        StaticPreconditions =
        [
            "mateName must identify an existing mate in the Mates folder " +
            "(use get_mate_details or list_mates to find names).",
            "To remove several mates, call delete_mate once per mate.",
        ],
        Guarantees =
        [
            "The named mate is removed from the assembly's MateGroup; the constrained components become free.",
            "featureCountDelta is negative (typically -1) on success.",
            "The assembly solver refreshes component positions on the next rebuild.",
        ],
        AfterSuccess = $"If the user needs a fully free component, inspect remaining mates only before the next dependent step.",

        // ── Contract ──
        OutputShape = "{ success: bool, featureName: string (deleted mate name), featureCountDelta: int (negative), userFacingMessage: string, durationMs: int }",
        ErrorTypes =
        [
            new("VALIDATION_FAILED",     "mateName missing or empty.",
                "Provide the exact mate name (e.g. \"Concentric1\")."),
            new("PRECONDITION_FAILED",   "Active document is not an assembly.",
                $"Activate the assembly (.sldasm) containing the mate and retry."),
            new("ERROR",                 "Mate name not found in the Mates folder.",
                "Call get_mate_details or list_mates to list mate names, then retry with the exact name."),
            new("SILENT_FAILURE",        "DeleteSelection2 reported no change (a PropertyManager page may be open).",
                "Close any open dialog and retry; report to the user if it recurs. Do NOT emit a VBA macro."),
        ],

        // ── UX ──
        UsageNotes =
        [
            "Delete one mate: delete_mate(mateName=\"Concentric1\").",
            "Free multiple mates (e.g. unmate wheels): call delete_mate once per mate name after get_mate_details.",
            "To CHANGE a mate value use edit_mate; to REPLACE it, delete_mate then add_mate with new entities.",
            "Names come from get_mate_details / list_mates — never guess; the not-found error lists the real names.",
        ],
        Composition = "TYPICAL WORKFLOWS:\n" +
                      "  Remove one mate:\n" +
                      "    1. get_mate_details → confirm the mate name (e.g. \"Coincident2\")\n" +
                      "    2. delete_mate(mateName=\"Coincident2\")\n" +
                      "\n" +
                      "  Free a component (e.g. 'unmate the wheels'):\n" +
                      "    1. get_mate_details / list_mates → list the mates on the component (e.g. Concentric1-4, Distance1-4)\n" +
                      "    2. delete_mate once per mate → the component is free\n" +
                      "    3. validate_mates → confirm no dangling/broken mates remain",
        RoutingHints = ["delete_feature does NOT work on mates — always use delete_mate for mates."],

        // ── MCP inputSchema ──
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                mateName = new
                {
                    type = "string",
                    description = "Name of the mate to delete (e.g. \"Concentric1\", \"Distance3\"). Case-insensitive. Use get_mate_details / list_mates to find names.",
                },
            },
            required = new[] { "mateName" },
        },
    };
}
