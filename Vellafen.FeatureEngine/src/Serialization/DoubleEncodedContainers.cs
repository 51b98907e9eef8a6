using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// Replaces JSON objects and arrays that arrived encoded as strings with the containers they hold,
/// at any depth.
/// </summary>
internal static class DoubleEncodedContainers
{
    /// <summary>
    /// The input with every string-encoded object or array decoded, or <see langword="null"/> when
    /// the input is not JSON or nothing needed decoding.
    /// </summary>
    internal static string? Unwrap(string inputJson, JsonDocumentOptions options)
    {
        JsonNode? root;
        try
        {
            // Parse errors mean the input is not JSON, so null tells the caller to keep the
            // original text unchanged.
            root = JsonNode.Parse(inputJson, documentOptions: options);
        }
        catch (JsonException)
        {
            return null;
        }
        // A root that parses to JSON null has nothing to unwrap.
        if (root is null) return null;

        // The root itself may be a string holding JSON, so it is decoded before its children are
        // visited.
        var decodedRoot = Decode(root, options);
        if (decodedRoot is not null) root = decodedRoot;

        // Null when nothing changed at any depth, so the caller only rewrites input that actually
        // held an encoded container.
        if (!Rewrite(root, options) && decodedRoot is null) return null;

        return root.ToJsonString();
    }

    private static bool Rewrite(JsonNode node, JsonDocumentOptions options)
    {
        if (node is JsonObject obj)
        {
            var changed = false;
            // The keys are copied first, because assigning through the indexer while enumerating
            // the object would break the enumeration.
            foreach (var key in obj.Select(pair => pair.Key).ToList())
                changed |= Replace(value => obj[key] = value, obj[key], options);
            return changed;
        }

        if (node is JsonArray array)
        {
            var changed = false;
            for (var index = 0; index < array.Count; index++)
            {
                // The index is copied into a local so each lambda keeps its own position.
                var position = index;
                changed |= Replace(value => array[position] = value, array[position], options);
            }
            return changed;
        }

        return false;
    }

    private static bool Replace(Action<JsonNode> assign, JsonNode? current, JsonDocumentOptions options)
    {
        var decoded = Decode(current, options);
        if (decoded is not null)
        {
            // The decoded container is rewritten before it is attached, so strings nested inside
            // strings are also unwrapped at every level.
            Rewrite(decoded, options);
            assign(decoded);
            return true;
        }
        // A value that was not decoded may still hold encoded strings in its children, so the
        // search continues into it.
        return current is not null && Rewrite(current, options);
    }

    /// <summary>The object or array a string value holds, or <see langword="null"/> when it holds neither.</summary>
    private static JsonNode? Decode(JsonNode? node, JsonDocumentOptions options)
    {
        if (node is not JsonValue value
            || value.GetValueKind() != JsonValueKind.String
            || !value.TryGetValue<string>(out var text))
            return null;

        // Only text starting with "[" or "{" after leading whitespace is tried, so plain strings
        // are never parsed.
        var trimmed = text?.TrimStart();
        if (string.IsNullOrEmpty(trimmed) || (trimmed[0] != '[' && trimmed[0] != '{')) return null;

        try
        {
            var parsed = JsonNode.Parse(text!, documentOptions: options);
            // A string holding a number or a quoted string stays a string; only objects and arrays
            // replace it.
            return parsed is JsonObject or JsonArray ? parsed : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
