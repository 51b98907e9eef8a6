/*
 * Declares two static, read-only tool contracts, one for suppressing a named feature and one for
 * unsuppressing it, each built once through an object initializer. Each contract pairs
 * plain-language guidance for the caller with an InputSchema written as an anonymous object shaped
 * like a JSON Schema. That guidance covers when to use the tool, how to resolve the target,
 * preconditions, guarantees, error codes with recovery steps, and routing to the component-level
 * tools. Both contracts take featureName, componentPath, configOption and configName, with only
 * featureName required, and the unsuppress contract adds an unsuppressDependents flag. Nothing
 * here executes; the fields only hold data.
 */
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.FeatureSuppress;

/// <summary>
/// Native tool contracts for feature suppression.
/// </summary>
public static class FeatureSuppressContracts
{
    public static readonly NativeToolContract SuppressFeature = new()
    {
        UseWhen = "Use when the user wants to temporarily disable / hide / turn off a feature in the feature tree. Works on any named feature (Boss-Extrude, Cut-Extrude, Fillet, Chamfer, Shell, Draft, Pattern, etc.). Default: suppresses in the ACTIVE configuration only to avoid unintended cross-config changes. In assembly context, pass componentPath to target a feature inside a component; omit componentPath to suppress assembly-level features (e.g. Reference Plane). SCOPE WARNING: a component's part is SHARED — suppressing a feature inside it changes that part (in the config the instance references) for EVERY assembly and instance that reuses it, not just this instance. The result includes a warning when a component is targeted.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "featureName",
        EntityIdentityFields = ["featureName"],
        EntityResolutionHint = """
            • User names the feature ('Fillet1', 'the fillet', 'Cut-Extrude2') → pass as featureName.
            • User says 'this'/'that' feature, or has a feature selected in the tree/graphics area → call get_selection FIRST and pass items[0].name (or items[0].featureName for a face/edge pick) as featureName. Fall back to list_features() only when items is empty.
            • Active doc is Assembly → pass componentPath to target a component feature, or omit for assembly-level features.
            • Use list_components() to find the component instance name if unknown.
            """,
        StaticPreconditions =
        [
            "featureName is required. Call list_features() or search_features() to discover names.",
            "configOption defaults to 'thisConfiguration' (active config only). Use 'allConfigurations' only when the user explicitly asks to suppress in all configs. The most common mistake is suppressing globally when the user said 'temporarily'.",
            "The user NAMES a configuration ('only in Lightweight', 'in the Base config') → pass configName. Supplying configName alone targets that configuration; it is NOT the active one. configOption='specifyConfiguration' without configName is rejected.",
            "In assembly context, componentPath is optional — omit for assembly-level features; provide it to suppress inside a component part. Omit for standalone Part docs.",
            "Close any open SolidWorks PropertyManager page before suppressing — SW blocks suppression when PM is open.",
        ],
        Guarantees =
        [
            "Feature is suppressed in the targeted configuration(s) and its geometry removed there. A configuration-scoped suppress leaves the active view unchanged when the target is not the active config.",
            "No new feature is created (featureCountDelta = 0).",
            "EditRebuild3 runs automatically after suppression.",
        ],
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: 0, suppressionReadBack: { \"<scope>\": bool } (the flag read back per targeted configuration; absent when SolidWorks could not report it), userFacingMessage: string (e.g. \"Feature **Fillet1** has been suppressed in the active configuration.\"), durationMs: int }",
        ErrorTypes =
        [
            new("VALIDATION_FAILED", "featureName missing or empty; configOption='specifyConfiguration' with no configName.", "Call list_features() to find the correct feature name, then retry. For a configuration-scoped suppress, pass configName — list_configurations() for the exact names."),
            new("PRECONDITION_FAILED", "No document open; configName names a configuration that does not exist in this document.", "Open a Part or Assembly document and retry. If a configuration was named, call list_configurations() for the exact names."),
            new("SILENT_FAILURE", "SetSuppression2 returned true but the feature reads back in the opposite state in the targeted configuration.", "Report that the change did not take. Read the current state with get_config_details() and relay it."),
            new("ERROR", "Feature name not found; SetSuppression2 returned false (PM page open, system feature, already suppressed); COM exception (SW crashing or busy).", "If 'Did you mean' is in the message, retry with that name. Otherwise call list_features() and confirm the feature exists. If a PM page is open in SolidWorks, close it and retry. Do NOT use emit_solidworks_macro."),
        ],
        UsageNotes =
        [
            "featureName is case-insensitive (Fillet1 = fillet1 = FILLET1). Absorbed sketches/profiles (e.g. the sketch under Boss-Extrude1) are matchable by name, but cannot be suppressed on their own — the tool returns a message pointing to the parent feature.",
            "configOption: 'thisConfiguration' (default, safe) / 'allConfigurations' / 'specifyConfiguration'. configName alone implies 'specifyConfiguration' — pass it whenever the user names a configuration. With componentPath, 'thisConfiguration' is bound to the config the component instance references (not the part's active config), so the change lands on the config the user is actually looking at.",
            "Assembly: omit componentPath for assembly-level features; pass componentPath='<instance-name>' for component features. Suppressing inside a component affects the shared part everywhere it is used — see the SCOPE WARNING.",
            "Suppression is reversible — call unsuppress_feature to re-enable the feature.",
        ],
        RoutingHints =
        [
            "The target is a component INSTANCE in an assembly → suppress_component.",
            "To re-enable a suppressed feature → unsuppress_feature.",
        ],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                featureName = new { type = "string", description = "Name of the feature to suppress (e.g. 'Fillet1', 'Cut-Extrude2', 'Shell1'). Case-insensitive. Use list_features() to discover names. Required." },
                componentPath = new { type = "string", description = "Optional. Component instance name (e.g. 'Crank Shaft final-1') when suppressing inside a component. Omit for Part docs or assembly-level features. Use list_components() to discover names." },
                configOption = new { type = "string", @enum = new[] { "thisConfiguration", "allConfigurations", "specifyConfiguration" }, description = "Which configurations to suppress in. 'thisConfiguration' (default) = active config only (prevents accidental global change). 'allConfigurations' = every configuration. 'specifyConfiguration' = the config named in configName — rejected if configName is missing." },
                configName = new { type = "string", description = "Name of the configuration to target (e.g. 'Lightweight'). Supplying this alone implies configOption='specifyConfiguration'. Use list_configurations() to discover configuration names." },
            },
            required = new[] { "featureName" },
        },
    };

    /// <summary>
    /// This contract mirrors SuppressFeature's inputs and output shape, adding the optional boolean
    /// unsuppressDependents, whose false default is likewise stated only in its description. Unlike
    /// SuppressFeature, its preconditions carry no note about an open PropertyManager page, and its
    /// ERROR recovery text steers the caller toward componentPath or 'allConfigurations' when a
    /// first attempt finds nothing to restore. Its routing hint is a single-element collection
    /// expression that points component-instance targets to unsuppress_component.
    /// </summary>
    public static readonly NativeToolContract UnsuppressFeature = new()
    {
        UseWhen = "Use when the user wants to re-enable / restore / turn back on a suppressed feature. Works on any feature that is currently suppressed. Pass unsuppressDependents=true to also re-enable child features that were suppressed along with it.",
        DocType = null,
        RequiresSelection = false,
        PrimaryEntityField = "featureName",
        EntityIdentityFields = ["featureName"],
        EntityResolutionHint = """
            • User names the feature → pass as featureName.
            • User says 'this'/'that' feature, or has a feature selected in the tree/graphics area → call get_selection FIRST and pass items[0].name (or items[0].featureName for a face/edge pick) as featureName.
            • User says 'the suppressed fillet' without a name → call list_features() and look for greyed/suppressed entries.
            • Active doc is Assembly → pass componentPath for component features, or omit for assembly-level features.
            """,
        StaticPreconditions =
        [
            "featureName is required. The feature must currently be suppressed.",
            "configOption defaults to 'thisConfiguration'. If the feature was suppressed in all configs, use 'allConfigurations'.",
            "The user NAMES a configuration → pass configName; supplying it alone targets that configuration. configOption='specifyConfiguration' without configName is rejected.",
            "Assembly context: componentPath optional — omit for assembly-level features; provide for component features.",
        ],
        Guarantees =
        [
            "Feature is unsuppressed (no longer greyed; geometry restored in the model).",
            "featureCountDelta = 0 (no new feature created).",
            "EditRebuild3 runs automatically.",
        ],
        OutputShape = "{ success: bool, featureName: string, featureCountDelta: 0, suppressionReadBack: { \"<scope>\": bool } (the flag read back per targeted configuration; absent when SolidWorks could not report it), userFacingMessage: string (e.g. \"Feature **Fillet1** has been unsuppressed in the active configuration.\"), durationMs: int }",
        ErrorTypes =
        [
            new("VALIDATION_FAILED", "featureName missing; configOption='specifyConfiguration' with no configName.", "Provide the feature name. Call list_features() to find suppressed features. For a configuration-scoped unsuppress, pass configName — list_configurations() for the exact names."),
            new("PRECONDITION_FAILED", "No document open; configName names a configuration that does not exist in this document.", "Open a Part or Assembly document and retry. If a configuration was named, call list_configurations() for the exact names."),
            new("SILENT_FAILURE", "SetSuppression2 returned true but the feature still reads back as suppressed in the targeted configuration.", "Report that the change did not take. Read the current state with get_config_details() and relay it."),
            new("ERROR", "Feature not found; SetSuppression2 returned false; COM exception.", "If the feature was not found, call list_features() to confirm name. If unsuppressing in a component, pass componentPath. If suppressed in all configs but only thisConfiguration used, try configOption='allConfigurations'."),
        ],
        UsageNotes =
        [
            "featureName is case-insensitive.",
            "unsuppressDependents=true also re-enables child features (use only when asked).",
            "If feature was suppressed in all configurations, pass configOption='allConfigurations' to restore globally.",
        ],
        RoutingHints = ["The target is a component INSTANCE in an assembly → unsuppress_component."],
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                featureName = new { type = "string", description = "Name of the suppressed feature to re-enable. Required." },
                componentPath = new { type = "string", description = "Optional. Component instance name when unsuppressing inside a component. Omit for Part docs or assembly-level features." },
                configOption = new { type = "string", @enum = new[] { "thisConfiguration", "allConfigurations", "specifyConfiguration" }, description = "Which configurations to unsuppress in. Default: 'thisConfiguration'. Use 'allConfigurations' if the feature was suppressed across all configs." },
                configName = new { type = "string", description = "Configuration name. Supplying this alone implies configOption='specifyConfiguration'. Use list_configurations() to discover configuration names." },
                unsuppressDependents = new { type = "boolean", description = "If true, also re-enables child features that were suppressed with this feature. Default: false (unsuppress only the named feature)." },
            },
            required = new[] { "featureName" },
        },
    };
}
