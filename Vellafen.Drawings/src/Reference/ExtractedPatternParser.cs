/*
 * Turns free-form text that should hold one JSON drawing pattern into an ExtractedDrawingPattern
 * by trying looser and looser readings until one deserializes. It tries the whole text, then the
 * first fenced block as is, then that block cut to a balanced object after quote repair. Next it
 * tries the first balanced object in the raw text, and last the span from the first '{' to the
 * last '}' with the same repair. Every candidate goes through TryDeserialize, which swallows parse
 * errors and passes any result through AsHeard, so host-owned fields are reset whichever stage
 * wins. Blank input, or failure at every stage, gives null.
 */
using System.Text;
using System.Text.Json;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference;

public static class ExtractedPatternParser
{
    /// <summary>
    /// Case-insensitive names, trailing commas and comments are tolerated so that lightly malformed
    /// JSON still reads at the first stage.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    public static ExtractedDrawingPattern Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var parsed = TryDeserialize(text);
        if (IsUsable(parsed))
        {
            return parsed;
        }

        var fenced = ExtractFencedBlock(text);
        if (fenced != null)
        {
            parsed = TryDeserialize(fenced);
            if (IsUsable(parsed))
            {
                return parsed;
            }

            // Quotes are repaired before balancing because an unescaped interior quote flips the
            // balancer's in-string state, which would end the object early or never.
            parsed = TryDeserialize(ExtractBalancedObject(RepairInteriorQuotes(fenced)));
            if (IsUsable(parsed))
            {
                return parsed;
            }
        }

        // Covers JSON wrapped in prose with no fence: only the first object, up to its matching
        // brace, is read, and trailing text is ignored.
        parsed = TryDeserialize(ExtractBalancedObject(text));
        if (IsUsable(parsed))
        {
            return parsed;
        }

        var outermost = ExtractOutermostSpan(text);
        if (outermost != null)
        {
            parsed = TryDeserialize(ExtractBalancedObject(RepairInteriorQuotes(outermost)));
            if (IsUsable(parsed))
            {
                return parsed;
            }
        }

        return null;
    }

    private static bool IsUsable(ExtractedDrawingPattern p) => p != null;

    private static ExtractedDrawingPattern TryDeserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<ExtractedDrawingPattern>(json, Options);
            // A JSON literal null deserializes to null and is returned without going through
            // AsHeard.
            return parsed == null ? null : AsHeard(parsed);
        }
        catch
        {
            return null;
        }
    }

    private static ExtractedDrawingPattern AsHeard(ExtractedDrawingPattern parsed)
    {
        // The category and the fields the host fills itself are not taken from the reading.
        parsed.PartType = "unknown";
        // The remaining host-filled fields are cleared, the verdict and usability are rebuilt
        // through their Heard methods, and items whose key the host writes are dropped.
        parsed.PartTypeSource = null;
        parsed.TypeCheck = null;
        parsed.Sheet = null;
        parsed.FilledTitleBlockFields = null;
        parsed.PartTypeVerdict = ReferencePartTypeVerdict.Heard(parsed.PartTypeVerdict);
        parsed.Usability = ReferenceUsability.Heard(parsed.Usability);
        // A null Items list is left null rather than replaced.
        parsed.Items?.RemoveAll(item => ExtractedItem.IsWrittenByTheHost(item.Key));
        return parsed;
    }

    internal static string ExtractFencedBlock(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Whatever follows the opening fence on its own line, such as a language tag, is skipped,
        // because content starts after the next newline; a fence with no closing fence takes the
        // rest of the text.
        var open = text.IndexOf("```", StringComparison.Ordinal);
        if (open < 0)
        {
            return null;
        }

        var newlineAfterOpen = text.IndexOf('\n', open);
        if (newlineAfterOpen < 0)
        {
            return null;
        }

        var contentStart = newlineAfterOpen + 1;
        var close = text.IndexOf("```", contentStart, StringComparison.Ordinal);
        var content = close < 0
            ? text.Substring(contentStart)
            : text.Substring(contentStart, close - contentStart);

        return string.IsNullOrWhiteSpace(content) ? null : content;
    }

    internal static string ExtractOutermostSpan(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var open = text.IndexOf('{');
        var close = text.LastIndexOf('}');
        // Example: "} x {" has close before open, so no span is returned.
        if (open < 0 || close <= open)
        {
            return null;
        }

        return text.Substring(open, close - open + 1);
    }

    /// <summary>
    /// Copies from the first '{' until brace depth returns to zero, ignoring braces inside strings.
    /// If the text ends first, the unbalanced prefix is returned and will then fail to deserialize.
    /// </summary>
    internal static string ExtractBalancedObject(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var start = text.IndexOf('{');
        if (start < 0)
        {
            return null;
        }

        var sb = new StringBuilder(text.Length - start);
        var depth = 0;
        var inString = false;
        var escaped = false;

        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];

            if (inString)
            {
                if (escaped)
                {
                    sb.Append(c);
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                {
                    sb.Append(c);
                    escaped = true;
                    continue;
                }

                if (c == '"')
                {
                    sb.Append(c);
                    inString = false;
                    continue;
                }

                if (c < 0x20)
                {
                    sb.Append(c switch
                    {
                        '\n' => "\\n",
                        '\r' => "\\r",
                        '\t' => "\\t",
                        '\b' => "\\b",
                        '\f' => "\\f",
                        _ => "\\u" + ((int)c).ToString("x4"),
                    });
                    continue;
                }

                sb.Append(c);
                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    sb.Append(c);
                    continue;
                case '{':
                    depth++;
                    sb.Append(c);
                    continue;
                case '}':
                    depth--;
                    sb.Append(c);
                    if (depth == 0)
                    {
                        return sb.ToString();
                    }

                    continue;
                default:
                    sb.Append(c);
                    continue;
            }
        }

        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// Inside a string, a quote is kept as closing only when the next non-whitespace character is
    /// ',', ':', ']', '}' or the end of the text; any other quote is escaped. Example: {"n": "say
    /// "hi" now"} becomes {"n": "say \"hi\" now"}, since the quotes around hi are followed by 'h'
    /// and by " n", while the last is followed by '}'.
    /// </summary>
    internal static string RepairInteriorQuotes(string candidate)
    {
        if (string.IsNullOrEmpty(candidate))
        {
            // Null input comes back as an empty string, which TryDeserialize then treats as
            // nothing to read.
            return candidate ?? "";
        }

        var sb = new StringBuilder(candidate.Length + 16);
        var inString = false;
        var escaped = false;

        for (var i = 0; i < candidate.Length; i++)
        {
            var c = candidate[i];

            if (!inString)
            {
                sb.Append(c);
                if (c == '"')
                {
                    inString = true;
                }
                continue;
            }

            if (escaped)
            {
                sb.Append(c);
                escaped = false;
                continue;
            }

            if (c == '\\')
            {
                sb.Append(c);
                escaped = true;
                continue;
            }

            if (c == '"')
            {
                if (NextNonWhitespaceClosesString(candidate, i + 1))
                {
                    sb.Append('"');
                    inString = false;
                }
                else
                {
                    sb.Append("\\\"");
                }
                continue;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    private static bool NextNonWhitespaceClosesString(string s, int from)
    {
        for (var i = from; i < s.Length; i++)
        {
            var ch = s[i];
            if (!char.IsWhiteSpace(ch))
            {
                return ch is ',' or ':' or ']' or '}';
            }
        }
        // Reaching the end of the text counts as closing, so a final quote still ends its string.
        return true;
    }

}
