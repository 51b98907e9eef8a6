/*
 * Builds the schemas for the configuration tools: listing configurations, reading one
 * configuration's suppressed features and components, switching the active configuration, and
 * auditing the active part. Each entry pairs a tool name and the description the model reads with
 * an anonymous object laid out as a JSON schema. A tool without input reuses NoProperties, and one
 * that needs a configuration name lists it under required.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

internal static partial class ProbeToolCatalog
{
    /// <summary>
    /// Probes calls this after the diagnostics group, and a new array is built on each call, so
    /// nothing here is cached between reads.
    /// </summary>
    private static ProbeToolContract[] ConfigurationTools()
    {
        // The 800-feature and 250-sketch bounds in the audit text are literal integers turned into
        // strings here, not read from a shared limit, so that sentence changes only by editing
        // these numbers. requiredProperties is one comma-separated string rather than an array:
        // "PartNumber,Revision" names two properties.
        return
        [
            Tool(
                "list_configurations",
                "List all configurations with the active config highlighted. Parts and assemblies have configs.",
                NoProperties),

            Tool(
                "get_config_details",
                "Configuration-scoped state for ONE configuration, active or not. Provide name (an unknown name is an error, never an empty result). Returns suppressedFeatures[] = only the features SUPPRESSED in that configuration (an empty list means nothing is suppressed there), suppressedComponents[], isActive, and dimensionOverrides[]. dimensionOverrides is read from the document-global equation manager and is therefore reported for the ACTIVE configuration only — on a non-active configuration it is always empty and proves nothing; switch_configuration first if you need it.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        name = new { type = "string", description = "Configuration name" }
                    },
                    required = new[] { "name" }
                }),

            Tool(
                "switch_configuration",
                "Switch the active configuration. Provide name. Modifies document state.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        name = new { type = "string", description = "Configuration name" }
                    },
                    required = new[] { "name" }
                }),

            Tool(
                "model_qa_audit",
                "Audit the active PART against the facts a modeling standard is written about. Returns facts (units, assigned material, custom properties, feature and sketch inventory with suppressed state) and findings[] of {id, severity, requirement, measured, evidence} for the predicates the product can measure WITHOUT your rules: unassigned material, under-defined sketch, suppressed feature, default feature name, and any name passed in requiredProperties that is absent. Severity is Blocker, Major, Minor or Unverified. Your modeling rules are prose and are NOT evaluated here — read them and judge them against these facts yourself. An Unverified finding is a read that FAILED: it is never a pass. Bounded at " + 800.ToString() + " features and " + 250.ToString() + " sketches, and says so when it truncates.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        requiredProperties = new { type = "string", description = "Comma-separated custom property names your standard requires, e.g. \"PartNumber,Revision\". Each absent one becomes a Major finding." }
                    }
                })
        ];
    }
}
