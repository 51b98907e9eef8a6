using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Canonical identity of one probe call for the session-local cache. Two calls are
/// the same question exactly when their tool names and argument maps agree under
/// this encoding:
/// <list type="bullet">
/// <item>semantic absence — an argument the model omitted and an explicit
///   <c>null</c>, empty string or blank string mean one question, so they are
///   dropped before the map enters the key; a non-empty <c>false</c> is a
///   value and stays;</item>
/// <item>order-insensitive argument names, sorted with
///   <see cref="StringComparer.Ordinal"/>; names and string values are
///   otherwise kept as written — path spellings are never rewritten, because
///   two paths may name one file yet only agree when written alike;</item>
/// <item>numeric text unified with the numbers themselves (<c>2</c>, <c>2.0</c>,
///   <c>0.2E1</c>), read culture-invariantly.</item>
/// </list>
/// Delivery stays exactly the arguments on the wire: this key names a
/// question, it never becomes an argument the tool receives.
/// </summary>
internal static class ProbeArgumentKey
{
    /// <summary>
    /// The cache identity of <paramref name="toolName"/> asked with
    /// <paramref name="input"/>. Absent arguments are dropped here — not at
    /// store time and not at lookup — so whichever side sees the dictionary
    /// first the two keys cannot diverge.
    /// </summary>
    internal static string For(string toolName, IReadOnlyDictionary<string, object?> input)
    {
        // An empty or null map gives the same key as a map whose every argument is absent.
        if (input == null || input.Count == 0) return toolName + "|{}";

        var key = new StringBuilder(64);
        key.Append(toolName).Append('|');
        key.Append('{');
        var first = true;

        // Ordinal sorting keeps key order the same under every culture.
        foreach (var pair in input.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            // Skipping happens before the comma logic, so dropped arguments never leave stray
            // separators.
            if (IsSemanticallyAbsent(pair.Value)) continue;

            if (!first) key.Append(',');
            first = false;

            // Names are written as they are, without escaping.
            key.Append('"').Append(pair.Key).Append("\":");
            key.Append(CanonicalizeValue(pair.Value));
        }

        key.Append('}');
        return key.ToString();
    }

    /// <summary>
    /// True for every spelling of "not supplied". Contract behavior pinned, not hidden:
    /// <c>{"query":false}</c> and <c>{}</c> are DIFFERENT keys — a
    /// supplied boolean false is a value the model sent.
    /// </summary>
    private static bool IsSemanticallyAbsent(object? value)
    {
        return value switch
        {
            null => true,
            string s => string.IsNullOrWhiteSpace(s),
            JsonElement { ValueKind: JsonValueKind.Undefined } => true,
            JsonElement { ValueKind: JsonValueKind.Null } => true,
            JsonElement { ValueKind: JsonValueKind.String } element => string.IsNullOrWhiteSpace(element.GetString()),
            _ => false
        };
    }

    /// <summary>
    /// One value in its canonical spelling. Numbers are read culture-invariantly
    /// and re-emitted as their own shortest round-trip text, so every spelling
    /// of one number unifies (and a locale decimal comma can never split the
    /// cache); booleans are <c>true</c>/<c>false</c> however the JSON spelled
    /// them; strings are JSON-quoted exactly as given — paths included, since a
    /// spelling difference there may be a different file.
    /// </summary>
    private static string CanonicalizeValue(object? value)
    {
        if (value is JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    // Re-serializing the decoded string gives one escaping for each string,
                    // however the input JSON escaped it.
                    return JsonSerializer.Serialize(element.GetString());
                case JsonValueKind.Number:
                    // "R" gives round-trip text, so 2, 2.0 and 0.2E1 all become "2"; a number
                    // outside the double range keeps its raw text.
                    return element.TryGetDouble(out var n)
                        ? n.ToString("R", CultureInfo.InvariantCulture)
                        : element.GetRawText();
                case JsonValueKind.True:
                    return "true";
                case JsonValueKind.False:
                    return "false";
                default:
                    // Objects and arrays keep their raw text, so whitespace or member order inside
                    // them changes the key.
                    return element.GetRawText();
            }
        }

        return value switch
        {
            bool flag => flag ? "true" : "false",
            sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal =>
                Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture),
            _ => JsonSerializer.Serialize(value)
        };
    }
}
