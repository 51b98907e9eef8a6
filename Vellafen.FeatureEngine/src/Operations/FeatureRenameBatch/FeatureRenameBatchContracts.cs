/*
 * Describes the rename_batch tool as data for the callers that choose and invoke it: when to use
 * it, how to look up current names first, the two accepted shapes for renames, per-item and shared
 * fields, output fields, error types and a JSON input schema. Nothing here performs a rename.
 * FeatureRenameBatchFeatureTool exposes this object as its Contract, and
 * FeatureRenameBatchExecutor carries out what it describes, including per-item entityType and
 * componentPath falling back to the shared values through a null-coalescing choice.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.FeatureRenameBatch;

/// <summary>
/// Holds a single static contract instance, built once per process and returned by the tool on
/// every Contract access.
/// </summary>
public static class FeatureRenameBatchContracts
{
    public static readonly NativeToolContract RenameBatch = new()
    {
        UseWhen =
            "Rename MANY tree items in one call — features, bodies, configurations, or components. THE tool for "
            + "'rename all features in the tree', 'translate the feature names to English', or any request listing 2+ "
            + "renames. Prefer this over calling rename N times. The model supplies each new name (it does the translation); "
            + "this tool applies + verifies them all.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = null,
        EntityIdentityFields = ["renames", "componentPath"],
        EntityResolutionHint =
            "First call list_features (and/or list_components / list_configurations) to get the CURRENT names, then pass "
            + "every rename here. Two shapes are accepted:\n"
            + "  • array of pairs: renames=[{from:\"Skizze1\",to:\"Sketch1\"},{from:\"Bohrung1\",to:\"Hole1\"}]\n"
            + "  • old→new map:    renames={\"Skizze1\":\"Sketch1\",\"Bohrung1\":\"Hole1\"}",
        StaticPreconditions =
        [
            "renames must be a non-empty list. Each item needs a currentName (the exact existing name) and a newName.",
            "New names cannot contain \\ / : * ? \" < > | (an item with an illegal name fails on its own; the rest still run).",
            "Optional shared entityType (feature/component/configuration/body) and componentPath apply to every item "
                + "that does not override them; omit entityType to auto-detect each item's kind.",
            "Assembly context: to rename features INSIDE a component, pass componentPath (shared or per item); to rename "
                + "component INSTANCES, pass entityType='component'."
        ],
        Guarantees =
        [
            "Every item runs the same single-rename path: entity kind auto-detected, and the assigned name is read back and "
            + "verified — a name SolidWorks rejects is reported as a per-item FAILURE, never a silent skip.",
            "Partial success is reported (succeeded / failed counts + per-item results); one bad name never aborts the batch.",
            "No rebuild — renaming has no geometry impact."
        ],
        OutputShape = "{ success: bool, partialSuccess: bool, totalAttempted: int, succeeded: int, failed: int, items: [{targetName, success, errorType?, userFacingMessage?, durationMs}], errors: string[], durationMs: int }",
        ErrorTypes =
        [
            new ErrorTypeSpec("PRECONDITION_FAILED", "Empty renames list, or not a Part/Assembly document", "Provide a non-empty renames list; discover current names via list_features first."),
            new ErrorTypeSpec("partialSuccess", "Some renames failed (see items[])", "Report which items were renamed and which failed (with each failure reason); retry failed items by corrected name.")
        ],
        UsageNotes =
        [
            "Translate-a-tree flow: (1) list_features → read every current name; (2) rename_batch(renames={<old>:<englishName>, ...}). One call.",
            "The tool does NOT translate — you choose each newName. It applies and verifies them and reports the exact old→new mapping.",
            "partialSuccess=true → report BOTH the renamed and the failed items; never claim the whole tree was renamed unless succeeded==totalAttempted.",
            "For a SINGLE rename, use rename instead."
        ],
        RoutingHints = ["A single rename → rename."],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                renames = new
                {
                    type = "array",
                    description = "The renames to apply. Either an ARRAY of {from,to} pairs (e.g. [{\"from\":\"Skizze1\",\"to\":\"Sketch1\"}]) OR an OBJECT map of old→new (e.g. {\"Skizze1\":\"Sketch1\",\"Bohrung1\":\"Hole1\"}). Each item may add its own 'entityType' and 'componentPath'. Required, non-empty.",
                    items = new
                    {
                        type = "object",
                        properties = new
                        {
                            from = new { type = "string", description = "Current (existing) name, exactly as list_features shows it." },
                            to = new { type = "string", description = "New name. No \\ / : * ? \" < > | characters." },
                            entityType = new { type = "string", @enum = new[] { "feature", "component", "configuration", "body" }, description = "Optional per-item kind; omit to auto-detect." },
                            componentPath = new { type = "string", description = "Optional per-item component instance (assembly) whose part owns this feature." }
                        },
                        required = new[] { "from", "to" }
                    }
                },
                entityType = new { type = "string", @enum = new[] { "feature", "component", "configuration", "body" }, description = "Optional shared kind for every item that does not set its own." },
                componentPath = new { type = "string", description = "Optional shared component instance (assembly) for every item that does not set its own." }
            },
            required = new[] { "renames" }
        }
    };
}
