using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Planning;

// The tables the reference drawing carries, translated out of the drawing the caller read back.
// Nothing here runs SolidWorks.
public sealed record ReferenceTables(string Reference, IReadOnlyList<ReferenceTableEntry> Entries)
{
    // The number the first reference sheet carries.
    public const int FirstSheet = 1;

    // The read, translated: every table a sheet of the reference carries, in the order it stands on.
    public static ReferenceTables From(DrawingDocumentModel reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Sheets are numbered by their place once sorted on Index, not by Index itself, so gaps in
        // Index still give 1, 2, 3; ids compare ordinally and a repeated id throws.
        Dictionary<string, (DdmSheet Sheet, int Number)> sheets = reference.Sheets
            .OrderBy(sheet => sheet.Index)
            .Select((sheet, position) => (Sheet: sheet, Number: position + 1))
            .ToDictionary(entry => entry.Sheet.Id, StringComparer.Ordinal);
        // A table whose sheet id matches no read sheet is dropped rather than numbered.
        List<ReferenceTableEntry> entries = reference.Tables
            .Where(table => sheets.ContainsKey(table.Sheet))
            .Select(table => EntryOf(table, sheets[table.Sheet].Sheet, sheets[table.Sheet].Number))
            .ToList();
        return new ReferenceTables(reference.File, entries);
    }

    // The table's own form — its title and whether it shows, the types of its columns, how many
    // columns it carries, and every property bound into it. A caller cuts a sheet straight from this.
    public static TableForm FormOf(DdmTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        return TableForm.Recorded(table.Title, table.TitleVisible, table.ColumnTypes,
            table.ColumnTitles.Count, DdmTables.BoundProperties(table));
    }

    // The carried tables standing on one sheet, in the order they stand on it.
    public IReadOnlyList<ReferenceTableEntry> OnSheet(int number) =>
        Entries.Where(entry => entry.Sheet == number).ToList();

    // The sheet a table of the given kind stands on, where one is carried.
    public int? SheetCarrying(string kind) =>
        Entries.FirstOrDefault(entry => DrawingTableKinds.Is(entry.Kind, kind))?.Sheet;

    // The bill of material, where one is carried.
    public ReferenceBomShape? CarriedBom =>
        Entries.FirstOrDefault(entry => DrawingTableKinds.Is(entry.Kind, "bom"))?.Bom;

    private static ReferenceTableEntry EntryOf(DdmTable table, DdmSheet sheet, int number)
    {
        double sheetWidth = sheet.WidthM ?? 0;
        double sheetHeight = sheet.HeightM ?? 0;
        // A sheet without a positive width and height cannot scale a point into fractions, so both
        // the anchor and the zone stay null for its tables rather than dividing by zero.
        bool mapped = sheetWidth > 0 && sheetHeight > 0;
        string kind = TableAnnotationKind.OfRecorded(table.Type);
        // Only a revision block reads its rows; every other kind carries an empty list, and its
        // release stays null.
        IReadOnlyList<RevisionRow> revisions = DrawingTableKinds.Is(kind, "revision")
            ? RevisionsOf(table)
            : [];
        // The anchor is the position point as fractions of the sheet: a point at (0.21, 0.0297) on
        // a 0.42 by 0.297 m sheet gives [0.5, 0.1]. A position with fewer than two values gives no
        // anchor.
        return new ReferenceTableEntry(
            number,
            kind, table.Type, Supplied.Text(table.Title), table.AnchorType,
            mapped && table.PositionM is { Length: >= 2 } point
                ? [point[0] / sheetWidth, point[1] / sheetHeight]
                : null,
            mapped && DdmTables.BoxM(table) is { } box
                ? SheetTablePlacement.Normalized(box, sheetWidth, sheetHeight)
                : null,
            table.ColumnTitles.ToList(),
            BlankRowsOf(table),
            table.Bom is { } bom
                ? new ReferenceBomShape(bom.Type, bom.Numbering,
                    bom.DetailedCutList ?? false)
                : null,
            FormOf(table),
            DrawingTableKinds.Is(kind, "revision") ? ReleaseOf(revisions) : null,
            DrawingTableKinds.Is(kind, "general") ? table : null)
        {
            // Revisions is set outside the constructor because it is an init property with an
            // empty default.
            Revisions = revisions
        };
    }

    // The rows the reference's revision block fills, read in order.
    private static IReadOnlyList<RevisionRow> RevisionsOf(DdmTable table)
    {
        TableRows read = TableRows.Of(table);
        return (read.FilledRows ?? [])
            .Select(read.RevisionRowAt)
            .ToList();
    }

    // The release the reference backs — the oldest row's revision, where that row is the first
    // issue — or nothing when its work is not released.
    private static RevisionRelease? ReleaseOf(IReadOnlyList<RevisionRow> written)
    {
        // Only the oldest row decides: if it is not the first issue, or has no revision, the
        // reference backs no release, whatever later rows hold.
        RevisionRow? first = RevisionRow.OldestFirst(written).FirstOrDefault();
        return first is { IsTheFirstIssue: true, Revision: { } letter }
            ? new RevisionRelease { Revision = letter.Trim() }
            : null;
    }

    // How many blank rows the table carries below its header; zero where the body cannot be read.
    private static int BlankRowsOf(DdmTable table)
    {
        // A body that cannot be read counts as zero blank rows, not as an error.
        IReadOnlyList<List<string>>? below = TableBody.RowsBelowHeader(table.Rows, table.ColumnTitles);
        return below is null ? 0 : below.Count(TableBody.IsBlank);
    }
}

// One reference table, translated: its sheet and kind, its anchor and zone on the sheet, the
// columns it carries, and how many blank rows it carries below.
public sealed record ReferenceTableEntry(
    // The 1-based number of the reference sheet the table stands on.
    int Sheet,
    // The kind the writer sorts this by.
    string Kind,
    // The type the reference recorded for the table.
    string RecordedType,
    // The title the reference's table carries, and the anchor it stands by.
    string? Title,
    string? AnchorType,
    // Where the table stands, as the fraction of the sheet's own size its position point sits at.
    double[]? Anchor,
    // The whole table, as the fractions of the sheet's own size it stands within.
    double[]? Zone,
    // The column titles, in order.
    IReadOnlyList<string> Columns,
    // The blank rows it carries below its header.
    int BlankRows,
    // The bill's own shape, where this table is one.
    ReferenceBomShape? Bom,
    // The table itself, left to the table writer to cut and shape.
    TableForm Form,
    // The release this table backs, where its work is released.
    RevisionRelease? Release,
    // A general table's own record; absent for every other kind.
    DdmTable? General = null)
{
    // The revision rows the table carries, where it is a revision block.
    public IReadOnlyList<RevisionRow> Revisions { get; init; } = [];
}
