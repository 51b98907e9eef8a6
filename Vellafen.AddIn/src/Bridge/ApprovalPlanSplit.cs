using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge
{
    /// <summary>
    /// Splits the plan-pass answer into a spoken summary and the step texts the
    /// plan card lists one by one.
    /// </summary>
    /// <remarks>
    /// A bulleted or numbered line is a step; a line that is not a step and
    /// comes before the first step folds into the summary.
    /// </remarks>
    internal static class ApprovalPlanSplit
    {
        /// <summary>
        /// The instruction the plan pass is asked under so the model lists one
        /// step per line.
        /// </summary>
        internal const string AsksForOneStepPerLine = "Before changing anything, briefly outline the specific modeling steps you will take to fulfill this request as a numbered list, one step per line, then stop and wait for approval. Do NOT modify the model.";

        /// <summary>
        /// Doubles as a marker: Of reports that no work was named whenever the summary equals this
        /// text.
        /// </summary>
        private const string SummaryWhenThePlanNamesNone = "Review the planned changes before they run.";

        /// <summary>
        /// A step is a bullet ("-", "*", "•") or a number followed by "." or ")", then whitespace
        /// and text; "1. Extrude base" yields "Extrude base". The pattern runs on trimmed lines.
        /// </summary>
        private static readonly Regex StepLine = new("^(?:[-*•]\\s+|\\d+[.)]\\s+)(.+)$", RegexOptions.Compiled);

        internal static (string Summary, JArray Steps, bool PlanNamesNoWork) Of(string? planText)
        {
            var steps = new JArray();
            var narrated = new List<string>();
            var raw = planText ?? string.Empty;
            // CRLF is folded to LF first, so no step text keeps a trailing carriage return; a lone
            // CR is left in place.
            foreach (var rawLine in raw.Replace("\r\n", "\n").Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                var match = StepLine.Match(line);
                if (match.Success)
                {
                    steps.Add(match.Groups[1].Value.Trim());
                }
                else if (steps.Count == 0)
                {
                    narrated.Add(line);
                }
            }

            // With no lead-in prose but at least one step, the fixed summary is used; with
            // neither, the whole trimmed text becomes the summary.
            var summary = narrated.Count > 0 ? string.Join(" ", narrated)
                : steps.Count > 0 ? SummaryWhenThePlanNamesNone
                : raw.Trim();
            if (string.IsNullOrWhiteSpace(summary))
            {
                summary = SummaryWhenThePlanNamesNone;
            }
            // PlanNamesNoWork is true whenever the fixed summary was chosen, including when steps
            // exist but had no lead-in prose.
            return (summary, steps, summary == SummaryWhenThePlanNamesNone);
        }
    }
}
