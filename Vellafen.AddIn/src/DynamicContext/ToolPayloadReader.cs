using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Residual reads of tool-call arguments and tool-result text. Arguments read through one
    /// bounded alias list; result text reads the one typed key (<c>sketchName</c> on
    /// create_sketch results, legacy <c>featureName</c> kept for replayed history).
    /// </summary>
    internal static class ToolPayloadReader
    {
        /// <summary>
        /// Gives the feature name a delete call targets, using the first alias present even if its
        /// value is empty; a null value gives null and not the next alias.
        /// </summary>
        internal static string ReadDeleteTargetName(IReadOnlyDictionary<string, object> input)
        {
            if (input == null)
            {
                return null;
            }
            // Keys are tried in priority order, each matched case-insensitively.
            foreach (var key in DeleteFeatureNameKeys)
            {
                // The key loop is outside the entry loop, so "featureName" wins over "name" even
                // when "name" comes first in the input.
                foreach (var pair in input)
                {
                    if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        // A non-string value gives its ToString form, which for a JsonElement is
                        // its text.
                        return pair.Value?.ToString()?.Trim();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive key match, unlike the delete-name read above.
        /// </summary>
        internal static string ReadString(IReadOnlyDictionary<string, object> input, string key)
        {
            return input != null && input.TryGetValue(key, out var value)
                ? value?.ToString()
                : null;
        }

        // The result-payload sibling of ReadString: one string field of a tool result, read
        // from its parsed JSON. Null if the result is not an object or the field is absent or
        // not a string.
        internal static string ReadString(JsonElement root, string name)
        {
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var element)
                && element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;
        }

        /// <summary>The created-sketch name field of a create_sketch RESULT payload. Reads
        /// <c>sketchName</c> (current) with <c>featureName</c> kept for transcripts predating the
        /// rename.</summary>
        internal static string ReadSketchNameFromResult(JsonElement root)
        {
            return ReadString(root, "sketchName") ?? ReadString(root, "featureName");
        }

        /// <summary>
        /// Order is priority: the most specific alias first, the generic "name" last.
        /// </summary>
        private static readonly string[] DeleteFeatureNameKeys = { "featureName", "feature_name", "featurename", "feature", "name" };
    }
}
