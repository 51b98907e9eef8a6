namespace Vellafen.Drawings.Execution;

/// <summary>
/// Which column of a revision table a role's cells go in, found by the column's kind
/// first and by its header's words second.
///
/// <para>"Changed By" names who made the change, not a sign-off, so it is kept apart
/// from "Approved By" and "Checked By".</para>
/// </summary>
internal static class RevisionColumnClassifier
{
    /// <summary>
    /// The last word of a "who" header; "BY" alone also names a sign-off.
    /// </summary>
    private const string ByWord = "BY";

    private static readonly IReadOnlySet<string> ChangeMakerVerbs =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "UPDATE", "UPDATED", "CHANGE", "CHANGED",
            "DRAWN", "DRN", "REVISED", "MODIFIED", "EDITED", "DRAFTED", "MADE",
        }.ToReadOnlySet();

    /// <summary>
    /// Headers split on these, so "Revised.By" and "Drawn-By" both yield a verb followed by BY.
    /// </summary>
    private static readonly char[] WordBreaks = " ./-_:".ToCharArray();

    /// <summary>Where this table has the column a role's cells go into.</summary>
    /// <remarks>
    /// The column kind is looked up first; where no column has the role's kind, the
    /// titles are classified. No column is ever guessed by position.
    /// </remarks>
    public static int? ColumnOf(
        IReadOnlyList<string> columnTypes,
        IReadOnlyList<string> columnTitles,
        RevisionColumnRole role)
    {
        // The kind first, the caption only where the kind gives no answer.
        var type = TypeOf(role);
        // Kinds compare by exact, case-sensitive name, as the table reads them back.
        var byKind = type is not null
            ? IndexOf(columnTypes, each => string.Equals(each, type, StringComparison.Ordinal)) : null;
        // ChangedBy and Other have no kind, so they are only ever found by title; the leftmost
        // match wins.
        return byKind ?? IndexOf(columnTitles, title => Classify(title) == role);
    }

    /// <summary>
    /// Each prose cell at the column it goes into, once.
    /// </summary>
    /// <remarks>
    /// A role whose column the table does not have yields no cell.
    /// </remarks>
    public static IReadOnlyList<(RevisionColumnRole Role, int Column, string Text)> CellsFor(
        IReadOnlyList<string> columnTypes,
        IReadOnlyList<string> headers,
        IReadOnlyDictionary<RevisionColumnRole, string> texts)
        => texts.SelectMany(text => ColumnOf(columnTypes, headers, text.Key) is { } column
            ? new[] { (text.Key, column, text.Value) }
            : Array.Empty<(RevisionColumnRole, int, string)>()).ToList();

    private static int? IndexOf(IReadOnlyList<string> values, Func<string, bool> matches)
    {
        for (var i = 0; i < values.Count; i++) if (matches(values[i])) return i;
        return null;
    }

    /// <summary>The kind a column of this role reads back as, when the role has one.</summary>
    private static string? TypeOf(RevisionColumnRole role) => role switch
    {
        RevisionColumnRole.Revision => "swRevisionTableColumnType_Revision",
        RevisionColumnRole.Description => "swRevisionTableColumnType_Description",
        RevisionColumnRole.Date => "swRevisionTableColumnType_Date",
        RevisionColumnRole.ApprovedBy => "swRevisionTableColumnType_Approved",
        _ => null,
    };

    /// <summary>What a revision-table header names.</summary>
    /// <remarks>"Changed By" is ChangedBy, not ApprovedBy; a header that names a
    /// sign-off, or is "BY" alone, is ApprovedBy.</remarks>
    public static RevisionColumnRole Classify(string header)
    {
        var words = (header ?? "").Trim();
        // Checked before the "CHANGE" test below; otherwise "Changed By" would be taken for
        // Description.
        if (NamesWhoMadeTheChange(words)) return RevisionColumnRole.ChangedBy;
        if (words.Contains("DESCRIPTION", StringComparison.OrdinalIgnoreCase)
            || words.Contains("CHANGE", StringComparison.OrdinalIgnoreCase))
            return RevisionColumnRole.Description;
        if (words.Contains("DATE", StringComparison.OrdinalIgnoreCase)) return RevisionColumnRole.Date;
        // Sign-off comes after Date, so "Date Approved" is Date, not ApprovedBy.
        if (NamesASignOff(words) || words.Equals(ByWord, StringComparison.OrdinalIgnoreCase))
            return RevisionColumnRole.ApprovedBy;
        // Revision is tested last, so "Revised By" and "Rev Date" fall to their earlier roles.
        if (words.Contains("REV", StringComparison.OrdinalIgnoreCase)) return RevisionColumnRole.Revision;
        return RevisionColumnRole.Other;
    }

    /// <summary>"Changed By", "Revised.By", "Drawn By" - a verb whose name follows it.</summary>
    /// <remarks>A header that names a sign-off is never taken for the change maker, even
    /// where one of this list's verbs occurs in it.</remarks>
    private static bool NamesWhoMadeTheChange(string header)
    {
        var words = header.Split(WordBreaks, StringSplitOptions.RemoveEmptyEntries);
        // Needs at least two words ending in BY, with a listed verb just before it: "Drawn By"
        // matches, "By" alone does not.
        return words.Length > 1
            && string.Equals(words[^1], ByWord, StringComparison.OrdinalIgnoreCase)
            && ChangeMakerVerbs.Contains(words[^2])
            && !NamesASignOff(header);
    }

    /// <summary>"Approved By", "Checked By" - a header naming a sign-off.</summary>
    private static bool NamesASignOff(string header)
        => header.Contains("APPROV", StringComparison.OrdinalIgnoreCase)
            || header.Contains("CHECK", StringComparison.OrdinalIgnoreCase);
}
