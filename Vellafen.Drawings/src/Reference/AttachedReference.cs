namespace Vellafen.Drawings.Reference;

using Contracts;
using System;
using System.IO;
using System.Linq;

/// <summary>
/// One model a drawing cached reference geometry from: its file, the fingerprint taught from it, and the
/// reason the cached-geometry read refused it, if it did.
/// </summary>
public sealed record AttachedReference(string File, string Fingerprint, string Refused = null)
{
    /// <summary>
    /// Failures are keyed by this name, so two files differing only by folder or extension share
    /// one failure row.
    /// </summary>
    public string DisplayName => Path.GetFileNameWithoutExtension(File);
}

/// <summary>One attached reference's learn outcome.</summary>
public sealed record AttachedReferenceOutcome(AttachedReference Reference,
    bool Learned,
    FailedReference Failure,
    System.Collections.Generic.IReadOnlyList<string> NotLearned,
    ReferenceTypeCheck TypeCheck = null)
{
    /// <summary>The sheet kinds the taught patterns were taken from; empty on a row that learned nothing.</summary>
    public System.Collections.Generic.IReadOnlyList<LearnedSheetType> Sheets { get; init; } = System.Array.Empty<LearnedSheetType>();
}

/// <summary>A learn pass's attached references and their outcomes.</summary>
public sealed record AttachedReferenceLearnResult(System.Collections.Generic.IReadOnlyList<AttachedReferenceOutcome> References)
{
    public System.Collections.Generic.IReadOnlyList<string> Learned => NamesWhere(learned: true);
    public System.Collections.Generic.IReadOnlyList<string> Unlearned => NamesWhere(learned: false);

    /// <summary>
    /// Counts every attached reference, including ones with no fingerprint.
    /// </summary>
    public int AttachedCount => References.Count;

    /// <summary>True only when references were attached and not one produced a pattern.</summary>
    public bool NothingLearned => AttachedCount > 0 && Learned.Count == 0;

    System.Collections.Generic.IReadOnlyList<string> NamesWhere(bool learned) =>
        References.Where(outcome => outcome.Learned == learned).Select(outcome => outcome.Reference.DisplayName).ToList();
}

/// <summary>
/// The learn observer's packaging of a pass's attached references. A reference is learned when the
/// standard holds its fingerprint; otherwise it carries the failure recorded under its name, if any.
/// </summary>
public static class AttachedReferenceLearnAudit
{
    public static AttachedReferenceLearnResult Evaluate(CompanyDrawingStandard standard,
        System.Collections.Generic.IReadOnlyList<AttachedReference> attached)
    {
        System.ArgumentNullException.ThrowIfNull(attached);

        // Case-insensitive so a failure recorded as "Bracket" matches a file named
        // "bracket.sldprt".
        var failures = new System.Collections.Generic.Dictionary<string, FailedReference>(System.StringComparer.OrdinalIgnoreCase);
        // A null standard yields no failures; entries missing a name or reason are dropped, and a
        // later duplicate name replaces an earlier one.
        foreach (var failure in standard?.FailedReferences ?? new System.Collections.Generic.List<FailedReference>())
            if (!string.IsNullOrWhiteSpace(failure.Reference) && !string.IsNullOrWhiteSpace(failure.Reason))
                failures[failure.Reference] = failure;

        return new AttachedReferenceLearnResult(attached.Select(reference =>
        {
            // Null means unlearned; a held fingerprint with an empty pattern list still counts as
            // learned.
            var taught = LearnedFrom(standard, reference);
            return taught is null
                ? new AttachedReferenceOutcome(reference, false,
                    failures.GetValueOrDefault(reference.DisplayName),
                    System.Array.Empty<string>())
                : new AttachedReferenceOutcome(reference, true, null,
                    NotLearnedBy(taught), TypeCheckOf(taught))
                { Sheets = LearnedReferences.SheetsTaughtBy(taught) };
        }).ToList());
    }

    /// <summary>The patterns the reference fingerprint teaches, or null when nothing was learned from it.</summary>
    static System.Collections.Generic.IReadOnlyList<ExtractedDrawingPattern> LearnedFrom(
        CompanyDrawingStandard standard, AttachedReference reference) =>
        string.IsNullOrWhiteSpace(reference.Fingerprint)
            || standard is null
            || !standard.ReferenceFingerprints.Keys.Contains(reference.Fingerprint, System.StringComparer.OrdinalIgnoreCase)
            ? null
            : LearnedReferences.PatternsOf(standard, reference.Fingerprint);

    /// <summary>The type check the taught patterns carry, the first one any of them carries.</summary>
    static ReferenceTypeCheck TypeCheckOf(System.Collections.Generic.IReadOnlyList<ExtractedDrawingPattern> taught) =>
        taught.Select(pattern => pattern.TypeCheck).OfType<ReferenceTypeCheck>().FirstOrDefault();

    /// <summary>The NotLearned names the fingerprint's patterns carry, in first-seen order, distinct.</summary>
    static System.Collections.Generic.IReadOnlyList<string> NotLearnedBy(
        System.Collections.Generic.IReadOnlyList<ExtractedDrawingPattern> taught) =>
        taught.SelectMany(pattern => pattern.Usability?.NotLearned ?? new System.Collections.Generic.List<string>())
            .Distinct(System.StringComparer.Ordinal).ToList();
}
