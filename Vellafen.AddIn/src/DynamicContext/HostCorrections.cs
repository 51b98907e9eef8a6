using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// An answer text together with the corrections appended to it and the host findings they
/// came from.
/// </summary>
internal readonly record struct CorrectedAnswer(
    string Text,
    IReadOnlyList<string> Corrections,
    IReadOnlyList<HostFinding> Findings);

/// <summary>
/// Turns host-checked findings into sentences appended to an answer. The text is never rewritten,
/// only extended.
/// </summary>
internal static class HostCorrections
{
    /// <summary>The separator of <see cref="HostFinding.Transcribe"/>; one message bubble, no markdown.</summary>
    private const string Separator = "  \n";

    /// <summary>
    /// Appends every sentence not already carried by <paramref name="text"/>. A sentence
    /// is dropped rather than duplicated when the text already contains it, which keeps
    /// this safe to run on every answer.
    /// </summary>
    internal static string AppendTo(string text, IReadOnlyList<string> corrections)
    {
        // A null answer is treated as empty, so the corrections alone become the result.
        var body = text ?? string.Empty;
        if (corrections == null || corrections.Count == 0)
        {
            return body;
        }

        // Containment is an ordinal substring test, so a sentence is skipped whenever its exact
        // wording appears anywhere in the answer, even inside a longer sentence. Blank sentences,
        // such as a report with no prose, are dropped here. Repeated sentences are kept once, in
        // their first order.
        var absent = corrections
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Where(c => body.IndexOf(c, StringComparison.Ordinal) < 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Returning the untouched body when nothing is missing keeps repeated runs from growing
        // the text.
        if (absent.Count == 0)
        {
            return body;
        }

        // Trailing whitespace is trimmed so the appended block always sits after exactly one blank
        // line.
        var builder = new System.Text.StringBuilder(body.TrimEnd());
        // An empty answer gets no leading blank line, so the result starts with the first
        // sentence.
        if (builder.Length > 0)
        {
            builder.Append("\n\n");
        }

        // Example: a body "Done." with two missing sentences A and B gives "Done.\n\nA  \nB".
        builder.Append(string.Join(Separator, absent));
        return builder.ToString();
    }
}

/// <summary>
/// The kind of a host finding: its evidence code, the label its sentence starts with, and
/// the noun a bare count is read with.
/// </summary>
public sealed record HostFindingKind(string Code, string Label, string CountNoun = "");

/// <summary>
/// One fact the host already holds about its own write path.
/// </summary>
public sealed record HostFinding(HostFindingKind Kind)
{
    public IReadOnlyList<string> Names { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Activities { get; init; } = Array.Empty<string>();

    public int? Count { get; init; }

    public int? Total { get; init; }

    public string Detail { get; init; }

    public BatchSummary Batch { get; init; }

    /// <summary>Convenience: the evidence code this finding carried, for logs.</summary>
    public string Code => Kind.Code;

    /// <summary>Host prose carried as a single report sentence.</summary>
    public static HostFinding Report(string englishHostProse) {
        return new HostFinding(HostFindingKinds.HostReport){Detail = englishHostProse};
    }

    /// <summary>
    /// The sentence one host finding says where the question is answered. A finding with a
    /// batch says the batch's own sentence; a report says its prose; every other kind says
    /// its label followed by its facts.
    /// </summary>
    public string Transcript {
        get {
            // A batch takes precedence over the kind, so a finding with a batch never says its
            // label or facts.
            var batch = Batch;
            string sentence;
            if (batch is null) {
                // Record equality compares Code, Label and CountNoun. BatchResult has the same
                // empty label and noun as HostReport but a different code, so it still takes the
                // label path.
                if (!(Kind == HostFindingKinds.HostReport)) {
                    return "**" + Kind.Label + "** — " + string.Join("; ", Facts());
                }
                sentence = Detail;
                // A report with no prose yields an empty string, which AppendTo then discards.
                if (sentence == null) {
                    return string.Empty;
                }
            }
            else {
                sentence = batch.Sentence();
            }
            return sentence;
        }
    }

    /// <summary>The named facts first, then the count (with its total, else with its noun), then the detail.</summary>
    private IEnumerable<string> Facts() {
        // Names come before activities, all in one comma-separated fact.
        var items = Names.Concat(Activities).ToList();
        if (items.Count > 0)
            yield return string.Join(", ", items);
        var count = Count;
        if (count.HasValue) {
            var counted = count.GetValueOrDefault();
            var total = Total;
            string countText;
            if (total.HasValue) {
                // With a total, the noun is not used. Example: Count 3 and Total 5 give "3 of 5".
                countText = counted.ToString(CultureInfo.InvariantCulture) + " of " + total.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
            }
            else {
                // TrimEnd removes the trailing space left when the kind has no noun. Example:
                // NotConstrained with Count 4 gives "4 components and no mates", while a kind with
                // no noun gives "4".
                countText = (counted.ToString(CultureInfo.InvariantCulture) + " " + Kind.CountNoun).TrimEnd();
            }
            yield return countText;
        }
        // A whitespace-only detail is left out, so a finding with no facts reads as just
        // "**Label** — ".
        if (!string.IsNullOrWhiteSpace(Detail))
            yield return Detail;
    }

    /// <summary>
    /// The caller's one call: the model's text plus every finding's sentence, with the
    /// sentences the text already carries dropped by <see cref="HostCorrections.AppendTo"/>,
    /// so a caller states no exceptions.
    /// </summary>
    public static string Transcribe(string text, IReadOnlyList<HostFinding> findings) => HostCorrections.AppendTo(text, findings.Select(finding => finding.Transcript).ToList());

    /// <summary>The distinct activity codes of the given tools; an unregistered tool counts as an unknown tool.</summary>
    public static IReadOnlyList<string> ActivitiesOf(IEnumerable<string> toolNames) => toolNames.Select(tool => (AgentToolRegistry.Find(tool)?.Activity ?? ToolActivities.UnknownTool).Code).Distinct(StringComparer.Ordinal).ToList();
}

/// <summary>
/// The host's statements about its own write path, each placed where the question is
/// answered (see <see cref="HostCorrections"/>).
/// </summary>
public static class HostFindingKinds
{
    /// <summary>
    /// The report and batch kinds have empty labels because their sentence comes from Detail or the
    /// batch instead.
    /// </summary>
    public static readonly HostFindingKind HostReport = new HostFindingKind("finding.hostReport", "", "");
    public static readonly HostFindingKind NotDelivered = new HostFindingKind("finding.notDelivered", "Not delivered", "");
    /// <summary>
    /// This is the only kind with a noun, and the noun is used only when Count is set and Total is
    /// not.
    /// </summary>
    public static readonly HostFindingKind NotConstrained = new HostFindingKind("finding.notConstrained", "Not constrained", "components and no mates");
    public static readonly HostFindingKind Saved = new HostFindingKind("finding.saved", "Saved", "");
    public static readonly HostFindingKind NotSavedNoFile = new HostFindingKind("finding.notSavedNoFile", "Not saved, no file yet", "");
    public static readonly HostFindingKind NotSavedUntouched = new HostFindingKind("finding.notSavedUntouched", "Not saved, unsaved before this turn and not changed by it", "");
    public static readonly HostFindingKind NotSavedEarlierChanges = new HostFindingKind("finding.notSavedEarlierChanges", "Not saved, it held unsaved changes before this turn", "");
    public static readonly HostFindingKind NotSavedMayHoldEarlierChanges = new HostFindingKind("finding.notSavedMayHoldEarlierChanges", "Not saved, its assembly held unsaved changes before this turn", "");
    public static readonly HostFindingKind NotSavedUnreported = new HostFindingKind("finding.notSavedUnreported", "Not saved, changed by no step this turn reported", "");
    public static readonly HostFindingKind NotSavedStartUnknown = new HostFindingKind("finding.notSavedStartUnknown", "Not saved, what was unsaved when this turn began could not be read", "");
    public static readonly HostFindingKind NotSavedClosed = new HostFindingKind("finding.notSavedClosed", "Not saved, no longer open", "");
    public static readonly HostFindingKind NotSavedProtected = new HostFindingKind("finding.notSavedProtected", "Not saved, protected path", "");
    public static readonly HostFindingKind NotSavedRefused = new HostFindingKind("finding.notSavedRefused", "Not saved, SolidWorks refused the write", "");
    public static readonly HostFindingKind NotWritten = new HostFindingKind("finding.notWritten", "Not written to disk", "");
    public static readonly HostFindingKind VerificationUnconfirmed = new HostFindingKind("finding.verificationUnconfirmed", "Not confirmed by the check after the change", "");
    public static readonly HostFindingKind VerificationDidNotFinish = new HostFindingKind("finding.verificationDidNotFinish", "Not confirmed, the check after the change did not finish", "");
    public static readonly HostFindingKind BatchResult = new HostFindingKind("finding.batchResult", "", "");
    public static readonly HostFindingKind PartlyConfirmed = new HostFindingKind("finding.partlyConfirmed", "Part of a batch is not confirmed", "");
    public static readonly HostFindingKind BrokeDownstream = new HostFindingKind("finding.brokeDownstream", "A change landed but broke something downstream", "");
    public static readonly HostFindingKind ChangedAfterTheAnswer = new HostFindingKind("finding.changedAfterTheAnswer", "Changed after the answer above", "");
    public static readonly HostFindingKind NotRun = new HostFindingKind("finding.notRun", "Never run", "");
}
