/*
 * Builds the final summary shown to the user after an agent run. It reuses AgentResponseParser's
 * strip helpers to remove tags, action JSON and code, then filters what is left line by line.
 * FormatFinalSummary uses the model text first, then the fallback, then a fixed success or failure
 * sentence.
 */
using System;
using System.Text.RegularExpressions;

namespace Vellafen.AddIn.Core.DynamicContext;

public static class AgentResultPresenter
{
    // Safety valve for a pathologically long answer. Sized so any ordinary answer --
    // including one carrying a few table previews -- appears whole.
    private const int MaxOutputChars = 60000;

    public static string FormatFinalSummary(
        string? modelText,
        bool success,
        string? fallback = null)
    {
        var body = PrepareSummaryBody(modelText);
        if (string.IsNullOrWhiteSpace(body))
            body = PrepareSummaryBody(fallback);

        if (string.IsNullOrWhiteSpace(body))
        {
            if (!success)
                return "The requested CAD change could not be completed.";
            return "Completed the requested CAD change.";
        }

        // Example: a 60,500-character body keeps its first 60,000 characters (fewer if trailing
        // whitespace is trimmed) and reports 500 more; the added note puts the result slightly
        // past the cap.
        if (body.Length > MaxOutputChars)
        {
            var overflow = body.Length - MaxOutputChars;
            body = body.Substring(0, MaxOutputChars).TrimEnd()
                 + $"\n\n**This answer was cut off — {overflow:N0} more characters were not shown.** "
                 + "Ask for the remainder, or narrow the request.";
        }

        return body;
    }

    private static string PrepareSummaryBody(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // The nested calls run from the inside out: newlines are unified, the answer section is
        // chosen, [VBA] regions and ```json, ```vba or ```vb fences are removed with their
        // contents, plan and tag markers are dropped, ACTION_JSON objects are stripped, and an
        // Error: prefix is removed at any line start.
        var normalized = Regex.Replace(
            AgentResponseParser.StripActionJsonRegions(
                AgentResponseParser.StripProtocolMarkers(
                    Regex.Replace(
                        AgentResponseParser.StripVbaProtocolRegions(
                            AgentResponseParser.TakeUserFacingAnswer(text.Replace("\r\n", "\n").Replace("\r", "\n").Trim())),
                        @"```(?:json|vba|vb)\b[\s\S]*?```",
                        string.Empty,
                        RegexOptions.IgnoreCase))),
            @"^\s*Error:\s*",
            string.Empty,
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        normalized = Regex.Replace(normalized, @"\n{3,}", "\n\n");

        var lines = normalized.Split('\n');
        var keptLines = new System.Collections.Generic.List<string>();

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();

            // A run of blank lines becomes one empty line, and no blank is added before the first
            // kept line.
            if (string.IsNullOrWhiteSpace(line))
            {
                if (keptLines.Count > 0 && keptLines[^1] != "")
                    keptLines.Add(""); // keep one blank between paragraphs
                continue;
            }

            if (IsInternalLine(line))
                continue;

            // Kept lines are fully trimmed, so indentation is lost.
            keptLines.Add(line.Trim());
        }

        while (keptLines.Count > 0 && string.IsNullOrWhiteSpace(keptLines[0]))
            keptLines.RemoveAt(0);

        while (keptLines.Count > 0 && string.IsNullOrWhiteSpace(keptLines[^1]))
            keptLines.RemoveAt(keptLines.Count - 1);

        return keptLines.Count == 0
            ? string.Empty
            : string.Join("\n", keptLines).Trim();
    }

    /// <summary>
    /// Hides any line that mentions ACTION_JSON anywhere, or that begins with "reasoning" in any
    /// letter case, such as "Reasoning: ...".
    /// </summary>
    private static bool IsInternalLine(string line)
    {
        if (line.Contains("ACTION_JSON", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("reasoning", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
