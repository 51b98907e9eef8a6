using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The subjects two document reads could not read, one taken before a moment and one after it, so a difference between the
/// reads can be told apart from a read that failed.
/// </summary>
internal sealed record ReadGaps(IReadOnlySet<string> UnreadBefore, IReadOnlySet<string> UnreadAfter)
{
    private const string SubjectSeparator = ", ";

    /// <summary>
    /// A ledger entry counts as unread only when its status text equals the name the ledger uses
    /// for a failed read, compared ordinally.
    /// </summary>
    private static readonly string Unread = DdmReadEntry.StatusName(ComReadStatus.Unread);

    /// <summary>The unread subjects of <paramref name="before" /> and <paramref name="after" />.</summary>
    /// <exception cref="System.ArgumentNullException">Either model is null.</exception>
    public static ReadGaps Between(DrawingDocumentModel before, DrawingDocumentModel after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        return new ReadGaps(UnreadIn(before), UnreadIn(after));
    }

    /// <summary>True when both reads failed on exactly the same subjects.</summary>
    public bool EquallyComplete => UnreadBefore.SetEquals(UnreadAfter);

    /// <summary>The same gaps with the subjects unread afterwards renamed to the names they had before.</summary>
    public ReadGaps AfterIn(Func<string, string> namesBefore) =>
        this with { UnreadAfter = UnreadAfter.Select(namesBefore).ToHashSet(StringComparer.Ordinal).ToReadOnlySet() };

    /// <summary>Why <paramref name="subject" /> could not be compared, or null when both reads covered it.</summary>
    public string? FailedToList(string? subject, string moment)
    {
        if (subject is null)
        {
            return null;
        }

        // A failure after the moment is reported ahead of one before it, so a subject unread in
        // both reads is named as failing after.
        if (UnreadAfter.Contains(subject))
        {
            return FailedAfter(subject, moment);
        }

        return UnreadBefore.Contains(subject) ? FailedBefore(subject, moment) : null;
    }

    public static string FailedAfter(string subject, string moment) => $"the read after the {moment} failed on {subject}";

    public static string FailedBefore(string subject, string moment) => $"the read before the {moment} failed on {subject}";

    /// <summary>Names the subjects only one of the two reads failed on.</summary>
    public string Describe(string moment) =>
        $"the two reads were not equally complete (unread only before the {moment}: {Listed(UnreadBefore.Except(UnreadAfter))}; " +
        $"unread only after the {moment}: {Listed(UnreadAfter.Except(UnreadBefore))}), so a difference here can be a read that " +
        "failed rather than a drawing that changed";

    private static string Listed(IEnumerable<string> subjects)
    {
        // Ordinal sorting keeps the listing stable across runs, so the same gaps always read the
        // same way.
        string listed = string.Join(SubjectSeparator, subjects.OrderBy(subject => subject, StringComparer.Ordinal));

        // An empty difference reads "(none)" instead of an empty gap in the sentence.
        return listed.Length == 0 ? "(none)" : listed;
    }

    /// <summary>The subjects whose read in <paramref name="model" />'s ledger failed.</summary>
    public static IReadOnlySet<string> UnreadIn(DrawingDocumentModel model) =>
        model.Ledger
            .Where(entry => string.Equals(entry.Status, Unread, StringComparison.Ordinal))
            .Select(entry => entry.Subject)
            .ToHashSet(StringComparer.Ordinal).ToReadOnlySet();
}
