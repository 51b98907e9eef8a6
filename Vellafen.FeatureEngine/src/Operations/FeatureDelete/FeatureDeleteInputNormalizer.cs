/*
 * Turns the JSON input for the delete_feature and revert_last_step tools into a FeatureDeleteSpec,
 * or into a rejection result that the tool returns in its place. The revert path never reads the
 * input. The delete path needs a JSON object with a string value under a feature-name key, and it
 * may also carry a component path.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.FeatureDelete;

/// <summary>
/// Parses native input for delete_feature and revert_last_step. The two public tools
/// share the executor; revert_last_step is deliberately exercised without a feature name.
/// </summary>
public static class FeatureDeleteInputNormalizer
{
    public static (FeatureDeleteSpec? Spec, OperationResult? Rejected) Parse(string? inputJson, bool revertLast)
    {
        // Any payload, even malformed JSON, yields a spec with no feature name here, because the
        // executor picks the target itself.
        if (revertLast)
        {
            return (new FeatureDeleteSpec { RevertLast = true }, null);
        }

        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "delete_feature requires { \"featureName\": \"<name>\" }. Call list_features() to discover names."));
        }

        if (!ToolInputDocument.TryParse(inputJson!, "delete_feature", out JsonDocument? document, out OperationResult? rejected))
        {
            return (null, rejected);
        }

        using (document!)
        {
            JsonElement root = document.RootElement;
            string? featureName = null;
            string? componentPath = null;

            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty property in root.EnumerateObject())
                {
                    // Non-string values are skipped, so an input like {"featureName": 5} counts as
                    // missing and fails the check below.
                    if (property.Value.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    // The first matching key wins even when its value trims to empty, since the
                    // null check then blocks later aliases and the blank name is rejected below.
                    if (featureName is null && FeatureNameReader.IsKey(property.Name))
                    {
                        featureName = property.Value.GetString()?.Trim();
                    }
                    else if (componentPath is null && ComponentPathReader.IsKey(property.Name))
                    {
                        componentPath = ComponentPathReader.Read(property.Value);
                    }
                }
            }

            // This also covers a root that is not an object, where nothing was read.
            if (string.IsNullOrWhiteSpace(featureName))
            {
                return (null, OperationResult.ValidationFailed(
                    "delete_feature requires 'featureName'. Call list_features() to discover names, then retry."));
            }

            // A blank component path becomes null so the executor runs on the open document
            // itself.
            return (new FeatureDeleteSpec
            {
                FeatureName = featureName,
                ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                RevertLast = false
            }, null);
        }
    }
}
