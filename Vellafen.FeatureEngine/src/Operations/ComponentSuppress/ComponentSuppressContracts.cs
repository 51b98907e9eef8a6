/*
 * Declares, as static data only, the two tool contracts for changing whether an assembly component
 * instance is active, one to suppress it and one to restore it. Each contract object pairs the
 * assembly document type and the componentPath identity field with prose preconditions,
 * guarantees, error specs, usage notes, routing hints and an input schema. Both schemas expose the
 * same three inputs (componentPath, configurationOption, configuration), and only componentPath is
 * listed as required. Nothing here runs the SolidWorks call or checks input; the objects only
 * describe behaviour and are read by whatever consumes NativeToolContract.
 */
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ComponentSuppress;

using Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// Native-tool contracts for the assembly SUPPRESS-COMPONENT-INSTANCE adapters.
///
/// WHY this is not SuppressionContracts: that catalog suppresses a FEATURE
/// inside an Assembly / Part / Drawing doc. This catalog suppresses a
/// COMPONENT INSTANCE in an Assembly — a different SW object and a different
/// SW call. The two MUST NOT share a tool name (find_operation keys on exact
/// name; a tool advertised for two different SW objects would route one of
/// them to the wrong handler).
/// </summary>
public static class ComponentSuppressContracts
{
    public static readonly NativeToolContract SuppressComponent = new()
    {
        UseWhen = "Suppress an assembly COMPONENT INSTANCE (not a feature) — removes it and its geometry, mates, and dependent in-context features from the targeted configuration(s) until unsuppressed. Also how a component is confined to one configuration. For suppressing a FEATURE inside a part or component, use suppress_feature instead.",

        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "componentPath",
        EntityIdentityFields = new[] { "componentPath" },
        EntityResolutionHint =
            "• User names the component ('Bracket-1', 'the bracket') → pass as componentPath.\n" +
            "• User says 'this component' without a name → call list_components() first.\n" +
            "• Ambiguous leaf name across sub-assemblies → retry with the full path (e.g. 'SubAsm-1/Bracket-1').",

        StaticPreconditions = new[]
        {
            "componentPath is required — call list_components() to discover instance names.",
            "configuration, when supplied, must name an existing configuration (list_configurations()).",
        },

        Guarantees = new[]
        {
            "Component is suppressed: its geometry, mates, and any in-context features referencing it become inactive.",
            "The change is applied to the configuration scope requested, and userFacingMessage NAMES that scope.",
            "A non-default scope is read back per configuration before success is reported.",
            "No new feature is created (featureCountDelta = 0).",
            "EditRebuild3 runs automatically after suppression.",
        },

        OutputShape = "{ success: bool, featureName: string (component name), featureCountDelta: 0, userFacingMessage: string, warnings: string[], durationMs: int }",

        ErrorTypes = new[]
        {
            new ErrorTypeSpec("VALIDATION_FAILED", "componentPath missing or empty.", "Call list_components() to find the correct instance name, then retry."),
            new ErrorTypeSpec("VALIDATION_FAILED", "configurationOption is 'specifyConfiguration' but no 'configuration' name was given.", "Pass the configuration to change, or use 'thisConfiguration' / 'allConfigurations'."),
            new ErrorTypeSpec("PRECONDITION_FAILED", "Active doc is not an Assembly; component not found; named configuration does not exist.", "Open an Assembly and/or call list_components() / list_configurations() to verify the names, then retry."),
            new ErrorTypeSpec("SILENT_FAILURE", "The suppression state did not change (PropertyManager page open, fixed/mate-critical component), or the change did not read back in the targeted configuration.", "Close any open PropertyManager page and retry."),
        },

        UsageNotes = new[]
        {
            "componentPath is case-insensitive and matches the Name2 instance name (e.g. 'Bracket-1').",
            "Suppressing a component is reversible — call unsuppress_component to restore it.",
            "This suppresses the ENTIRE component instance, distinct from suppress_feature which targets one feature.",
            "SCOPE IS PER-CONFIGURATION. The default touches ONLY the active configuration, so the component stays present in every other one. For 'present in Deluxe, suppressed in Base' pass configuration:'Base' (that alone implies specifyConfiguration).",
            "Read the current state back with get_config_details(name=...).suppressedComponents — never assume a configuration's component state from the active view.",
        },

        RoutingHints = new[]
        {
            "The target is a FEATURE inside a part rather than the instance → suppress_feature.",
            "To re-enable it → unsuppress_component.",
        },

        InputSchema = new
        {
            type = "object",
            properties = new
            {
                componentPath = new { type = "string", description = "Instance name of the component to suppress (e.g. 'Bracket-1'). Use list_components() to discover names. Required." },
                configurationOption = new { type = "string", @enum = new[] { "thisConfiguration", "allConfigurations", "specifyConfiguration" }, description = "Configuration scope. 'thisConfiguration' (default) changes ONLY the active configuration and leaves every other one untouched. 'allConfigurations' changes all. 'specifyConfiguration' changes the one named in 'configuration' and REQUIRES it." },
                configuration = new { type = "string", description = "Name of the configuration to change (e.g. 'Base'). Supplying this alone implies specifyConfiguration. Call list_configurations() for the exact names." },
            },
            required = new[] { "componentPath" },
        },
    };

