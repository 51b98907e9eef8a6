using System;
using System.Collections.Generic;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.FeatureSuppress
{
    /// <summary>
    /// Turns loosely keyed JSON into a FeatureSuppressSpec, or into a validation failure with no
    /// spec.
    /// </summary>
    public static class FeatureSuppressInputNormalizer
    {
        // Suppression scope and config-name aliases. MIRROR of
        // DimensionUpdateInputNormalizer.
        private static readonly IReadOnlySet<string> ConfigOptionKeys = InputAliases.ConfigurationScope;
        /// <summary>
        /// Reuses the shared alias sets, so the accepted keys match other operations that take a
        /// configuration.
        /// </summary>
        private static readonly IReadOnlySet<string> ConfigNameKeys   = InputAliases.ConfigurationName;

        // Keys for the dependent-resolution mode of unsuppress, ALL case-insensitively matched.
        // Suppress simply ignores it.
        private static readonly HashSet<string> UnsuppressDependentsKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "unsuppressDependents", "unsuppress_dependents", "unsuppressdependents",
            "includeDependents", "include_dependents", "dependents", "withDependents"
        };

        /// <summary>
        /// Parses a suppress/unsuppress input object, tolerating common key-name
        /// variants so a caller is not bounced by a first-guess contract violation.
        /// The direction (suppress or unsuppress) comes from <paramref name="suppress"/>.
        ///
        /// Tolerances (the last matching key wins):
        ///   target   : any key accepted by FeatureNameReader (maps to FeatureSuppressSpec.FeatureName)
        ///   component: any key accepted by ComponentPathReader
        ///   scope    : any configuration-scope alias (validated by ConfigurationScope.Normalise)
        ///   name     : any configuration-name alias
        ///   undeps   : unsuppressDependents | unsuppress_dependents | unsuppressdependents
        ///              | includeDependents | include_dependents | dependents | withDependents
        /// </summary>
        public static (FeatureSuppressSpec Spec, OperationResult Failure) Parse(
            string inputJson, bool suppress)
        {
            // The operation name is built here only for messages; the direction itself comes from
            // the suppress flag.
            string op = suppress ? "suppress_feature" : "unsuppress_feature";
            // An empty or blank input is rejected before the JSON parser runs.
            if (string.IsNullOrWhiteSpace(inputJson))
                return (null, OperationResult.ValidationFailed(
                    $"{op} requires a JSON input object with at least {{ \"featureName\": \"<name>\" }}."));

            // Only a JSON object at the top level gets past this point.
            if (!ToolInputDocument.TryParse(inputJson, op, out JsonDocument doc, out OperationResult? failure))
                return (null, failure!);

            // The JsonDocument is disposed on every return path, including the early validation
            // failures.
            using (doc)
            {
                JsonElement root = doc.RootElement;
                string featureName  = null;
                string componentPath = null;
                string configOpt    = null;
                string configName   = null;
                bool?  unsuppressDeps = null;

                // Every structured value is read with a shape CHECK rather than an unconditional
                // cast: ToolInputDocument.TryParse only guarantees a JSON OBJECT at the top level.
                foreach (JsonProperty prop in root.EnumerateObject())
                {
                    // Property names are checked in order, and a later duplicate or alias
                    // overwrites an earlier one.
                    string k = prop.Name;

                    // A non-string featureName becomes null and is then rejected below as missing.
                    if (Shared.FeatureNameReader.IsKey(k))
                        featureName = prop.Value.ValueKind == JsonValueKind.String
                            ? prop.Value.GetString()?.Trim() : null;
                    else if (Shared.ComponentPathReader.IsKey(k))
                        componentPath = Shared.ComponentPathReader.Read(prop.Value);
                    else if (ConfigOptionKeys.Contains(k))
                        configOpt = prop.Value.ValueKind == JsonValueKind.String
                            ? prop.Value.GetString()?.Trim() : null;
                    else if (ConfigNameKeys.Contains(k))
                        configName = prop.Value.ValueKind == JsonValueKind.String
                            ? prop.Value.GetString()?.Trim() : null;
                    else if (UnsuppressDependentsKeys.Contains(k))
                    {
                        // A number such as 1 or any other kind is ignored, leaving the previous
                        // value in place.
                        if (prop.Value.ValueKind == JsonValueKind.True)
                            unsuppressDeps = true;
                        else if (prop.Value.ValueKind == JsonValueKind.False)
                            unsuppressDeps = false;
                        else if (prop.Value.ValueKind == JsonValueKind.String)
                        {
                            // Any string other than true, 1 or yes gives false, so "no" and
                            // "maybe" both mean false.
                            string v = prop.Value.GetString()?.Trim().ToLowerInvariant();
                            unsuppressDeps = v is "true" or "1" or "yes";
                        }
                    }
                }

                // Checked after the loop, so a later valid key can make up for an earlier bad one.
                if (string.IsNullOrWhiteSpace(featureName))
                    return (null, OperationResult.ValidationFailed(
                        $"{op} requires 'featureName'. Call list_features() to discover available feature names, then retry."));

                // Normalise checks the scope against the configuration name; its result is what
                // reaches the executor.
                var (normalized, failedScope) = Shared.ConfigurationScope.Normalise(
                    op, configOpt, configName, "configOption", "configName",
                    "Lightweight");
                // A bad scope fails parsing entirely rather than falling back to a default.
                if (failedScope != null)
                    return (null, failedScope);

                // Blank strings become null so downstream IsNullOrWhiteSpace checks have a single
                // empty form.
                return (new FeatureSuppressSpec
                {
                    FeatureName          = featureName,
                    ComponentPath        = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                    ConfigOption         = normalized,
                    ConfigName           = string.IsNullOrWhiteSpace(configName) ? null : configName,
                    Suppress             = suppress,
                    UnsuppressDependents = unsuppressDeps ?? false
                }, null);
            }
        }
    }
}
