using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.Shared
{
    public sealed record PersistedAttachmentWire(
        string AttachmentId,
        string S3Key,
        string FileName,
        string ContentType,
        long SizeBytes);

    /// <summary>
    /// JSON helpers for assistant <see cref="ModelPart"/> lists and tool arguments.
    /// </summary>
    public static class ModelJson
    {
        public const string EmptyObjectJson = "{}";

        public static JsonObject EmptyObject()
        {
            return new JsonObject();
        }

        public static JsonNode From(object value)
        {
            return value == null ? null : JsonSerializer.SerializeToNode(value);
        }

        public static JsonObject ObjectFrom(object value)
        {
            return From(value) as JsonObject;
        }

        /// <summary>
        /// Normalizes an arguments payload from a model tool call: plain JSON, JSON encoded inside a JSON string,
        /// and omitted arguments (→ empty object).
        /// </summary>
        public static JsonNode ParseToolArguments(string json)
        {
            return ParseToolArguments(json, out _);
        }

        /// <summary>
        /// Like <see cref="ParseToolArguments(string)"/> but reports invalid JSON explicitly.
        /// </summary>
        public static JsonNode ParseToolArguments(string json, out string parseError)
        {
            parseError = null;
            // Omitted or blank arguments count as no arguments, not as an error, so parseError
            // stays null.
            if (string.IsNullOrWhiteSpace(json))
                return EmptyObject();
            try
            {
                using var doc = JsonDocument.Parse(json);
                return FromArgumentsRoot(doc.RootElement);
            }
            catch (Exception ex)
            {
                parseError = ex.Message;
                return EmptyObject();
            }
        }

        static JsonNode FromArgumentsRoot(JsonElement root)
        {
            // A null or absent root yields an empty object, so callers can always treat the
            // arguments as an object-like payload.
            if (root.ValueKind == JsonValueKind.Undefined
                || root.ValueKind == JsonValueKind.Null)
                return EmptyObject();

            if (root.ValueKind != JsonValueKind.String)
                return Normalized(root);

            var str = root.GetString() ?? "";
            var trimmed = str.TrimStart();
            // Only strings beginning with '{' or '[' are tried as nested JSON; plain text such as
            // "42" or "true" stays a string instead of turning into a number or boolean.
            if (trimmed.Length == 0 || (trimmed[0] != '{' && trimmed[0] != '['))
                return Normalized(root);

            try
            {
                using var nested = JsonDocument.Parse(str);
                // A string that starts like JSON but parses to a scalar, or fails to parse, is
                // kept as the original string value rather than replaced, so callers still see
                // what the model sent.
                return nested.RootElement.ValueKind == JsonValueKind.Object || nested.RootElement.ValueKind == JsonValueKind.Array
                    ? Normalized(nested.RootElement)
                    : Normalized(root);
            }
            catch (JsonException)
            {
                return Normalized(root);
            }
        }

        /// <summary>Copies a node tree so the result does not retain references from another node graph.</summary>
        public static JsonNode Normalized(JsonNode node)
        {
            if (node == null)
                return null;
            // Round-trips through text so the copy has no parent and can be attached to another
            // tree.
            using var doc = JsonDocument.Parse(node.ToJsonString());
            return Normalized(doc.RootElement);
        }

        /// <summary>
        /// Rebuilds the tree from primitive values only, so every number is a long or a double and
        /// every node is newly created, never a parsed element still tied to a disposed document.
        /// </summary>
        static JsonNode Normalized(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                {
                    var obj = new JsonObject();
                    foreach (var p in element.EnumerateObject())
                        obj[p.Name] = Normalized(p.Value);
                    return obj;
                }
                case JsonValueKind.Array:
                {
                    var arr = new JsonArray();
                    foreach (var item in element.EnumerateArray())
                        arr.Add(Normalized(item));
                    return arr;
                }
                case JsonValueKind.String:
                    return JsonValue.Create(element.GetString() ?? "");
                case JsonValueKind.Number:
                    return JsonValue.Create(WholeOrFractional(element));
                case JsonValueKind.True:
                    return JsonValue.Create(true);
                case JsonValueKind.False:
                    return JsonValue.Create(false);
                default:
                    // JSON null and any other kind become a null node, so null properties and
                    // array items are kept as nulls.
                    return null;
            }
        }

        static object WholeOrFractional(JsonElement number)
        {
            if (number.TryGetInt64(out var i))
                return i;
            // A number that fits neither long nor double falls back to 0.
            if (!number.TryGetDouble(out var d))
                return 0d;
            // Whole doubles inside the long range become longs, so 3.0 and 3 compare and serialize
            // alike; 1e300 or 2.5 stay doubles.
            return double.IsInteger(d) && d >= long.MinValue && d <= long.MaxValue
                ? (long)d
                : d;
        }

        public static readonly JavaScriptEncoder ModelReadableEncoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

        public static readonly JsonSerializerOptions ModelReadable = new JsonSerializerOptions(JsonSerializerOptions.Default)
        {
            Encoder = ModelReadableEncoder
        };

        /// <summary>
        /// Model-facing tool result payload: text of the parts, or their JSON where a part has no text.
        /// </summary>
        public static string ToolResultToJsonString(IReadOnlyList<ModelPart> parts)
        {
            if (parts == null || parts.Count == 0)
                return EmptyObjectJson;

            var tandemText = new List<string>();
            foreach (var part in parts)
            {
                // Text takes priority over JSON for the same part; parts with neither are skipped.
                if (!string.IsNullOrEmpty(part.Text))
                {
                    tandemText.Add(part.Text);
                    continue;
                }
                var embedded = part.Json;
                if (embedded != null)
                    tandemText.Add(embedded.ToJsonString(ModelReadable));
            }

            // With nothing to report the model still receives "{}", never an empty string.
            return tandemText.Count > 0
                ? string.Join("\n", tandemText)
                : EmptyObjectJson;
        }

        /// <summary>Character count of the node's JSON text.</summary>
        public static long CharacterCount(JsonNode node)
        {
            // Counts UTF-16 chars of the compact JSON text; a null node counts as 0.
            return node?.ToJsonString().Length ?? 0;
        }

        /// <summary>
        /// Parses a tool arguments node. If it is a JSON string whose contents
        /// are JSON objects or arrays, parses those contents.
        /// </summary>
        public static JsonNode ArgumentsToNode(JsonNode arguments)
        {
            return ArgumentsToNode(arguments, out _);
        }

        /// <summary>
        /// Like <see cref="ArgumentsToNode(JsonNode)"/> but reports invalid JSON explicitly.
        /// </summary>
        public static JsonNode ArgumentsToNode(JsonNode arguments, out string parseError)
        {
            parseError = null;
            if (arguments == null)
                return EmptyObject();
            // A string node is parsed as its contents; any other node is reparsed from its JSON
            // text, which also unwraps strings nested one level.
            var raw = arguments is JsonValue jv && jv.TryGetValue(out string s)
                ? s ?? ""
                : arguments.ToJsonString();
            return ParseToolArguments(raw, out parseError);
        }

        /// <summary>
        /// Parses JSON carried in a string node; returns null if the node is not a string or is empty/invalid.
        /// </summary>
        public static JsonNode DecodedIfJsonString(JsonNode input)
        {
            if (input is not JsonValue jv || !jv.TryGetValue(out string str) || string.IsNullOrWhiteSpace(str))
                return null;
            var parsed = ArgumentsToNode(JsonValue.Create(str), out var parseError);
            // Only a clean parse counts; an unparseable string gives null rather than the
            // empty-object fallback.
            return parseError != null ? null : parsed;
        }
    }

    /// <summary>
    /// Outcome of reading one model turn: either a decoded request or a fault.
    /// </summary>
    public readonly record struct ModelTurnRead(ModelTurnRequest Request, string Fault)
    {
        /// <summary>
        /// A rejected read never carries a request; Fault is set only when Request is null.
        /// </summary>
        public static ModelTurnRead Rejected(string fault) => new ModelTurnRead(null, fault);
    }
}
