using System.Text.Json;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// Distinguishes "this field means nothing" from "this field supplies content".
///
/// A field may be missing, JSON null, an empty array, an empty object, or a blank string
/// without supplying anything. Everything else supplies content.
/// </summary>
internal static class OptionalJsonValue
{
    /// <summary>True when the value supplies content a schema-filling caller could mean.</summary>
    internal static bool CarriesContent(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => false,
        JsonValueKind.Array => value.GetArrayLength() > 0,
        JsonValueKind.Object => value.EnumerateObject().MoveNext(),
        JsonValueKind.String => !string.IsNullOrWhiteSpace(value.GetString()),
        _ => true,
    };

    /// <summary>
    /// True when a present value is the SCHEMA FILLING a required parameter rather than an
    /// answer to it: a value without content (absent, null, empty container, blank string),
    /// or a number that reads zero.
    /// </summary>
    internal static bool IsSchemaFillingPlaceholder(JsonElement value)
    {
        // Numbers 0, 0.0 and -0 are placeholders. The string "0" and the boolean false carry
        // content, so neither is a placeholder.
        if (!CarriesContent(value)) return true;
        // True only for a literal number that reads zero; booleans carry content.
        return value.ValueKind == JsonValueKind.Number && !JsonScalarReader.TryReadSuppliedMagnitude(value, out _);
    }

    /// <summary>
    /// The value rendered for reporting, scalar text first and the raw JSON otherwise.
    /// Null for a value that carries no content.
    /// </summary>
    internal static string? Describe(JsonElement value)
        => CarriesContent(value) ? JsonScalarReader.ReadString(value)?.Trim() is { Length: > 0 } text ? text : value.GetRawText() : null;

    /// <summary>The top-level properties that supply content, in document order.</summary>
    internal static IEnumerable<JsonProperty> SuppliedProperties(this JsonElement root)
    {
        // Anything that is not an object supplies no properties.
        if (root.ValueKind != JsonValueKind.Object) yield break;
        foreach (var property in root.EnumerateObject())
            if (CarriesContent(property.Value)) yield return property;
    }
}
