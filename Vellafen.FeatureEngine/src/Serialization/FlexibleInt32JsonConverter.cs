/*
 * Lets System.Text.Json read an int from a JSON number or an invariant-culture string, and writes
 * it back as a JSON number. Both numbers and strings try an exact integer first and then fall back
 * to a double that is cast down. A null token or a blank string returns 0 after being reported
 * through FlexibleCoercionTelemetry. Other tokens, and strings that are not numbers, throw
 * JsonException.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// Reads an integer written as a JSON number or an invariant-culture string; a fractional value is
/// truncated. Null and blank strings read as zero.
/// </summary>
public sealed class FlexibleInt32JsonConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                if (reader.TryGetInt32(out var whole)) return whole;
                // A fractional number such as 2.9 fails TryGetInt32 and is cast from double, which
                // truncates toward zero, so 2.9 reads as 2 and -2.9 as -2.
                return (int)reader.GetDouble();
            case JsonTokenType.String:
                return ParseString(reader.GetString());
            case JsonTokenType.Null:
                FlexibleCoercionTelemetry.RecordNullCoercion("FlexibleInt32JsonConverter", "0");
                return 0;
            default:
                throw new JsonException($"Expected number or string for int, got {reader.TokenType}.");
        }
    }

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);

    private static int ParseString(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            FlexibleCoercionTelemetry.RecordNullCoercion("FlexibleInt32JsonConverter", "0 (empty string)");
            return 0;
        }

        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
            return whole;

        // Strings get the same fallback: "7" parses directly, while "7.8" and "1e2" fail the
        // integer parse and come through double as 7 and 100.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var fractional))
            return (int)fractional;

        throw new JsonException("Could not parse \"" + s + "\" as an integer.");
    }
}