    /// <summary>
    /// Unsuppress contract, with the same three inputs and the same enum values as the suppress
    /// contract. Its lists are narrower: the guarantees include no per-configuration read-back
    /// item, and they fold featureCountDelta = 0 and the automatic EditRebuild3 into one entry. Its
    /// PRECONDITION_FAILED entry names only a missing configuration, not a non-assembly document or
    /// an unknown component. It has one routing hint, to unsuppress_feature, and none back to the
    /// suppress tool. An edit to the shared scope wording or the enum must be made in both
    /// contracts, since no common value links them.
    /// </summary>
    public static readonly NativeToolContract UnsuppressComponent = new()
    {
        UseWhen = "Unsuppress (fully resolve/re-activate) a previously suppressed assembly COMPONENT INSTANCE. For unsuppressing a FEATURE, use unsuppress_feature instead.",

        DocType = swDocumentTypes_e.swDocASSEMBLY,
        RequiresSelection = false,
        PrimaryEntityField = "componentPath",
        EntityIdentityFields = new[] { "componentPath" },
        EntityResolutionHint =
            "• User names the component → pass as componentPath.\n" +
            "• Unknown name → call list_components() (suppressed components still appear in the list).",

        StaticPreconditions = new[]
        {
            "componentPath is required. The component should currently be suppressed in the targeted configuration.",
            "configuration, when supplied, must name an existing configuration (list_configurations()).",
        },

        Guarantees = new[]
        {
            "Component is fully resolved: geometry, mates, and in-context features become active again.",
            "The change is applied to the configuration scope requested, and userFacingMessage NAMES that scope.",
            "featureCountDelta = 0. EditRebuild3 runs automatically.",
        },

        OutputShape = "{ success: bool, featureName: string (component name), featureCountDelta: 0, userFacingMessage: string, warnings: string[], durationMs: int }",

        ErrorTypes = new[]
        {
            new ErrorTypeSpec("VALIDATION_FAILED", "componentPath missing.", "Call list_components() to find the correct instance name, then retry."),
            new ErrorTypeSpec("VALIDATION_FAILED", "configurationOption is 'specifyConfiguration' but no 'configuration' name was given.", "Pass the configuration to change, or use 'thisConfiguration' / 'allConfigurations'."),
            new ErrorTypeSpec("PRECONDITION_FAILED", "Named configuration does not exist in this assembly.", "Call list_configurations() for the exact names, then retry."),
            new ErrorTypeSpec("SILENT_FAILURE", "The suppression state did not change, or the change did not read back in the targeted configuration.", "Close any open PropertyManager page and retry."),
        },

        UsageNotes = new[]
        {
            "componentPath is case-insensitive.",
            "Resolves to swComponentResolved (fully active), matching the UI 'Unsuppress' action.",
            "SCOPE IS PER-CONFIGURATION and defaults to the active configuration only. To restore a component in a configuration you are not currently viewing, pass configuration:'<name>'.",
            "get_config_details(name=...).suppressedComponents lists what is suppressed in a given configuration — use it to find where the component is actually suppressed.",
        },

        RoutingHints = new[]
        {
            "The target is a FEATURE inside a part rather than the instance → unsuppress_feature.",
        },

        InputSchema = new
        {
            type = "object",
            properties = new
            {
                componentPath = new { type = "string", description = "Instance name of the component to unsuppress. Required." },
                configurationOption = new { type = "string", @enum = new[] { "thisConfiguration", "allConfigurations", "specifyConfiguration" }, description = "Configuration scope. 'thisConfiguration' (default) changes ONLY the active configuration. 'allConfigurations' changes all. 'specifyConfiguration' changes the one named in 'configuration' and REQUIRES it." },
                configuration = new { type = "string", description = "Name of the configuration to change (e.g. 'Deluxe'). Supplying this alone implies specifyConfiguration. Call list_configurations() for the exact names." },
            },
            required = new[] { "componentPath" },
        },
    };
}
