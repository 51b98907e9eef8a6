using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Execution.Toolbox.Query;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Agent;

/// <summary>
/// What the front end says the instant a drawing is open: what the sheet holds,
/// and the handles printed on it, so the first instruction names real ids instead
/// of guessing them — computed from the document model the host already
/// holds, so an opening read is not a second round trip, and bounded through
/// the same room the query operator paginates with.
/// </summary>
public static class DrawingOpening
{
    /// <summary>The room the handle blocks are held to.</summary>
    /// <remarks>
    /// An extreme sheet loses its tail of ids to the room, and the agent can
    /// ask for the rest through <c>query "views"</c> and <c>query "annotations"</c>.
    /// </remarks>
    public const int ViewsChars = 2000;

    /// <inheritdoc cref="ViewsChars"/>
    public const int AnnotationsChars = 2000;

    private const string CountSeparator = ", ";

    /// <summary>
    /// The agent's head rule for this sheet: the active sheet's line and what it
    /// holds — editable dimensions, notes and tables — and how many sheets there are.
    /// </summary>
    public static string Summary(DrawingDocumentModel ddm)
    {
        ArgumentNullException.ThrowIfNull(ddm);

        // The sheet query scope settles which sheet is active, so the counts and the sheet line
        // agree with what the query operator reports.
        QueryScope scope = QueryScope.Of(ddm, new QueryRequest { Topic = "sheet" });
        // When no sheet carries the active id, the summary is just the counts with no sheet line.
        DdmSheet? active = ddm.Sheets.FirstOrDefault(each => each.Id == scope.ActiveSheet);
        string counts = string.Join(
            CountSeparator,
            Counted(DdmDimensions.Editable(ddm).Count(dimension => dimension.Sheet == scope.ActiveSheet), "dimension"),
            Counted(ddm.Notes.Count(note => note.Sheet == scope.ActiveSheet && note.FormatOwned != true), "note"),
            Counted(ddm.Tables.Count(table => table.Sheet == scope.ActiveSheet), "table"),
            Counted(ddm.Sheets.Count, "sheet"));

        return active is null ? counts : SheetTopic.Sheet(scope, active).Line + "; " + counts;
    }

    /// <summary>
    /// The agent's handles on this sheet — the views and the annotations —
    /// printed alongside <see cref="Summary"/> so the first instruction can
    /// name them instead of guessing.
    /// </summary>
    public static string Handles(DrawingDocumentModel ddm)
    {
        ArgumentNullException.ThrowIfNull(ddm);

        const char LineBreak = '\n';
        string[] blocks =
        [
            Listed(ddm, "views", ViewsChars),
            Listed(ddm, "annotations", AnnotationsChars),
        ];

        return string.Join(LineBreak, blocks);
    }

    /// <summary>
    /// The query operator's own paging holds each block to its budget, so an overlong list is cut
    /// the same way a query would cut it.
    /// </summary>
    private static string Listed(DrawingDocumentModel ddm, string topic, int budget) =>
        DrawingQuery.Answer(new QueryRequest { Topic = topic }, ddm, budget).Message;

    /// <summary>
    /// Gives, for example, "3 dimension(s)", using the query text's own number format.
    /// </summary>
    private static string Counted(int count, string noun) => QueryText.Count(count) + " " + noun + "(s)";
}
