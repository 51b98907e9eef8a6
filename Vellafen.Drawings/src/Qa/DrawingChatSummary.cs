namespace Vellafen.Drawings.Qa
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Vellafen.Drawings.Contracts;
    using Vellafen.Drawings.Qa.Gates;

    /// <summary>
    /// Plain-English lines drawn from the machine-side results: the release gates that say whether
    /// a drawing is ready to release. Every sentence comes from a named record, and a check that
    /// could not be measured reads as exactly that rather than as a zero.
    /// </summary>
    public static class DrawingChatSummary
    {
        /// <summary>
        /// How many findings a gate lists before reading how many more it still carries.
        /// </summary>
        private const int MaxGateFindingsListed = 6;

        /// <summary>
        /// The release gates, settled: whether the drawing is ready to release at all, every
        /// measured gate with its outcome and the findings a reader needs to act on it, and the
        /// gates not measured yet — which are not passes and must not read as if they were.
        /// </summary>
        /// <param name="gates">The result of <see cref="ReleaseGates.Check"/> — required.</param>
        /// <exception cref="ArgumentNullException"><paramref name="gates"/> is <c>null</c>.</exception>
        public static string FormatGates(CheckReport gates)
        {
            // A null report has nothing to settle, so it is rejected before any line is built
            // rather than read as "not release-ready".
            if (gates == null)
            {
                throw new ArgumentNullException(nameof(gates));
            }

            List<string> lines = new List<string>
            {
                gates.ReleaseReady
                    ? "**Release gates:** all measured gates passed."
                    : "**Release gates:** not release-ready."
            };
            // Gates not yet measured are skipped here and listed together at the end, so none of
            // them reads as a pass or a fail.
            foreach (GateResult gate in gates.Gates.Where(g => g.Status != GateStatus.Unmeasured))
            {
                int failed = gate.Findings.Count(f => f.Status == GateStatus.Fail);
                int notChecked = gate.Findings.Count(f => f.Status == GateStatus.Unmeasured);
                // Any status other than pass or fail lands in the last arm; the count there is the
                // gate's unmeasured findings, which can be zero.
                string outcome = gate.Status switch
                {
                    GateStatus.Pass => "pass",
                    GateStatus.Fail => $"fail ({Counted.Of(failed, "finding")}" + (notChecked > 0 ? $", {notChecked} unmeasured" : "") + ")",
                    _ => $"unmeasured ({notChecked})"
                };
                lines.Add($"- {gate.Gate} {gate.Name}: {outcome}");
                // Every finding that did not pass is listed, unmeasured ones as well as failures,
                // capped at the limit so a long gate stays short.
                foreach (GateFinding finding in gate.Findings.Where(f => f.Status != GateStatus.Pass).Take(MaxGateFindingsListed))
                {
                    lines.Add("  - " + finding.Message);
                }

                // This counts the same non-passing findings the loop above lists: with 9 of them,
                // 6 are listed and this reads "and 3 more". With fewer than 6 it goes negative and
                // no line is added.
                int stillToList = gate.Findings.Count(f => f.Status != GateStatus.Pass) - MaxGateFindingsListed;
                if (stillToList > 0)
                {
                    lines.Add($"  - and {stillToList} more");
                }
            }

            List<string> waiting = gates.Gates.Where(g => g.Status == GateStatus.Unmeasured)
                .Select(g => g.Gate + " " + g.Name)
                .ToList();
            if (waiting.Count > 0)
            {
                lines.Add("- not measured yet: " + string.Join(", ", waiting));
            }

            return string.Join("\n", lines);
        }

        /// <summary>The file name a conversation names a file by: the bare name where the path is readable, the trimmed string where it is not.</summary>
        public static string FileLabel(string path)
        {
            // A blank or null path yields an empty label instead of an exception.
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            // GetFileName can throw on a path it cannot parse; the trimmed string is then the best
            // label left.
            try
            {
                return System.IO.Path.GetFileName(path.Trim());
            }
            catch
            {
                return path.Trim();
            }
        }
    }
}
