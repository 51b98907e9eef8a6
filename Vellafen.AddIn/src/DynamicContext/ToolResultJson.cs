using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Reads fields out of a tool's result JSON.
    ///
    /// Every call here is a single property's value of the top-level object, so a value the tool
    /// echoed in free text has no way to be found. The result must <i>be</i> a JSON object, not
    /// merely contain a string that resembles one.
    /// </summary>
    public static class ToolResultJson
    {
        /// <summary>
        /// Returns a document only when the root is a JSON object; the caller owns it and must
        /// dispose it. Blank input, unparseable text and any non-object root give null.
        /// </summary>
        public static JsonDocument TryParseRootObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            JsonDocument document;
            // Any parse failure is treated as "not a result object" rather than propagated, so
            // readers can fall back to their empty answers.
            try
            {
                document = JsonDocument.Parse(json);
            }
            catch
            {
                return null;
            }

            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                // The document is pooled memory, so a rejected root must be released here because
                // the caller never sees it.
                document.Dispose();
                return null;
            }

            return document;
        }

        /// <summary>
        /// The string elements of <paramref name="root"/>'s <paramref name="key"/> array. Non-strings
        /// and blanks are dropped.
        /// </summary>
        public static IReadOnlyList<string> StringsAt(JsonElement root, string key)
        {
            // A missing key and a key holding a non-array both read as an empty list, never null.
            if (!root.TryGetProperty(key, out JsonElement array) || array.ValueKind != JsonValueKind.Array)
            {
                return new List<string>();
            }

            return array
                .EnumerateArray()
                .Where(value => value.ValueKind == JsonValueKind.String)
                .Select(value => value.GetString())
                .OfType<string>()
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList();
        }

        public static IReadOnlyList<string> StringsAt(string json, string key)
        {
            using JsonDocument document = TryParseRootObject(json);
            // A declared-null using is allowed, so an unparseable result yields an empty list
            // without throwing.
            return document is null ? new List<string>() : StringsAt(document.RootElement, key);
        }

        /// <summary>
        /// The <c>errorType</c> a failed tool result carries, or <c>null</c> when the result is not
        /// a JSON object or carries none.
        /// </summary>
        public static string ReadErrorType(string json)
        {
            using JsonDocument document = TryParseRootObject(json);
            // A non-string errorType such as a number reads as null, the same as an absent one.
            return document is not null && document.RootElement.TryGetProperty("errorType", out JsonElement type)
                && type.ValueKind == JsonValueKind.String
                ? type.GetString()
                : null;
        }

        /// <summary>
        /// The result's own <c>success</c> flag and <c>error</c> message, read as properties of the
        /// top-level object. Returns <c>false</c> when the result is not a JSON object or carries no
        /// boolean <c>success</c> flag.
        /// </summary>
        public static bool TryReadSuccess(string json, out bool success, out string error)
        {
            success = false;
            error = null;

            using JsonDocument document = TryParseRootObject(json);
            if (document is null)
            {
                return false;
            }

            // The error message is read even when the success flag is missing, so the out value
            // can be set while the method returns false.
            if (document.RootElement.TryGetProperty("error", out JsonElement message)
                && message.ValueKind == JsonValueKind.String)
            {
                error = message.GetString();
            }

            // Only a JSON boolean counts; "true" as a string or 1 leaves success false and returns
            // false.
            if (document.RootElement.TryGetProperty("success", out JsonElement flag)
                && (flag.ValueKind == JsonValueKind.True || flag.ValueKind == JsonValueKind.False))
            {
                success = flag.ValueKind == JsonValueKind.True;
                return true;
            }

            return false;
        }
    }
}
