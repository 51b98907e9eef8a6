using System.Text.Json.Nodes;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// JSON arrays of string tokens.
/// </summary>
public static class JsonTokens
{
    /// <summary>
    /// Keeps each token as a string node, null tokens included, in their given order.
    /// </summary>
    public static JsonArray Array(IEnumerable<string> tokens) =>
        new(tokens.Select(token => (JsonNode?)JsonValue.Create(token)).ToArray());
}
