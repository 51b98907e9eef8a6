using System.Globalization;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// One format a printed date takes, together with what decided that the drawing writes it that way.
///
/// Where the drawing does not settle the order of day and month, and no standard or other printed date
/// settles it either, the reading that is usual for the drawing's notation is written. The other reading
/// that fits the date is reported beside it.
/// </summary>
public sealed record DateStamp(string Pattern, DateStampSource Source)
{
    /// <summary>The convention that decided which field is the day and which is the month, when the drawing itself did not.</summary>
    public DateOrderSource? SettledBy { get; init; }

    /// <summary>The notation family (metric or imperial) that the order was settled under, when there is one.</summary>
    public string? Family { get; init; }

    /// <summary>The date written in this pattern, using the invariant culture.</summary>
    public string Format(DateTime date) => date.ToString(Pattern, CultureInfo.InvariantCulture);

    /// <summary>The title block's record of this date, as the person at the drawing sees it.</summary>
    public RevisionDateStamp On(DateTime date) => new(Format(date), Pattern, Source)
    {
        SettledBy = SettledBy,
        Family = Family,
    };

    /// <summary>
    /// This date's format, as the inspection printer is handed it.
    ///
    /// A format cannot travel with a date: a Properties citation is a row of its own,
    /// and the same date prints in two. The printer settles the date in the format its
    /// row asked for, and that row's title-block record comes from here.
    /// </summary>
    public static DateStamp Of(RevisionDateStamp stamp) =>
        new(stamp.Pattern ?? throw new ArgumentException(
                "a date the engineer asked for was written as asked, in no pattern",
                nameof(stamp)),
            stamp.Source)
        {
            // SettledBy and Family are copied from the stamp, so a round trip through On and then
            // Of keeps the reason for the order. Without them, Why would lose the settled-order
            // words.
            SettledBy = stamp.SettledBy,
            Family = stamp.Family,
        };

    /// <summary>
    /// Why this format was chosen rather than another, in words for the person at the drawing.
    /// </summary>
    public string Why
    {
        // The ambiguous case only adds "neither ... settles which" when SettledBy is null. When a
        // convention did settle the order, InTheSettledOrder names it instead.
        get
        {
            // The Table-in-order cases and the ambiguous cases use Pattern! and assume the pattern
            // is never null. A stamp built through Of always passes that check.
            return Source switch
            {
                DateStampSource.Table
                    => "written the way the table's earlier rows write dates",
                DateStampSource.TableInTitleBlockOrder
                    => $"written the way the table's earlier rows write dates, "
                        + $"{DrawingDateFormat.FieldOrderWords(Pattern!)} as the title block's dates are",
                DateStampSource.TableInStandardOrder
                    => $"written the way the table's earlier rows write dates, "
                        + $"{DrawingDateFormat.FieldOrderWords(Pattern!)} as the standard's dates are",
                DateStampSource.Settings
                    => "written in the standard's date format",
                DateStampSource.TitleBlock
                    => "written the way the title block writes dates",
                DateStampSource.AmbiguousTable
                    => $"written as {Pattern}{InTheSettledOrder}: the table's earlier dates read"
                        + $" both day-first and month-first{(SettledBy is null ? ", and neither the drawing nor a standard settles which" : "")}",
                _
                    => $"written as {Pattern}{InTheSettledOrder}: the table has no dated row, and"
                        + " neither the drawing nor a standard gives a date format",
            };
        }
    }

    /// <summary>
    /// This is empty when no convention settled the day and month order. Without it, Why would
    /// claim an order the drawing never fixed.
    /// </summary>
    private string InTheSettledOrder => SettledBy is not null
        ? ", " + DrawingDateFormat.OrderWords(Pattern!, SettledBy, Family)
        : "";

}

/// <summary>One row of the title block's own revision list.</summary>
/// <param name="Revision">The row's label, as the drawing writes it: a letter, a figure, or nothing.</param>
/// <param name="Date">The date the drawing printed against it, exactly as printed.</param>
public sealed record RevisionRow(string? Revision, string? Date)
{
    /// <summary>
    /// The letter check ignores case, so a lowercase "a" also counts as the first issue.
    /// </summary>
    private const string FirstLetteredIssue = "A";
    /// <summary>
    /// Any figure at or below this value counts as a first issue, so both "0" and "1" qualify.
    /// Signs are not accepted, so "-1" is not a figure and does not count.
    /// </summary>
    private const int LastNumberedFirstIssue = 1;

