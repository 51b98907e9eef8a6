/*
 * Describes the manage_configuration tool as one static, read-only NativeToolContract, built when
 * the class is first used. It holds data only, with no methods. The contract pairs prose guidance
 * (when to use the tool, entity hints, preconditions, guarantees, error types, usage notes and
 * routing hints) with a JSON input schema that takes an action, a name and an optional comment.
 * The prose names the SolidWorks calls AddConfiguration3, ShowConfiguration2 and
 * DeleteConfiguration2. None of that text is enforced here: it only describes behaviour, so it has
 * to be kept in step with whatever code carries out the tool.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.Configuration;

/// <summary>
/// The native tool contract for <c>manage_configuration</c>: add, activate or delete a
/// configuration.
/// </summary>
public static class ManageConfigurationContracts
{
    /// <summary>
    /// DocType is null and RequiresSelection is false, so the contract ties the tool to no document
    /// type and needs no selection; the Part-or-Assembly rule lives only in the precondition text.
    /// PrimaryEntityField points at "name", which the schema marks as required together with
    /// "action". The schema's enum lists only add, activate and delete. The create/switch/remove
    /// style aliases appear only in prose. Other tools are named by their literal names
    /// (list_configurations, rename, set_dimension, configure_variants, emit_solidworks_macro), so
    /// renaming any of them means editing these strings by hand.
    /// </summary>
    public static readonly NativeToolContract ManageConfiguration = new()
    {
        UseWhen = "Add a new configuration (design variant) to a Part or Assembly, activate an existing one, or delete one. " +
                "Use when the user says 'add a configuration', 'create a variant', 'make a new config called X', " +
                "'switch to configuration X', 'activate the X config', 'set the active configuration to X', " +
                "'delete configuration X', or 'remove the X variant'. To LIST configurations (a read-only " +
                "query), call the list_configurations probe instead — this tool only mutates. To RENAME a " +
                "configuration, call the rename tool (rename(entityType=\"configuration\", ...)) instead — it " +
                "renames every SolidWorks tree object type through one consistent path, so this tool does not " +
                "duplicate it. To build a list of design variants that differ by dimension (e.g. 'add Small/Medium/Large " +
                "lengths'), add each configuration then call set_dimension with its 'configuration' field " +
                "set — that writes the value into that configuration WITHOUT switching the active " +
                "configuration, so no per-variant activate step is needed.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "name",

        EntityResolutionHint =
            "• User names the configuration ('add a config called Large', 'switch to Metric', 'delete Metric') → pass it as name.\n" +
            "• User says 'switch configuration' or 'delete a configuration' without naming it → call list_configurations() first to get valid names.\n" +
            "• To add + activate a variant → action='add'. To switch to one that already exists → action='activate'. To remove one → action='delete'.\n" +
            "• To RENAME → use the rename tool, not this one.\n" +
            "• NEVER use emit_solidworks_macro for configurations — this native tool is the correct path.",

        StaticPreconditions =
        [
            "Active document must be a Part (.sldprt) or Assembly (.sldasm). Drawings have no configurations.",
            "action is required and must be 'add', 'activate', or 'delete'.",
            "name is required (the new configuration's name for 'add'; the existing name for 'activate' or 'delete').",
            "name must not contain: \\ / : * ? \" < > | @ — SolidWorks rejects these in configuration names.",
            "For 'activate' and 'delete': the configuration must already exist. Use list_configurations() if unsure.",
            "For 'delete': the configuration must NOT be the active one (activate a different configuration first) and must NOT be the document's only remaining configuration."
        ],

        Guarantees =
        [
            "action='add': a new configuration is created via AddConfiguration3 and becomes the active configuration.",
            "action='activate': the named configuration becomes active via ShowConfiguration2.",
            "action='delete': the named configuration is removed via DeleteConfiguration2 and confirmed gone by re-reading the configuration list; the active configuration is left untouched.",
            "The model is rebuilt after add/activate; new feature errors surfaced by the active config are reported as warnings. Delete has no geometry effect on the configurations that remain (it only removes the named variant)."
        ],

        AfterSuccess = "The situation snapshot updates its active configuration automatically.",
        OutputShape = "{ success: bool, userFacingMessage: string, warnings: string[], action: string, configuration: string, activeConfiguration: string, durationMs: int }",
        ErrorTypes =
        [
            new("PRECONDITION_FAILED", "Doc is a Drawing; action missing or not 'add'/'activate'/'delete'; name missing; name contains an invalid character; delete target is the active configuration; delete target is the only remaining configuration; delete target does not exist",
                "Read userFacingMessage — it names the exact corrective action (e.g. which config to activate first). Retry once with corrections."),
            new("SILENT_FAILURE", "AddConfiguration3 returned null — the configuration name is already in use or invalid; OR DeleteConfiguration2 returned false / the config still appears in the list after delete — usually another configuration derives from it, or a design table/drawing view references it",
                "If the name already exists (add), call manage_configuration(action=\"activate\", name=...) instead. If a delete was refused, inspect the document (ConfigurationManager tree, list_configurations()) for derived configurations or design-table/drawing references before retrying."),
            new("ERROR", "action='activate' but the configuration was not found; unexpected COM exception",
                "For 'not found': call list_configurations() and retry once with the correct name, or use action='add' to create it. Otherwise report to user.")
        ],
        UsageNotes =
        [
            "Canonical fields: action ('add' | 'activate' | 'delete'), name (string), comment (string, add-only).",
            "Example (add): manage_configuration(action=\"add\", name=\"Large\", comment=\"oversized variant\").",
            "Example (activate): manage_configuration(action=\"activate\", name=\"Default\").",
            "Example (delete): manage_configuration(action=\"delete\", name=\"Large\").",
            "action aliases accepted: create/new → add; switch/show/select/set/use → activate; remove/del → delete.",
            "comment is stored on the new configuration and is only used for 'add' (ignored for 'activate'/'delete').",
            "Listing configurations is NOT an action here — that is the read-only list_configurations probe.",
            "Renaming is NOT an action here — call the rename tool (entityType=\"configuration\").",
            "Variant-list pattern (e.g. 'add Small=50mm, Medium=100mm, Large=150mm lengths'): for each variant, call manage_configuration(action=\"add\", name=\"<Variant>\") then set_dimension(dimensionName=..., valueMm=..., configuration=\"<Variant>\") — the dimension write targets that configuration directly, so you do NOT need to activate each configuration in turn."
        ],
        RoutingHints =
        [
            "Renaming a configuration → rename(entityType='configuration'), NOT this tool.",
            "Listing what configurations exist → the list_configurations probe, NOT this tool.",
            "Several dimension variants at once → configure_variants, which creates each configuration and writes each value in one verified call."
        ],

        InputSchema = new ToolInputSchema(
            Type: "object",
            Properties: new()
            {
                ["action"] = new(
                    Type: "string",
                    Enum: ["add", "activate", "delete"],
                    Description:
                        "Required. 'add' creates a new configuration (and activates it); 'activate' switches to an existing configuration; 'delete' removes an existing configuration (refused if it is the active one or the document's only configuration). Aliases: create/new → add; switch/show/select/set/use → activate; remove/del → delete. To RENAME a configuration, use the rename tool instead — not an action here."),

                ["name"] = new(
                    Type: "string",
                    Description:
                        "Required. The configuration name. For 'add' this is the new configuration's name; for 'activate'/'delete' this is the existing configuration to target. Must not contain \\ / : * ? \" < > | @."),

                ["comment"] = new(
                    Type: "string",
                    Description:
                        "Optional (add only). A comment stored on the new configuration. Ignored for 'activate'/'delete'.")
            },
            Required: ["action", "name"])
    };
}
