using Vellafen.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// The build worker consumes model-authored tool-input payload documents — wire JSON
    /// carried over the named pipe as text. This reader is the typed adapter the
    /// worker uses to read them back into
    /// <see cref="IReadOnlyDictionary{TKey,TValue}"/>: it parses the text into
    /// a JSON tree, converts it into plain values, and typed-reads scalars from them.
    /// </summary>
    internal static class ToolInputReader
    {
        // Model-authored tool-input JSON crosses the named pipe into the worker as text and is
        // parsed here into an input tree; omitted fields are stripped before conversion.
        internal static IReadOnlyDictionary<string, object> FromStreamedArguments(string argumentsJson)
        {
            var root = ModelJson.ParseToolArguments(argumentsJson, out string error);
            // A parse error yields null rather than an empty dictionary, so callers can tell
            // malformed arguments from a call that sent no fields.
            return error == null ? FromWireDocument(StrictToolSchema.WithoutOmittedFields(root)) : null;
        }

        // Converts each root property into a plain value: objects become dictionaries, arrays
        // become lists, and scalars become strings, booleans, longs or doubles. Null properties
        // are dropped.
        internal static IReadOnlyDictionary<string, object> FromWireDocument(JsonNode input)
        {
            // A root that is an array, a scalar or JSON null is not a tool input; the caller gets
            // null, not an empty map.
            if (input is not JsonObject obj)
            {
                return null;
            }
            try
            {
                var dict = new Dictionary<string, object>();
                foreach (var entry in obj)
                {
                    var value = FromWireValue(entry.Value);
                    // A JSON null and a value kind the converter does not map are both left out,
                    // so TryGetValue treats them as absent.
                    if (value != null)
                    {
                        dict[entry.Key] = value;
                    }
                }
                return dict;
            }
            catch (Exception ex) when (
                ex is System.Text.Json.JsonException
                || ex is InvalidOperationException)
            {
                return null;
            }
        }

        private static object FromWireValue(JsonNode doc)
        {
            if (doc == null) return null;
            // Nested arrays keep their null entries as null list items; only root-level nulls are
            // dropped.
            if (doc is JsonArray a) return a.Select(FromWireValue).ToList();
            if (doc is JsonObject o) return o.ToDictionary(entry => entry.Key, entry => FromWireValue(entry.Value));
            if (doc is not JsonValue v) return null;
            // A node parsed from text holds a JsonElement; a node built in code holds a CLR value
            // instead, which the typed reads below cover.
            if (v.TryGetValue(out JsonElement e))
            {
                return e.ValueKind switch
                {
                    JsonValueKind.String => e.GetString(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number when e.TryGetInt64(out long l) => l,
                    JsonValueKind.Number when e.TryGetDouble(out double d) => d,
                    _ => null
                };
            }
            if (v.TryGetValue(out bool b)) return b;
            if (v.TryGetValue(out string s)) return s;
            if (v.TryGetValue(out long l2)) return l2;
            if (v.TryGetValue(out double d2)) return d2;
            return null;
        }

        /// <summary>
        /// Flattens one value to invariant text. Lists and dictionaries give null, since they are
        /// not scalars; a number formats as "2.5" whatever the machine's culture.
        /// </summary>
        internal static string ScalarText(object value)
        {
            return value switch
            {
                null => null,
                string s => s,
                JsonElement e => e.ValueKind switch
                {
                    JsonValueKind.String => e.GetString(),
                    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => e.GetRawText(),
                    _ => null
                },
                IEnumerable => null,
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
        }

        /// <summary>Typed read of a textual tool-input field; null when absent.</summary>
        public static string GetString(IReadOnlyDictionary<string, object> input, string key)
        {
            if (input == null || !input.TryGetValue(key, out var value))
            {
                return null;
            }
            return ScalarText(value);
        }

        /// <summary>First typed string among fallback keys (e.g. plane_name, standardPlane).</summary>
        public static string GetFirstString(IReadOnlyDictionary<string, object> input, params string[] keys)
        {
            foreach (var key in keys)
            {
                var v = GetString(input, key);
                if (!string.IsNullOrWhiteSpace(v))
                {
                    return v;
                }
            }
            return null;
        }

        /// <summary>Typed read of a numeric tool-input field; null when absent or not a number.</summary>
        public static double? GetNullableDouble(IReadOnlyDictionary<string, object> input, string key)
        {
            if (input == null || !input.TryGetValue(key, out var value) || value == null)
            {
                return null;
            }
            switch (value)
            {
                case double d:
                    return d;
                case float f:
                    return f;
                case int i:
                    return i;
                case long l:
                    return l;
                case JsonElement json
                    when json.ValueKind == JsonValueKind.Number && json.TryGetDouble(out double numeric):
                    return numeric;
            }
            // A value that is neither a number nor a numeric JsonElement, such as "12.5" sent as a
            // string, is parsed as text with the shared grammar.
            return TryReadDouble(ScalarText(value), out double parsed) ? parsed : null;
        }

        /// <summary>The single text reader for a numeric argument, using the shared invariant
        /// decimal grammar of <see cref="NumberTokens"/>. False when the text is not a number.</summary>
        internal static bool TryReadDouble(string text, out double value)
        {
            return NumberTokens.TryRead(text, out value);
        }

        /// <summary>Typed read of a boolean tool-input field, tolerating model input quirks.</summary>
        public static bool GetBool(IReadOnlyDictionary<string, object> input, string key, bool defaultValue = false)
        {
            if (input == null || !input.TryGetValue(key, out var value))
            {
                return defaultValue;
            }
            if (value is bool b)
            {
                return b;
            }
            if (value is JsonElement json
                && (json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False))
            {
                return json.GetBoolean();
            }
            // Model input quirks ("yes"/"1"/"unchecked") parse through the one bounded policy;
            // anything unrecognised keeps the default.
            return BooleanTokens.TryRead(ScalarText(value), out bool parsed) ? parsed : defaultValue;
        }

        /// <summary>Typed read of an integer tool-input field (optional); null when absent. A
        /// numeric value is rounded to the nearest integer; a non-finite or out-of-range value
        /// yields null.</summary>
        public static int? GetNullableInt(IReadOnlyDictionary<string, object> input, string key)
        {
            // Strings are accepted too, so "2.6" rounds to 3. Math.Round rounds halves to even, so
            // 2.5 gives 2 and 3.5 gives 4.
            var value = GetNullableDouble(input, key);
            if (value == null || !double.IsFinite(value.Value))
            {
                return null;
            }
            // Round to nearest, then narrow only when the result fits in an int.
            var rounded = Math.Round(value.Value);
            // Range is checked before the cast, because an out-of-range double cast to int does
            // not give a usable value.
            if (rounded < int.MinValue || rounded > int.MaxValue)
            {
                return null;
            }
            return (int)rounded;
        }

        /// <summary>Typed read of an integer tool-input field; defaultValue when absent.</summary>
        public static int GetInt(IReadOnlyDictionary<string, object> input, string key, int defaultValue)
        {
            if (input == null || !input.TryGetValue(key, out var value))
            {
                return defaultValue;
            }
            if (value is int intValue)
            {
                return intValue;
            }
            if (value is long longValue)
            {
                return (int)longValue;
            }
            if (value is JsonElement json && json.ValueKind == JsonValueKind.Number && json.TryGetInt32(out int numeric))
            {
                return numeric;
            }
            var text = ScalarText(value);
            if (int.TryParse(text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int parsedInt))
            {
                return parsedInt;
            }
            // Whole numbers written as doubles, such as "4.0", are accepted; a fractional value
            // such as "4.5" keeps the default instead of being rounded.
            if (TryReadDouble(text, out double parsedDouble)
                && parsedDouble == Math.Floor(parsedDouble)
                && parsedDouble >= int.MinValue && parsedDouble <= int.MaxValue)
            {
                return (int)parsedDouble;
            }
            return defaultValue;
        }

        /// <summary>
        /// Model tools may send indices or counts as JSON numbers, strings, or other types.
        /// Returns <paramref name="defaultValue"/> when the value is missing or not a positive integer.
        /// </summary>
        public static int GetPositiveInt(IReadOnlyDictionary<string, object> input, string key, int defaultValue)
        {
            // Only a provided positive integer wins; everything else falls back to the
            // caller's default.
            int parsed = GetInt(input, key, defaultValue);
            // Zero or a negative value, whether sent or given as the default, falls back to the
            // default; a default of 0 can therefore be returned.
            return parsed > 0 ? parsed : defaultValue;
        }

        /// <summary>Strings from a <c>string[]</c> or a JSON array; missing key → empty list.</summary>
        public static List<string> GetStringList(IReadOnlyDictionary<string, object> input, string key)
        {
            if (input == null || !input.TryGetValue(key, out var array))
            {
                return new List<string>();
            }
            return ScalarNames(array);
        }

        /// <summary>
        /// Uniform scalarization of a model-authored value (string, JsonElement node, object, or
        /// null) into its name tokens. List-shaped values yield their string entries; a single
        /// string is split on commas and semicolons; any other scalar becomes one name.
        /// </summary>
        internal static List<string> ScalarNames(object value)
        {
            // A real array, or a string that holds a JSON array such as "[\"a\",\"b\"]", is read
            // as a list before any comma splitting.
            var structured = ListShapedNames(value);
            if (structured != null)
            {
                return structured;
            }

            var names = new List<string>();
            // A dictionary gives no names, since it has no scalar form.
            if (value != null && value is not IDictionary)
            {
                switch (value)
                {
                    case string single:
                        SeparatedNames(names, single);
                        break;
                    case JsonElement { ValueKind: JsonValueKind.String } json:
                        SeparatedNames(names, json.GetString());
                        break;
                    case JsonElement json:
                        Add(names, ScalarText(json));
                        break;
                    default:
                        Add(names, ScalarText(value));
                        break;
                }
            }
            return names;
        }

        internal static List<string> ListShapedNames(object value)
        {
            switch (value)
            {
                case JsonElement { ValueKind: JsonValueKind.Array } array:
                    // Only string entries are kept; numbers and objects inside a JSON array are
                    // skipped, while a CLR list flattens its numbers to text.
                    return DeclaredStrings(array);
                case JsonElement { ValueKind: JsonValueKind.String } json
                    when EncodedArray(json.GetString()) is { } encoded:
                    return DeclaredStrings(encoded.RootElement);
                case string text when EncodedArray(text) is { } encoded:
                    return DeclaredStrings(encoded.RootElement);
                // A string that is not an encoded array returns null, so ScalarNames goes on to
                // split it on separators.
                case string:
                    return null;
                case IDictionary:
                    return null;
                case IEnumerable enumerable:
                    var values = new List<string>();
                    foreach (var item in enumerable)
                    {
                        // Nested lists and dictionaries are skipped; strings pass even though they
                        // are IEnumerable.
                        if (item is not IDictionary
                            && (item is not IEnumerable || item is string))
                        {
                            Add(values, ScalarText(item));
                        }
                    }
                    return values;
            }
            return null;
        }

        private static List<string> DeclaredStrings(JsonElement array)
        {
            var values = new List<string>();
            foreach (var entry in array.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.String)
                {
                    Add(values, entry.GetString());
                }
            }
            return values;
        }

        private static System.Text.Json.JsonDocument EncodedArray(string text)
        {
            var trimmed = (text ?? "").Trim();
            // Only text that starts with "[" is parsed, so ordinary names never pay for a parse
            // attempt or an exception.
            if (!trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                return null;
            }
            try
            {
                var document = System.Text.Json.JsonDocument.Parse(trimmed);
                // Valid JSON that is not an array, which "[" makes unlikely but not impossible, is
                // treated as plain text.
                return document.RootElement.ValueKind == JsonValueKind.Array ? document : null;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        private static void SeparatedNames(List<string> values, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            // "a, b;;c" gives a, b, c; empty pieces are removed and Add trims the rest.
            foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Add(values, part);
            }
        }

        private static void Add(List<string> values, string candidate)
        {
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                values.Add(candidate.Trim());
            }
        }

        // Distinguishes a key that is absent or null from one that carries names: returns the
        // names from list-shaped input, or null when <paramref name="key"/> is absent or null,
        // when the value is not list-shaped, or when the list holds no names.
        public static List<string> ParseStringListForEmit(IReadOnlyDictionary<string, object> input, string key)
        {
            if (input == null || !input.TryGetValue(key, out var raw) || raw == null)
            {
                return null;
            }
            // A bare string that is not an encoded array is not list-shaped here, so "a,b" gives
            // null rather than being split.
            var list = ListShapedNames(raw);
            return list is { Count: > 0 } ? list : null;
        }

        /// <summary>Nested object input under <paramref name="key"/> as a dictionary; null when
        /// absent or not an object.</summary>
        public static Dictionary<string, object> GetNestedInput(IReadOnlyDictionary<string, object> input, string key)
        {
            if (input == null || !input.TryGetValue(key, out var value) || value == null)
            {
                return null;
            }
            switch (value)
            {
                case Dictionary<string, object> dict:
                    return dict;
                // A read-only map is copied into a mutable Dictionary so that every caller gets
                // the same type.
                case IReadOnlyDictionary<string, object> readOnly:
                    return readOnly.ToDictionary(kv => kv.Key, kv => kv.Value);
                case JsonElement { ValueKind: JsonValueKind.Object } json:
                    var nested = new Dictionary<string, object>();
                    foreach (var property in json.EnumerateObject())
                    {
                        // JSON nulls are dropped at the top level, as FromWireDocument does, but
                        // nested nulls stay.
                        var converted = JsonElementToObject(property.Value);
                        if (converted != null)
                        {
                            nested[property.Name] = converted;
                        }
                    }
                    return nested;
            }
            return null;
        }

        /// <summary>Converts a JSON element into plain dictionaries, lists and scalars.</summary>
        public static object JsonElementToObject(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (var property in el.EnumerateObject())
                    {
                        dict[property.Name] = JsonElementToObject(property.Value);
                    }
                    return dict;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (var item in el.EnumerateArray())
                    {
                        list.Add(JsonElementToObject(item));
                    }
                    return list;
                case JsonValueKind.String:
                    return el.GetString();
                case JsonValueKind.Number:
                    if (el.TryGetInt64(out long l))
                    {
                        return l;
                    }
                    if (el.TryGetDouble(out double d))
                    {
                        return d;
                    }
                    // A number too large for a double is kept as its raw text rather than lost.
                    return el.GetRawText();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
