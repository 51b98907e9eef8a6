/*
 * Lets System.Text.Json read a double from a JSON number or from a string parsed with invariant
 * culture, so "1.5" works and "1,5" throws. A null token or a blank string returns 0 after being
 * reported through FlexibleCoercionTelemetry, and other tokens throw JsonException. Writing always
 * emits a JSON number.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// Reads a double written as a JSON number or an invariant-culture string. Null and blank strings
/// read as zero.
/// </summary>
public sealed class FlexibleDoubleJsonConverter : JsonConverter<double>
{
    public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                return reader.GetDouble();
            case JsonTokenType.String:
                return ParseString(reader.GetString());
            case JsonTokenType.Null:
                FlexibleCoercionTelemetry.RecordNullCoercion("FlexibleDoubleJsonConverter", "0.0");
                return 0d;
            default:
                throw new JsonException($"Expected number or string for double, got {reader.TokenType}.");
        }
    }

    public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);

    private static double ParseString(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            FlexibleCoercionTelemetry.RecordNullCoercion("FlexibleDoubleJsonConverter", "0.0 (empty string)");
            return 0d;
        }

        // NumberStyles.Float allows surrounding whitespace, a sign, a decimal point and an
        // exponent such as "2.5e3", but no thousands separators.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return value;

        throw new JsonException("Could not parse \"" + s + "\" as a number.");
    }
}
