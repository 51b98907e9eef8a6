using System;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Finds the end of a complete top-level JSON object at the front of a byte span —
/// linear, and exact about strings and escapes.
/// </summary>
/// <remarks>
/// Why not brace counting. The VBA body is a JSON string full of structural
/// characters and <c>\"</c> escapes. System.Text.Json understands strings natively and
/// rejects malformed documents with one exception, which this method reports as false.
/// </remarks>
internal static class Utf8JsonRootObjectScanner
{
    /// <summary>
    /// True when <paramref name="utf8"/> starts — ignoring leading whitespace — with one
    /// complete top-level JSON object. <c>bytesConsumed</c> is how many bytes it spans.
    /// Anything that is not a fully closed top-level object returns false (still waiting
    /// for more data).
    /// </summary>
    /// <param name="isFinalBlock">
    /// Pass true only when no more bytes can arrive; a truncated object is then malformed
    /// rather than incomplete.
    /// </param>
    public static bool TryGetCompleteRootObjectPrefix(
        ReadOnlySpan<byte> utf8, bool isFinalBlock, out int bytesConsumed)
    {
        // Zero until a root object closes, so every false return reports nothing consumed.
        bytesConsumed = 0;

        // An empty buffer has no first token; the reader would only report end of data.
        if (utf8.IsEmpty)
        {
            return false;
        }

        // Comments and trailing commas stay off (the model never emits them).
        var options = new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Disallow,
            AllowTrailingCommas = false,
        };
        // With isFinalBlock false, a truncated prefix ends the reads instead of throwing.
        var state = new JsonReaderState(options);
        // The reader treats every byte after the closing brace as trailing; returning as soon as
        // the root closes keeps those bytes out of the count.
        var reader = new Utf8JsonReader(utf8, isFinalBlock, state);

        try
        {
            // First token must exist and must open an object.
            if (!reader.Read())
            {
                // No token yet: empty (beyond whitespace) or only whitespace so far.
                return false;
            }

            if (reader.TokenType != JsonTokenType.StartObject)
            {
                // The top-level value is not an object — not our mode.
                return false;
            }

            // We are already inside the root object; depth 1 means "this object".
            var depth = 1;

            // Read returns false when the buffer runs out mid-value with isFinalBlock false, which
            // falls through to the waiting result.
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.StartObject:
                    case JsonTokenType.StartArray:
                        depth++;
                        break;

                    case JsonTokenType.EndObject:
                    case JsonTokenType.EndArray:
                        depth--;
                        // Objects and arrays share one counter because the reader already rejects
                        // mismatched closers, so depth alone shows when the root closes.
                        if (depth == 0)
                        {
                            // This end token closed the root object — the root value
                            // is now complete. BytesConsumed points after the '}'.
                            bytesConsumed = (int)reader.BytesConsumed;
                            // For the bytes {"a":[1]}xyz, the scan stops at the brace and reports
                            // 9 without ever reading xyz.
                            return true;
                        }
                        break;

                    // Scalars (strings, numbers, true/false/null) and property names
                    // do not change depth; deeper structure is handled when opened.
                }
            }
        }
        catch (JsonException)
        {
            // Malformed bytes in the buffer — caller cannot prefix-parse.
            return false;
        }

        // Buffer ended before the matching end —
        // still waiting for more bytes.
        return false;
    }
}
