/*
 * Turns the raw JSON for the suppress and unsuppress tools into a ComponentSuppressSpec, or into a
 * validation error. It walks the top-level properties, keeps only string values, sorts them into
 * path, scope and configuration, requires a path, then hands scope and configuration to
 * ConfigurationScope.Normalise before building the spec.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.ComponentSuppress;

/// <summary>
/// Normalizes the raw JSON for <c>suppress_component</c> and <c>unsuppress_component</c> (the latter
/// dispatches the same spec shape with <c>suppress</c> = <c>false</c>).
/// </summary>
public static class ComponentSuppressInputNormalizer
{
    private static readonly IReadOnlySet<string> ConfigurationOptionKeys = Dispatch.InputAliases.ConfigurationScope;
    private static readonly IReadOnlySet<string> ConfigurationKeys = Dispatch.InputAliases.ConfigurationName;

    public static (ComponentSuppressSpec? Spec, OperationResult? Error) Parse(string? inputJson, bool suppress)
    {
        string tool = suppress ? "suppress_component" : "unsuppress_component";

        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                $"{tool} requires a JSON input object with {{ \"componentPath\": \"<instance name>\" }}."));

        if (!ToolInputDocument.TryParse(inputJson, tool, out JsonDocument? doc, out OperationResult? parseError))
            return (null, parseError);

        using (doc)
        {
            string? path = null;
            string? configurationOption = null;
            string? configuration = null;

            // A key seen twice is assigned twice, so the last occurrence wins. A key matching both
            // the path reader and an alias set is taken as the path.
            foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
            {
                // Values that aren't strings are skipped without an error, so "componentPath": 5
                // leaves path null and fails the check below.
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    if (ComponentPathReader.IsKey(prop.Name))
                        path = ComponentPathReader.Read(prop.Value);
                    else if (ConfigurationOptionKeys.Contains(prop.Name))
                        configurationOption = prop.Value.GetString()?.Trim();
                    else if (ConfigurationKeys.Contains(prop.Name))
                        configuration = prop.Value.GetString()?.Trim();
                }
            }

            if (string.IsNullOrWhiteSpace(path))
                return (null, OperationResult.ValidationFailed(
                    $"{tool} requires 'componentPath'. Call list_components() to discover instance names, then retry."));

            // An empty 'configuration' ("") is treated as not supplied.
            (string? scope, OperationResult? scopeError) = ConfigurationScope.Normalise(
                tool, configurationOption, configuration, "configurationOption", "configuration", "Base");
            // Returning here means no spec is built when the scope is contradictory.
            if (scopeError != null) return (null, scopeError);

            // A whitespace-only configuration becomes null. The executor's specifyConfiguration
            // check then reports it as missing. Suppress comes from whichever tool called this
            // method.
            return (new ComponentSuppressSpec
            {
                ComponentPath = path,
                ConfigurationOption = scope,
                Configuration = string.IsNullOrWhiteSpace(configuration) ? null : configuration,
                Suppress = suppress
            }, null);
        }
    }
}
