using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// The final gate between the model and the engineer.
    /// Raw VBA, the agent's own action payloads and internal control tokens
    /// are never engineer-facing; they are stripped from the text before it
    /// is displayed. Descriptions of WHAT will be built
    /// ("I'm creating a 12 mm hole in the boss") are untouched.
    /// </summary>
    public static class EngineerFacingChatSanitizer
    {
        /// <summary>
        /// Returned both when every character of the reply was protocol and when excision leaves
        /// only code, so the engineer never sees an empty bubble.
        /// </summary>
        public const string MacroLeakFallbackMessage =
            "I'm handling the automation internally and not showing raw VBA in chat.";

        private const string ActionJsonMarker = "ACTION_JSON:";

        /// <summary>
        /// Characters inspected on each side of an en dash; "12.5mm – 20" needs the digit and unit
        /// to fall within 8 characters before the dash.
        /// </summary>
        private const int RangeOperandWindow = 8;

        /// <summary>
        /// Null, empty or whitespace input yields an empty string, not the fallback message; only
        /// text that existed and was all mechanics turns into the fallback.
        /// </summary>
        public static string Sanitize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var s = raw.Trim();

            // First: strip the VBA protocol regions.
            s = AgentResponseParser.StripVbaProtocolRegions(s);
            // Also strip ANY vba fence.
            s = VbaMarkdownFence.Replace(s, string.Empty);
            // A json fence whose body is the agent's own ACTION protocol object
            // is as much mechanics as a vba fence. Strip ONLY action payloads:
            // a json fence quoting a part file is wire content and must survive.
            s = JsonMarkdownFence.Replace(s, m => IsInternalActionPayload(m.Value) ? string.Empty : m.Value);
            // Order matters: strip markers BEFORE the macro check
            s = AgentResponseParser.StripProtocolMarkers(s);
            // Runs after StripProtocolMarkers and before the macro check, so a leftover
            // ACTION_JSON body cannot add its words to the keyword score.
            s = AgentResponseParser.StripActionJsonRegions(s);
            // Control tokens are removed before blank runs collapse, so a token on its own line
            // leaves no extra gap.
            s = ScrubInternalMechanics(s);
            s = CollapseBlankRuns(s);

            // If all content was protocol, return fallback
            if (string.IsNullOrWhiteSpace(s))
                return MacroLeakFallbackMessage;

            // Routines are cut out before any refusal, so a reply that mixes prose and a leaked
            // Sub keeps its prose.
            if (RemainingTextLooksLikeMacroSpill(s))
            {
                // Cut the leaked macro out and keep the prose around it;
                // refuse only when nothing clean is left.
                s = ExciseMacroSpill(s);
                // A second check catches code not shaped as a routine or paragraph, such as stray
                // Dim lines scattered through prose.
                if (string.IsNullOrWhiteSpace(s) || RemainingTextLooksLikeMacroSpill(s))
                    return MacroLeakFallbackMessage;
            }

            // Dash softening runs last, on text that is already final, so the comma clean-up
            // cannot join two fragments left by earlier stripping.
            return SoftenEmDashes(s.Trim());
        }

        /// <summary>
        /// Is this fenced payload the agent's own ACTION protocol object
        /// rather than content the engineer should see? A json fence quoting
        /// a part file, a parts list or other wire content carries none of the
        /// markers below and must survive.
        /// </summary>
        internal static bool IsInternalActionPayload(string fence)
        {
            // A protocol marker anywhere in the fence (prose around it included)
            // means the agent's own machinery leaked in a json costume.
            if (fence.IndexOf(ActionJsonMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // A bare (un-marked) action object: a balanced {...} whose REAL
            // JSON shape is an object with a targetScope property. Matching the
            // property TEXT alone would strip a quoted file that merely
            // mentions the word.
            for (var i = 0; i < fence.Length; i++)
            {
                // Every '{' is tried as a start, so an action object nested inside prose or a
                // wrapper array is still found.
                if (fence[i] != '{')
                    continue;
                var end = EndOfBalancedBraceObject(fence, i);
                // An unclosed brace is skipped instead of ending the scan; a later balanced object
                // can still match.
                if (end < 0)
                    continue;
                var candidate = fence.Substring(i, end - i);
                // This text check is a cheap filter before JSON parsing; the actual decision comes
                // from the parsed shape.
                if (candidate.IndexOf("targetScope", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                try
                {
                    using var doc = JsonDocument.Parse(candidate);
                    // Only a top-level property counts. A targetScope buried in a nested object,
                    // or sitting inside a string value, does not mark the payload.
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("targetScope", out _))
                        return true;
                }
                catch (JsonException) { /* not valid JSON – not an action object */ }
            }

            // Anything not recognised as an action payload is kept, so an unknown json fence is
            // shown rather than hidden.
            return false;
        }

        /// Index one past the `}` closing the `{` at `openIdx`; -1 if the
        /// fence opens an object it never closes.
        private static int EndOfBalancedBraceObject(string s, int openIdx)
        {
            var depth = 0;
            var inString = false;
            // Quote and escape state are tracked so braces inside JSON strings such as "a}b" do
            // not change the depth.
            var escaped = false;
            for (var i = openIdx; i < s.Length; i++)
            {
                var c = s[i];
                if (inString)
                {
                    if (escaped)
                        escaped = false;
                    else if (c == '\\')
                        escaped = true;
                    else if (c == '"')
                        inString = false;
                }
                else if (c == '"')
                    inString = true;
                else if (c == '{')
                    depth++;
                else if (c == '}' && --depth == 0)
                    return i + 1;
            }
            return -1;
        }

        /// <summary>
        /// Cut leaked macro text out while keeping genuine prose. Whole
        /// Sub/Function routines are removed first; if the rest still looks
        /// like code, blank-line blocks that look like code are removed and
        /// the surrounding paragraphs survive.
        /// </summary>
        internal static string ExciseMacroSpill(string text)
        {
            // Each routine becomes a newline, so the prose on either side stays in separate
            // paragraphs instead of running together.
            var s = MacroRoutineSpan.Replace(text, "\n");
            if (!RemainingTextLooksLikeMacroSpill(s))
                return CollapseBlankRuns(s).Trim();

            // Blocks are judged one at a time, so a prose paragraph is kept even when its
            // neighbour scored as code.
            var kept = BlankLineSplit.Split(s)
                .Where(block => !RemainingTextLooksLikeMacroSpill(block))
                .ToList();
            return CollapseBlankRuns(string.Join("\n\n", kept)).Trim();
        }

        /// <summary>
        /// Last display-time pass over model prose: em and en dashes become
        /// a comma-space that collapses with punctuation already against it;
        /// an en dash joining a numeric range ("10–20 mm") is kept.
        /// Inline code spans are left alone.
        /// </summary>
        private static string SoftenEmDashes(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            // Only even-indexed segments of the code-preserving split are
            // prose outside a code span; odd segments (captured code spans)
            // pass through unchanged.
            var parts = CodeRegion.Split(text);
            // CodeRegion has one capture group, so Split puts each matched code span at an odd
            // index.
            var sb = new StringBuilder();
            for (var i = 0; i < parts.Length; i++)
                sb.Append(i % 2 == 0 ? SoftenSegment(parts[i]) : parts[i]);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// The en dash doubles as a numeric range operator ("10–20 mm"): it
        /// is kept when a number with an optional unit ends the text just
        /// before it and a number (optionally led by a currency or
        /// approximation sign) starts the text just after it, each looked for
        /// within <see cref="RangeOperandWindow"/> characters.
        /// </summary>
        private static bool JoinsNumericRange(string s, Match m)
        {
            // The left window is clipped at the start of the string; a dash at index 3 examines
            // only 3 characters.
            var left = s.Substring(Math.Max(0, m.Index - RangeOperandWindow), Math.Min(RangeOperandWindow, m.Index));
            var rightStart = m.Index + m.Length;
            var right = s.Substring(rightStart, Math.Min(RangeOperandWindow, s.Length - rightStart));
            return RangeOperandLeft.IsMatch(left) && RangeOperandRight.IsMatch(right);
        }

        private static string SoftenSegment(string s)
        {
            // The pattern eats the whitespace around the dash: "hole — deep" becomes "hole, deep".
            s = EmDash.Replace(s, ", ");
            // The lambda reads s before it is reassigned, so match indices always refer to the
            // text the en-dash regex is scanning.
            s = EnDash.Replace(s, m => JoinsNumericRange(s, m) ? m.Value : ", ");
            // Collapse comma pile-ups left by the replacements.
            s = CommaRun.Replace(s, ",");
            // Handles "A, , B" left by a dash next to an existing comma: it becomes "A, B".
            s = CommaSpaceComma.Replace(s, ", ");
            // Drop whitespace stranded before a comma.
            s = SpaceBeforeComma.Replace(s, ",");
            return s;
        }

        /// <summary>
        /// Internal control tokens never reach the engineer: each token and
        /// its trailing separator are removed, so prose around them survives.
        /// </summary>
        private static string ScrubInternalMechanics(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text ?? string.Empty;

            return InternalControlTokens.Replace(text, string.Empty);
        }

        /// <summary>
        /// Collapse runs of three or more newlines (left behind when a
        /// fence is removed mid-answer) down to a paragraph break.
        /// </summary>
        private static string CollapseBlankRuns(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;
            // Line endings are normalised first so that "\r\n\r\n\r\n" counts as three newlines
            // and collapses as well.
            return Regex.Replace(text.Replace("\r\n", "\n").Replace("\r", "\n").Trim(), "\\n{3,}", "\n\n", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Does the remaining text still look like code?
        /// </summary>
        private static bool RemainingTextLooksLikeMacroSpill(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var normalized = text.Replace("\r\n", "\n");

            if (AgentResponseParser.ContainsMacroCode(normalized))
                return true;

            var macroKeywordScore = MacroKeywordScore(normalized);
            // The threshold is 4. A lone vbaSub scores 3 and is not enough; vbaSub together with
            // MsgBox reaches 4.
            return macroKeywordScore >= 4;
        }

        /// <summary>
        /// Count macro tokens, NOT line-shape proxies. A line shaped as
        /// ```&lt;ident&gt; =``` is not thereby evidence: engineer arithmetic
        /// ("r = half the chord") has the same shape. The application-root
        /// prefix and the vbaSub name weigh more than the other tokens.
        /// </summary>
        private static int MacroKeywordScore(string normalized)
        {
            var score = 0;
            // Line-anchored patterns need Multiline so that "Dim x As" in the middle of a reply
            // still matches at the start of its line.
            if (Regex.IsMatch(normalized, @"^\s*Option Explicit\b", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                score++;
            if (Regex.IsMatch(normalized, @"^\s*Dim\s+\w+\s+As\s+", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                score++;
            if (Regex.IsMatch(normalized, @"^\s*Set\s+\w+\s*=", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                score++;
            if (normalized.Contains("Application.SldWorks", StringComparison.OrdinalIgnoreCase))
                score += 2;
            if (Regex.IsMatch(normalized, @"\bvbaSub\b", RegexOptions.IgnoreCase))
                score += 3;
            if (normalized.Contains("On Error Resume Next", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("On Error GoTo", StringComparison.OrdinalIgnoreCase))
                score++;
            if (normalized.Contains("MsgBox", StringComparison.OrdinalIgnoreCase))
                score++;
            if (normalized.Contains("SelectByID2", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("FeatureByName", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("EditRebuild3", StringComparison.OrdinalIgnoreCase))
                score++;
            return score;
        }

        private static readonly Regex VbaMarkdownFence = new Regex(
            @"```\s*(?:vba|vb)\s*\r?\n?([\s\S]*?)```",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex JsonMarkdownFence = new Regex(
            @"```\s*json\s*[\s\S]*?```",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex MacroRoutineSpan = new Regex(
            @"(?:^|\n)[ \t]*(?:private\s+|public\s+)?(?:sub|function)\s+\w+\s*\([\s\S]*?\bend\s+(?:sub|function)\b[ \t]*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex BlankLineSplit = new Regex(@"\n[ \t]*\n", RegexOptions.CultureInvariant);

        private static readonly Regex EmDash = new Regex(@"\s*—\s*", RegexOptions.CultureInvariant);
        private static readonly Regex EnDash = new Regex(@"\s*–\s*", RegexOptions.CultureInvariant);
        private static readonly Regex CommaRun = new Regex(@",{2,}", RegexOptions.CultureInvariant);
        private static readonly Regex CommaSpaceComma = new Regex(@",\s*,", RegexOptions.CultureInvariant);
        private static readonly Regex SpaceBeforeComma = new Regex(@"\s+,", RegexOptions.CultureInvariant);
        private static readonly Regex CodeRegion = new Regex(@"(```[\s\S]*?```|`[^`\n]*`)", RegexOptions.CultureInvariant);

        // Range operands: on the left a digit with an optional unit
        // (letters, %, °) right before the dash; on the right an optional
        // currency or approximation sign and up to two letters, then a digit.
        private static readonly Regex RangeOperandLeft = new Regex(@"\d[\p{L}%°]{0,4}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Up to two leading letters allow forms such as "M8"; currency or diameter signs allow
        /// "$5" or "⌀12".
        /// </summary>
        private static readonly Regex RangeOperandRight = new Regex(@"^[\p{Sc}⌀~≈]{0,2}\p{L}{0,2}\d", RegexOptions.CultureInvariant);

        // Internal control tokens — "SEMANTIC_LOCK —", "UNDO_BLOCKED:" — are
        // execution bookkeeping, not prose: the token and a trailing
        // separator are removed, so the narration around it survives.
        private static readonly Regex InternalControlTokens = new Regex(
            @"\b(?:SEMANTIC_LOCK|UNDO_BLOCKED|POST_MUTATION|PLAN_INCOMPLETE|HARD_STOP)\b"
            + @"\s*(?:[—–:\-]\s*)?",
            RegexOptions.CultureInvariant);
    }
}
