/*
 * Lets System.Text.Json read a bool from a JSON boolean, number or string, and writes it back as a
 * plain JSON boolean. Read branches on the token type and sends strings to ParseString. A null
 * token or a blank string returns false after being reported through FlexibleCoercionTelemetry.
 * Any other token, or a string it does not recognise, throws JsonException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// Reads a boolean written as a JSON boolean, a number (non-zero is true) or a string
/// (true/false, 1/0, yes/no). Null and blank strings read as false.
/// </summary>
public sealed class FlexibleBoolJsonConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;
            case JsonTokenType.Number:
                // Whole numbers take the int test. Anything else, such as 0.5 or 3e10, falls
                // through to the double test, so 0.5 reads as true.
                if (reader.TryGetInt32(out var whole)) return whole != 0;
                return reader.GetDouble() != 0d;
            case JsonTokenType.String:
                return ParseString(reader.GetString());
            case JsonTokenType.Null:
                FlexibleCoercionTelemetry.RecordNullCoercion("FlexibleBoolJsonConverter", "false");
                return false;
            default:
                throw new JsonException($"Expected boolean or string for bool, got {reader.TokenType}.");
        }
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);

    private static bool ParseString(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            FlexibleCoercionTelemetry.RecordNullCoercion("FlexibleBoolJsonConverter", "false (empty string)");
            return false;
        }

        // Trimming and lower-casing make " Yes " read as true, while "2" or "on" throws.
        return s.Trim().ToLowerInvariant() switch
        {
            "true" or "1" or "yes" => true,
            "false" or "0" or "no" => false,
            _ => throw new JsonException("Could not parse \"" + s + "\" as a boolean."),
        };
    }
}
