using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// Reads scalar values out of a <see cref="JsonElement"/> without assuming the sender
/// used the property's exact JSON type: numbers may arrive as strings, whole numbers as
/// floats, booleans as strings or numbers, and lists as one JSON-encoded string.
///
/// Identifiers are read with <see cref="ReadIdentifier"/> as strings or raw number text.
/// </summary>
internal static class JsonScalarReader
{
    /// <summary>
    /// Read a JSON scalar as an identifier. Returns null for anything that is not a
    /// string or number. Treats a missing or null field as "absent" rather than "";
    /// callers that require presence must check for null.
    /// </summary>
    internal static string? ReadIdentifier(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.GetRawText(),
        _ => null,
    };

    /// <summary>
    /// True for any string, including an empty one. Numbers keep their raw text, so 1e3 stays "1e3"
    /// and is not normalised to "1000".
    /// </summary>
    internal static bool TryReadIdentifier(this JsonElement el, [NotNullWhen(true)] out string? value)
    {
        value = ReadIdentifier(el);
        return value is not null;
    }

    /// <summary>
    /// Read a JSON scalar as text. Booleans are stringified to "true" / "false";
    /// anything that is not a string, number or boolean gives null.
    /// </summary>
    internal static string? ReadString(this JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => ReadIdentifier(el),
    };

    internal static double? TryReadDouble(this JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                return el.TryGetDouble(out var number) ? number : (double?)null;
            case JsonValueKind.String:
                // Under the invariant culture "NaN", "Infinity" and "-Infinity" parse, so a
                // successful read need not be finite. Thousands separators are not allowed, so
                // "1,000" gives null.
                return double.TryParse(el.GetString(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : (double?)null;
            default:
                return null;
        }
    }

    internal static bool TryReadDouble(this JsonElement el, out double value)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                return el.TryGetDouble(out value);
            case JsonValueKind.String:
            {
                var text = el.GetString();
                // Returns 0 as well as false for a blank string, so callers must test the result
                // and not the value.
                if (string.IsNullOrWhiteSpace(text))
                {
                    value = 0;
                    return false;
                }
                // Numbers sent as strings ("25.4") are read, never rejected.
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture,
                    out value);
            }
            default:
                value = 0;
                return false;
        }
    }

    /// <summary>
    /// Read an integer that must be whole. Accepts a numeric that is integral and rejects
    /// anything with a fractional part rather than truncating it to a wrong id.
    /// </summary>
    internal static bool TryReadInt(JsonElement el, out int value)
    {
        // The range check comes before the cast so an out-of-range double never reaches (int). NaN
        // fails both comparisons and is refused here.
        if (TryReadDouble(el, out var number) && number is >= int.MinValue and <= int.MaxValue)
        {
            // Rounding plus the 1e-9 tolerance accepts float noise: 2.9999999999 reads as 3. A
            // value of 2.5 rounds to 2 and fails, but value is left at 2 rather than reset to 0.
            value = (int)Math.Round(number);
            return Math.Abs(number - value) < 1e-9;
        }
        value = 0;
        return false;
    }

    internal static int? TryReadInt(JsonElement el) => TryReadInt(el, out var value) ? value : null;

    // The single supplied-magnitude reader: a JSON number or a numeric JSON string, where
    // 0 is read as "no value supplied" rather than as a value.

    /// <summary>A supplied magnitude, or null when none was. 0 is absence, never a value.</summary>
    internal static double? TryReadSuppliedMagnitude(this JsonElement el)
    {
        var value = TryReadDouble(el);
        // -0 equals 0d, so it also counts as absent. A string "NaN" is not equal to 0, so it
        // counts as supplied.
        return value is { } supplied && supplied != 0d ? supplied : null;
    }

    /// <summary>A supplied magnitude. False for absent AND for 0 — not a value supplied.</summary>
    internal static bool TryReadSuppliedMagnitude(this JsonElement el, out double value)
        => TryReadDouble(el, out value) && value != 0d;

    /// <summary>
    /// Read a boolean. Accepts booleans, the strings true/false in any case and 0/1,
    /// and integral numbers (nonzero is true).
    /// Returns null when none of those reads as a boolean.
    /// </summary>
    internal static bool? TryReadBool(this JsonElement el)
    {
        // The two TryReadBool forms disagree on some inputs. Here 1.5 gives null because it is not
        // an Int32, while the out form reads it as true. Strings here must match exactly with no
        // trimming, so " true" gives null.
        switch (el.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.String:
            {
                var text = el.GetString() ?? "";
                if (text.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (text.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                if (text == "1") return true;
                if (text == "0") return false;
                return null;
            }
            case JsonValueKind.Number:
                return el.TryGetInt32(out var n) ? n != 0 : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Out-parameter form of <see cref="TryReadBool(JsonElement)"/>. Strings are read through
    /// the shared boolean tokens; numeric values are nonzero-true.
    /// </summary>
    internal static bool TryReadBool(this JsonElement el, out bool value)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.True:
                value = true;
                return true;
            case JsonValueKind.False:
                value = false;
                return true;
            case JsonValueKind.String:
                // Strings go through BooleanTokens rather than the literal checks in the nullable
                // form, so the two forms may accept different spellings.
                return Vellafen.Shared.BooleanTokens.TryRead(el.GetString(), out value);
            case JsonValueKind.Number:
                if (el.TryGetInt32(out var integer)) { value = integer != 0; return true; }
                if (el.TryGetDouble(out var number)) { value = number != 0d; return true; }
                break;
        }
        value = false;
        return false;
    }

    /// <summary>Separators string-list fields are split on.</summary>
    internal static readonly char[] NameListSeparators = [',', ';', '|'];

    /// <summary>Split a single string into its non-empty trimmed parts. Null and blank give none.</summary>
    internal static IEnumerable<string> SplitSeparatedNames(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) yield break;
        // "a,,b" gives a and b. " ; " gives nothing, because trimming drops the blank parts.
        foreach (var part in value.Split(NameListSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = part.Trim();
            if (trimmed.Length > 0) yield return trimmed;
        }
    }

    /// <summary>
    /// Unwrap a JSON array or object that the caller sent as a *string*. When the element is
    /// a string whose trimmed form begins with '[' or '{' and parses as an array or object,
    /// <paramref name="consume"/> reads the parsed root; otherwise it reads the element itself.
    /// </summary>
    internal static T UnwrapJsonContainer<T>(JsonElement el, JsonDocumentOptions options, Func<JsonElement, T> consume)
    {
        if (el.ValueKind == JsonValueKind.String)
        {
            var raw = el.GetString();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var trimmed = raw.TrimStart();
                // Only text that looks like a container is parsed. Other strings reach consume
                // untouched and never raise a parse exception.
                if (trimmed.Length > 0 && (trimmed[0] == '[' || trimmed[0] == '{'))
                {
                    try
                    {
                        // The document is disposed on return, so consume must finish with the
                        // parsed element and not keep it. Malformed text such as "[1" or "[1] x"
                        // falls through, and consume receives the original string element.
                        using var doc = JsonDocument.Parse(raw, options);
                        if (doc.RootElement.ValueKind is JsonValueKind.Array or JsonValueKind.Object)
                            return consume(doc.RootElement);
                    }
                    catch (JsonException) { /* fall through */ }
                }
            }
        }
        return consume(el);
    }
}
