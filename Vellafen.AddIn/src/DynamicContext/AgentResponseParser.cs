/*
 * Turns a model reply into the text shown to the user, and separately finds the protocol pieces
 * inside it: [ANSWER] sections, [ACTION] and [PLAN] tags, ACTION_JSON objects, and macro code in
 * [VBA] regions or ```vba fences. Parse chains the public strip helpers in a fixed order to build
 * CleanText. Other code, such as AgentResultPresenter, also calls those helpers one at a time.
 * JSON objects are located by a brace-matching scanner rather than a regex, so nested objects and
 * braces inside strings are handled. The class keeps no mutable state.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Parses the implementation agent's natural-language response into clean text and optional ACTION_JSON.
/// </summary>
public static class AgentResponseParser
{
    private const string ActionTag = "[ACTION]";
    private const string AnswerTag = "[ANSWER]";

    // Regex patterns for protocol parsing, built once and shared across messages
    private static readonly Regex VbaProtocolRegionRegex = new(@"\[VBA\]([\s\S]*?)\[/VBA\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lazy match removes each [PLAN]...[/PLAN] block on its own, so prose between two plan
    /// blocks survives; StrayPlanTagRegex then drops any unpaired tag left behind.
    /// </summary>
    private static readonly Regex PlanRegionRegex   = new(@"\[PLAN\][\s\S]*?\[/PLAN\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex StrayPlanTagRegex = new(@"\[/?PLAN\]",                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lazy body stops at the first closing fence, and Singleline lets that body span several
    /// lines.
    /// </summary>
    private static readonly Regex VbaFenceRegex     = new(@"```(?:vba|vb)\s*(.*?)```", RegexOptions.Singleline | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matched case-insensitively. When present, the removal range starts at the marker, so the
    /// label goes with its object.
    /// </summary>
    public const string ActionJsonMarker = "ACTION_JSON:";

    public const string VbaRegionOpenTag = "[VBA]";
    public const string VbaRegionCloseTag = "[/VBA]";

    /// <summary>
    /// A null reply is treated as empty. IsAction stays false and IsValidActionContract stays true;
    /// ActionTarget and GeneratedVbaCode are not set here.
    /// </summary>
    public static AgentResponseParseResult Parse(string rawText)
    {
        var text = rawText?.Trim() ?? "";
        // Checked on the full text before any cleaning, because it decides the fallback at the
        // end.
        var hasAnswerTag = text.IndexOf(AnswerTag, StringComparison.OrdinalIgnoreCase) >= 0;

        var result = new AgentResponseParseResult
        {
            RawText = text,
            IsAction = false,
            IsValidActionContract = true,
            // Advisory only: whether the prose proposes an agent handoff.
            ProposedAgentHandoff = ModeHandoff.Take(text).Proposed,
        };

        // The answer section is chosen first, so anything before the last [ANSWER] tag is dropped
        // before the remaining strip steps run.
        var clean = TakeUserFacingAnswer(text);
        clean = RemoveTag(clean, ActionTag);
        clean = RemoveTag(clean, AnswerTag);
        clean = StripActionJsonRegions(clean).Trim();
        clean = StripVbaProtocolRegions(clean).Trim();
        clean = RemoveMacroCodeFence(clean).Trim();

        result.CleanText = clean.Trim();

        // With no [ANSWER] tag, a reply that strips down to nothing (for example one that is only
        // a [VBA] block) shows the raw trimmed text instead of nothing. With an [ANSWER] tag, an
        // empty result stays empty.
        if (!hasAnswerTag && string.IsNullOrWhiteSpace(result.CleanText))
        {
            result.CleanText = text;
        }

        return result;
    }

    /// <summary>
    /// Repeats until no object is found, so several ACTION_JSON objects are all removed; each pass
    /// shortens the string, so the loop ends. Example: "Done. ACTION_JSON: {"targetScope":"part"}
    /// Thanks" becomes "Done.  Thanks".
    /// </summary>
    public static string StripActionJsonRegions(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        string s = text.Trim();
        while (true)
        {
            var json = TryFindActionJson(s, out int removeStart, out int removeEndExclusive);
            if (string.IsNullOrWhiteSpace(json) || removeStart < 0)
                break;

            s = s.Remove(removeStart, removeEndExclusive - removeStart).Trim();
        }

        return s;
    }

    /// <summary>
    /// If the text starts with a balanced JSON object, removes it and returns the remainder (for mixed "{...} plain text" model output).
    /// </summary>
    public static bool TryRemoveLeadingBalancedBraceObject(string text, out string remainder)
    {
        // On every false return the remainder is the input unchanged, or empty for null.
        remainder = text ?? "";
        if (string.IsNullOrWhiteSpace(text)) return false;

        int i = 0;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        if (i >= text.Length || text[i] != '{') return false;

        // The object is only brace-balanced, not parsed as JSON, and the remainder keeps its
        // leading whitespace: {"a":1} rest gives " rest".
        var balanced = ExtractBalancedJson(text, i, out int end);
        if (string.IsNullOrEmpty(balanced)) return false;

        remainder = end >= text.Length ? string.Empty : text.Substring(end);
        return true;
    }

    /// <summary>
    /// The last [ANSWER] tag is used. If the text after it is blank once ModeHandoff.Strip is
    /// applied, the whole text is returned, tag included, and callers remove the tag afterwards. A
    /// non-blank section is returned without that strip.
    /// </summary>
    public static string TakeUserFacingAnswer(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return text?.Trim() ?? "";

        var idx = text.LastIndexOf(AnswerTag, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return text;

        var after = text.Substring(idx + AnswerTag.Length);
        if (!string.IsNullOrWhiteSpace(ModeHandoff.Strip(after)))
            return after;
        return text;
    }

    /// <summary>
    /// Removes [PLAN] blocks with their content, but leaves ACTION_JSON objects and [VBA] regions
    /// in place.
    /// </summary>
    public static string StripProtocolMarkers(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text?.Trim() ?? "";

        var s = PlanRegionRegex.Replace(text, string.Empty);
        s = StrayPlanTagRegex.Replace(s, string.Empty);
        s = RemoveTag(s, ActionTag);
        s = RemoveTag(s, AnswerTag);
        return s.Trim();
    }

    public static string StripVbaProtocolRegions(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // Removes each paired region with its body; an opening tag with no closing tag stays as
        // text.
        return VbaProtocolRegionRegex.Replace(text, "").Trim();
    }

    /// <summary>
    /// Returns the first problem as a message, or null when both summaries are present. A target
    /// missing both summaries reports only executionSummary.
    /// </summary>
    public static string? ValidateActionContract(AgentActionTarget target)
    {
        if (target == null)
            return "Action metadata is missing.";
        if (string.IsNullOrWhiteSpace(target.ExecutionSummary))
            return "executionSummary is required.";
        if (string.IsNullOrWhiteSpace(target.FinalUserSummary))
            return "finalUserSummary is required.";
        return null;
    }

    /// <summary>
    /// Detects bare macro code written outside the recognised carriers. [VBA] regions and ```vba
    /// fences are removed first, so code already wrapped in them does not count.
    /// </summary>
    public static bool ContainsMacroCode(string text)
    {
        var s = text?.Trim();
        if (string.IsNullOrWhiteSpace(s)) return false;

        var stripped = StripKnownMacroCarriers(s);
        var normalized = stripped.Replace("\r\n", "\n");
        if (string.IsNullOrWhiteSpace(normalized)) return false;

        // A vbaSub header is enough on its own; a plain Sub header also needs End Sub somewhere in
        // the text.
        if (Regex.IsMatch(normalized, @"\bvbaSub\s+\w+\s*\(", RegexOptions.IgnoreCase))
            return true;
        if (Regex.IsMatch(normalized, @"\b(?:vba)?Sub\s+\w+\s*\(", RegexOptions.IgnoreCase)
            && normalized.IndexOf("End Sub", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        // Weak signals are scored, with eight points at most, and five are needed. Example: Option
        // Explicit, a Dim x As line, a Set x = line and Application.SldWorks give 1+1+1+2 = 5,
        // which is enough; MsgBox plus On Error alone give 2.
        int score = 0;
        if (Regex.IsMatch(normalized, @"^\s*Option Explicit\b", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            score++;
        if (Regex.IsMatch(normalized, @"^\s*Dim\s+\w+\s+As\s+", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            score++;
        if (Regex.IsMatch(normalized, @"^\s*Set\s+\w+\s*=", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            score++;
        if (normalized.IndexOf("Application.SldWorks", StringComparison.OrdinalIgnoreCase) >= 0)
            score += 2;
        if (normalized.IndexOf("On Error Resume Next", StringComparison.OrdinalIgnoreCase) >= 0
            || normalized.IndexOf("On Error GoTo", StringComparison.OrdinalIgnoreCase) >= 0)
            score++;
        if (normalized.IndexOf("MsgBox", StringComparison.OrdinalIgnoreCase) >= 0)
            score++;
        if (normalized.IndexOf("SelectByID2", StringComparison.OrdinalIgnoreCase) >= 0
            || normalized.IndexOf("FeatureByName", StringComparison.OrdinalIgnoreCase) >= 0
            || normalized.IndexOf("EditRebuild3", StringComparison.OrdinalIgnoreCase) >= 0)
            score++;

        return score >= 5;
    }

    private static string StripKnownMacroCarriers(string text)
    {
        var s = VbaProtocolRegionRegex.Replace(text, "");
        s = VbaFenceRegex.Replace(s, "");
        return s;
    }

    /// <summary>
    /// Only the first [VBA] region is checked. If its body is blank, the first ```vba or ```vb
    /// fence is used instead, and that path is logged. Returns null when neither gives non-blank
    /// code.
    /// </summary>
    public static string? ExtractMacroCode(string text)
    {
        var s = text?.Trim();
        if (string.IsNullOrWhiteSpace(s)) return null;

        var m = VbaProtocolRegionRegex.Match(s);
        if (m.Success)
        {
            var value = m.Groups[1].Value.Trim();
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        // Deprecated fallback only — new prompts must use [VBA]...[/VBA].
        var m2 = VbaFenceRegex.Match(s);
        if (!m2.Success) return null;

        var value2 = m2.Groups[1].Value.Trim();
        if (string.IsNullOrWhiteSpace(value2))
            return null;

        Vellafen.AddIn.Utils.Logger.Info("[AgentResponseParser] Macro extracted from legacy ```vba fence (no usable [VBA]...[/VBA] body). Prefer paired [VBA] tags in model output; telemetry for deprecation tracking.");
        return value2;
    }

    private static string? TryFindActionJson(string text, out int removeStart, out int removeEndExclusive)
    {
        removeStart = -1;
        removeEndExclusive = -1;
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Only the first marker counts, and the scan starts just past it. Without a marker, the
        // whole text is scanned for a bare object.
        int markerIdx = text.IndexOf(ActionJsonMarker, StringComparison.OrdinalIgnoreCase);
        int searchFrom = markerIdx >= 0 ? markerIdx + ActionJsonMarker.Length : 0;

        for (int i = searchFrom; i < text.Length; i++)
        {
            // Every '{' is tried as a start, including braces inside an earlier rejected
            // candidate, so a qualifying object nested in unrelated braces can still be found.
            if (text[i] != '{') continue;

            var candidate = ExtractBalancedJson(text, i, out int candidateEndExclusive);
            if (string.IsNullOrWhiteSpace(candidate)) continue;

            // A cheap text check before parsing: the targetScope key may appear anywhere in the
            // candidate, including in a nested object.
            if (candidate.IndexOf("\"targetScope\"", StringComparison.OrdinalIgnoreCase) < 0
                && candidate.IndexOf("'targetScope'", StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            try
            {
                using var _ = JsonDocument.Parse(candidate);
                // With a marker, the removal also covers the label and any text between it and the
                // object.
                removeStart = markerIdx >= 0 ? markerIdx : i;
                removeEndExclusive = candidateEndExclusive;
                return candidate;
            }
            catch
            {
                // Keep scanning; some models include unrelated brace content first.
            }
        }

        return null;
    }

    private static string RemoveTag(string text, string tag)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        return text.Replace(tag, "", StringComparison.OrdinalIgnoreCase).Trim();
    }

    private static string RemoveMacroCodeFence(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        return VbaFenceRegex.Replace(text, "").Trim();
    }

    private static string? ExtractBalancedJson(string text, int startIndex, out int endExclusive)
    {
        // On failure endExclusive stays at startIndex. Only double quotes open strings, and
        // backslash escapes count only inside them, so for {"a":"}"} the quoted brace leaves depth
        // unchanged and the whole object is returned. Input that runs out before depth returns to
        // zero gives null.
        endExclusive = startIndex;
        if (startIndex < 0 || startIndex >= text.Length || text[startIndex] != '{')
            return null;

        var sb = new StringBuilder();
        int depth = 0;
        bool inString = false;
        bool escaped = false;

        for (int i = startIndex; i < text.Length; i++)
        {
            char ch = text[i];
            sb.Append(ch);

            if (inString)
            {
                if (escaped) escaped = false;
                else if (ch == '\\') escaped = true;
                else if (ch == '"') inString = false;
                continue;
            }

            if (ch == '"') inString = true;
            else if (ch == '{') depth++;
            else if (ch == '}')
            {
                depth--;
                if (depth == 0)
                {
                    endExclusive = i + 1;
                    return sb.ToString();
                }
            }
        }

        return null;
    }
}
