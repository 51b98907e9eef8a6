/*
 * Declares, as one static read-only value, the contract for a tool that builds a family of
 * configurations, each setting a single driving dimension to its own millimetre value. The value
 * is filled in by one object initializer and holds only text and data: when to use the tool,
 * routing hints, preconditions, guarantees, output shape, error types and an input schema. The
 * schema is written as a nested anonymous object. Nothing here enforces the behaviour these
 * strings describe, because the file contains no logic.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ConfigureVariants;

public static class ConfigureVariantsContracts
{
    /// <summary>
    /// Being static readonly, the instance is created once during type initialization and shared by
    /// every reader. Its members are set only in this initializer.
    /// </summary>
    public static readonly NativeToolContract ConfigureVariants = new()
    {
        UseWhen = "Create a FAMILY of design variants (configurations) that differ by ONE " +
                  "driving dimension, in one call — e.g. 'add a list of different lengths', " +
                  "'make Small/Medium/Large versions', 'add these lengths and replace the " +
                  "existing ones'. Each variant = a configuration name + a value. Set " +
                  "replaceExisting=true to remove the configurations not in your new list " +
                  "(the 'replace the existing' ask).",
        RoutingHints = ["Do NOT loop manage_configuration + set_dimension by hand for a list — configure_variants does it in one verified call."],
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "dimensionName",
        EntityIdentityFields = ["dimensionName"],
        EntityResolutionHint =
            "First find the driving dimension (the length) with get_feature_dimensions / " +
            "get_sketch_introspection. Then pass every variant. Two shapes:\n" +
            "  • name→length map (mm): variants={\"Small\":50,\"Medium\":80,\"Large\":120}\n" +
            "  • array: variants=[{name:\"Small\",valueMm:50},{name:\"Large\",valueMm:120}]",
        StaticPreconditions =
        [
            "dimensionName is required — the single driving dimension every variant sets (e.g. 'D1@Sketch1').",
            "variants must be non-empty. Each needs a unique configuration name and a positive length in mm.",
            "replaceExisting (optional, default false): when true, configurations NOT in the new list are deleted AFTER the new ones are created. SolidWorks still protects the active and last-remaining config, so a config that cannot be removed is reported in warnings — never silently skipped.",
            "Assembly context: pass componentPath to target a dimension inside a component part."
        ],
        Guarantees =
        [
            "For each variant: the configuration is created (if absent) and the dimension is written INTO that configuration via swSpecifyConfiguration. The configuration that was active when the call started is RESTORED at the end (each new configuration is briefly activated when created).",
            "Assembly components: both the config creation and the dimension write target the component's PART (configurations are a part concept) — pass componentPath and it is resolved once up front.",
            "replaceExisting removes configs not in the new list ONLY when at least one variant was created, so a batch whose variants all fail never destroys an existing configuration; the original active config is preserved (SolidWorks protects it). Anything not removable is reported in warnings.",
            "Every value write is read-back verified by the underlying set_dimension (a value SolidWorks did not keep is a per-variant failure, not a false success).",
            "Partial success is reported (succeeded / failed per variant)."
        ],
        OutputShape =
            "{ success: bool, partialSuccess: bool, totalAttempted: int, succeeded: int, " +
            "failed: int, items: [{targetName (variant), success, errorType?, userFacingMessage?, durationMs}], " +
            "warnings: string[] (replace-mode removals / refusals), errors: string[], durationMs: int }",
        ErrorTypes =
        [
            new("PRECONDITION_FAILED",
                "dimensionName missing, empty variants, or a Drawing document",
                "Provide dimensionName + a non-empty variants list; discover the dimension name first."),
            new("VALIDATION_FAILED",
                "A variant is missing a name, has a duplicate name, or a non-positive/implausible value",
                "Fix the listed variants and retry."),
            new("partialSuccess",
                "Some variants failed (see items[])",
                "Report which variants were configured and which failed; if replaceExisting was set, report which old configs remained.")
        ],
        UsageNotes =
        [
            "This replaces the old 2N-call pattern (manage_configuration add + set_dimension per variant) with ONE call.",
            "replaceExisting deletes ONLY configurations not named in your list; include names you want to keep (e.g. 'Default').",
            "For a SINGLE new configuration, manage_configuration(action='add') + set_dimension is still fine; use this for a LIST."
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                dimensionName = new { type = "string", description = "The driving dimension every variant sets, e.g. 'D1@Sketch1' (discover via get_feature_dimensions)." },
                variants = new
                {
                    type = "array",
                    description =
                        "The variants. Either an ARRAY of {name,valueMm} (e.g. [{\"name\":\"Small\",\"valueMm\":50}]) " +
                        "OR a name→length MAP in mm (e.g. {\"Small\":50,\"Large\":120}). Each name must be unique; " +
                        "each value a positive length in mm.",
                    items = new
                    {
                        type = "object",
                        properties = new
                        {
                            name    = new { type = "string", description = "Configuration (variant) name." },
                            valueMm = new { type = "number", description = "The driving-dimension value for this variant, in millimetres." }
                        },
                        required = new[] { "name", "valueMm" }
                    }
                },
                replaceExisting = new { type = "boolean", description = "When true, delete configurations NOT in this list after creating the new ones (the 'replace the existing' behaviour). Default false (additive)." },
                componentPath = new { type = "string", description = "Optional. Component instance (assembly) whose part owns the dimension." },
                featureName = new { type = "string", description = "Optional. Feature name to scope the dimension's fuzzy lookup." }
            },
            required = new[] { "dimensionName", "variants" }
        }
    };
}