    /// <summary>
    /// Whether the drawing gave this version the first label it ever has (a dash, A, or 1), so there is nothing earlier to compare it against.
    /// </summary>
    public bool IsTheFirstIssue => Supplied.Text(Revision)?.Trim() is { } revision
                                  && (IsADash(revision)
                                      || (revision.All(char.IsLetter)
                                          ? string.Equals(revision, FirstLetteredIssue, StringComparison.OrdinalIgnoreCase)
                                          : int.TryParse(revision, NumberStyles.None, CultureInfo.InvariantCulture, out var figure)
                                            && figure <= LastNumberedFirstIssue));

    /// <summary>
    /// The drawing's revisions oldest first, ordered by their labels rather than by where the rows sit.
    ///
    /// A table may list its issues latest first, so the rows' places say nothing about the order of issue.
    /// Dashes come first. After them, the letters or figures give the order in which the revisions were issued.
    /// </summary>
    public static IReadOnlyList<RevisionRow> OldestFirst(IReadOnlyList<RevisionRow> rows)
    {
        // A missing label is read as empty, so it is never taken for a dash. In the mixed branch
        // it keeps its place in the table.
        var labelled = rows.Select(row => (row, Label: (row.Revision ?? "").Trim())).ToList();
        // Every dash row goes first and keeps the order the table gave it. Only the rows that
        // follow the dashes are sorted.
        return labelled.Where(entry => IsADash(entry.Label)).Select(entry => entry.row)
            .Concat(InIssueOrder(labelled.Where(entry => !IsADash(entry.Label)).ToList()))
            .ToList();
    }

    /// <summary>
    /// Each label is trimmed once by the caller, so the three branches here all test and sort the
    /// same text.
    /// </summary>
    private static IEnumerable<RevisionRow> InIssueOrder(
        IReadOnlyList<(RevisionRow row, string Label)> labelled)
    {
        // Plain figures are ordered by their value, not as text: "2", "10", "3" come out as 2, 3,
        // 10. NumberStyles.None rejects signs, spaces and separators, so "-1" or "1,000" sends the
        // whole list to the later branches.
        if (labelled.All(entry => int.TryParse(entry.Label, NumberStyles.None,
            CultureInfo.InvariantCulture, out _)))
        {
            return labelled.OrderBy(entry => int.Parse(entry.Label, NumberStyles.None,
                CultureInfo.InvariantCulture)).Select(entry => entry.row);
        }

        // Letters are ordered by length first and then alphabetically, so that "Z" comes before
        // "AA". Letter case does not matter, so "b" sits between "A" and "C".
        if (labelled.All(entry => entry.Label.Length > 0 && entry.Label.All(char.IsLetter)))
        {
            return labelled.OrderBy(entry => entry.Label.Length)
                .ThenBy(entry => entry.Label, StringComparer.OrdinalIgnoreCase)
                .Select(entry => entry.row);
        }

        // If the labels mix figures and letters, or any label is empty or has other characters,
        // there is no single order of issue. The rows keep the order the table gave them.
        return labelled.Select(entry => entry.row);
    }

    /// <summary>A label made of one dash character, such as a hyphen or an en dash.</summary>
    private static bool IsADash(string label)
        => label.Length == 1 && char.GetUnicodeCategory(label[0]) is System.Globalization.UnicodeCategory.DashPunctuation;
}

/// <summary>
/// Every date the drawing prints, by where it prints it, so that one date can settle the order in which another is read.
/// </summary>
public sealed record DatesPrinted(
    IReadOnlyList<string> TitleBlock,
    IReadOnlyList<RevisionRow> RevisionRows,
    IReadOnlyList<string> Elsewhere)
{
    /// <summary>Nothing printed: a new .slddrt, or a title block that could not be read.</summary>
    public static readonly DatesPrinted None = new([], [], []);
}

/// <summary>
/// The standard <b>around</b> the drawing: the dates printed by the other references published under the same name,
/// and the notation's own date pattern for dates the drawing did not print.
///
/// Each printing of the drawing is its own dating, so the other references are held apart and not pooled.
/// </summary>
public sealed record DatingContext(
    Func<IReadOnlyList<DatesPrinted>> OtherReferences,
    string? ComputerPattern)
{
    /// <summary>Nothing to go on from either: no other standards, no notation file.</summary>
    public static readonly DatingContext None = new(() => [], null);
}

/// <summary>
/// What the person at the drawing has in front of them: the drawing's printed dates, the standard's
/// pattern, the dates the model shows, and the wider dating context.
/// </summary>
public sealed record DateEvidence(
    DatesPrinted Reference,
    string? StandardPattern,
    IEnumerable<string> ModelDates)
{
    /// <summary>
    /// The default is None rather than null, so OtherReferences can always be called. It returns an
    /// empty list when there is no context.
    /// </summary>
    public DatingContext Dating { get; init; } = DatingContext.None;

    /// <summary>
    /// The drafting standard named in the defaults for new drawings.
    /// </summary>
    public string? DefaultsDraftingStandard { get; init; }
}
