/*
 * Holds an audit's findings and notes, and looks up a finding or its verdict by subject.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

using System.Collections.Generic;
using System.Linq;

internal sealed record AnswerAudit(IReadOnlyList<MeasurementFinding> Findings, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Returns the first finding with this subject, or a silent finding for the subject when none
    /// matches.
    /// </summary>
    internal MeasurementFinding this[MeasuredSubject subject] =>
        Findings.FirstOrDefault(f => f.Subject == subject, MeasurementFinding.Silent(subject));

    internal ClaimVerdict VerdictOn(MeasuredSubject subject) => this[subject].Verdict;
}
