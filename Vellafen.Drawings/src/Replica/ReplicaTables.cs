using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Sldw = SolidWorks.Interop.sldworks;
using Swconst = SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Tables on the model's sheet: a revision block becomes revision rows, and notes tables are inserted and then
/// seated where the reference seats them. A bill of materials is rebuilt where its anchor and position allow it
/// and otherwise named gap by gap.
/// </summary>
internal static class ReplicaTables
{
    public const string Phase = "tables";

    /// <summary>What SOLIDWORKS calls a bill of materials, in the reference record.</summary>
    public const string BomType = "swTableAnnotation_BillOfMaterials";

    /// <summary>What SOLIDWORKS calls a revision block, in the reference record.</summary>
    public const string RevisionType = "swTableAnnotation_RevisionBlock";

    /// <summary>What SOLIDWORKS calls a table annotation it was not asked to give any particular role, in the reference record.</summary>
    public const string GeneralType = "swTableAnnotation_General";

    /// <summary>
    /// How far, in metres, a seated table may read back from the reference's position and still count as seated,
    /// which lets rounding at the reference's drawing scale pass (LIMITATIONS.md: Anchors and positions).
    /// </summary>
    const double TableSeatedToleranceM = 5e-4;

    /// <summary>
    /// Includes the symbol row of a BillOfMaterialsFromTemplate: the macro's GetRowCount counts rows regardless of
    /// that flag, so excluding it says one more symbol row than the reference had (LIMITATIONS.md: Anchors and
    /// positions: a bill of materials drops parts without failing).
    /// </summary>
    const bool WithItsSymbols = true;

    /// <summary>
    /// Every table annotation on the reference's sheet, as one element apiece, with what it takes to replicate it
    /// where it differs by type rather than sharing one path.
    /// </summary>
    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet) =>
        reference.Tables
            .Where(table => string.Equals(table.Sheet, sheet.Id, StringComparison.OrdinalIgnoreCase))
            .Select(table => new ReplicaElement(Phase, Label(table), context => Table(context, table), 1));

    /// <summary>
    /// What names a table in the log: the reference's id, with its title or, failing that, its type.
    /// </summary>
    public static string Label(DdmTable table) => $"{table.Id} ({table.Title ?? table.Type})";

    /// <summary>
    /// The anchor a reference table was anchored by, as the record names it.
    /// </summary>
    public static Swconst.swBOMConfigurationAnchorType_e AnchorOf(DdmTable table) =>
        TableAnchors.OfRecorded(table.AnchorType);

    /// <summary>
    /// Puts an inserted table where the reference had it, after the rows that size it have been written, and only
    /// after telling it not to rest on its own anchor: an anchored table snaps to the position that anchor names
    /// rather than keeping a position handed to it (LIMITATIONS.md).
    /// </summary>
    public static void Seat(ReplicaContext context, Sldw.ITableAnnotation table, DdmTable reference)
    {
        var element = $"{Label(reference)} position";
        // Fewer than two coordinates means there is nowhere to seat the table, and that is logged
        // as approximate rather than as missed.
        if (reference.PositionM is not { Length: >= 2 } position)
        {
            context.Log.Approximate(Phase, element, "the reference records no position, so it stays where it was inserted");
            return;
        }

        var anchor = AnchorOf(reference);

        // AnchorType names the corner PositionM is measured to, where Anchored still holds the table against moving.
        var released = ComRead.Attempt("ITableAnnotation.Anchored", () =>
        {
            // The anchor is released before the move, since an anchored table would snap back to
            // its anchor and ignore the position set next.
            table.Anchored = false;
            return true;
        });

        var kindOfCorner = ComRead.Attempt("ITableAnnotation.AnchorType", () =>
        {
            // Each COM write is attempted separately, so a failed release does not stop the anchor
            // type from being set, and either failure lands in the detail text.
            table.AnchorType = (int)anchor;
            return true;
        });

        var annotation = table.GetAnnotation();
        // The position goes to the annotation with z at zero; a missing annotation counts as not
        // seated.
        var seated = annotation?.SetPosition2(position[0], position[1], 0.0) ?? false;
        var placed = annotation?.GetPosition() as double[];
        var detail = $"{anchor} corner at ({position[0]:0.####}, {position[1]:0.####}); reads back "
                   + (placed is { Length: >= 2 } ? $"({placed[0]:0.####}, {placed[1]:0.####})" : "nothing")
                   + (released.IsMeasured ? "" : $"; anchor release {released.Describe()}")
                   + (kindOfCorner.IsMeasured ? "" : $"; anchor type {kindOfCorner.Describe()}");

        // Seating counts as done only when SetPosition2 reported success and both read-back
        // coordinates lie within 0.5 mm of the reference's, for example 0.1000 against 0.1004.
        if (seated && placed is { Length: >= 2 }
            && Math.Abs(placed[0] - position[0]) <= TableSeatedToleranceM
            && Math.Abs(placed[1] - position[1]) <= TableSeatedToleranceM)
        {
            context.Log.Done(Phase, element, detail);
        }
        else
        {
            context.Log.Approximate(Phase, element, $"SetPosition2 returned {seated}; {detail}");
        }
    }

    static void Table(ReplicaContext context, DdmTable table)
    {
        if (string.Equals(table.Type, BomType, StringComparison.Ordinal))
        {
            ReplicaBom.Build(context, table);
            return;
        }

        if (string.Equals(table.Type, RevisionType, StringComparison.Ordinal))
        {
            Revision(context, table);
            return;
        }

        if (string.Equals(table.Type, GeneralType, StringComparison.Ordinal))
        {
            ReplicaGeneralTable.Build(context, table);
            return;
        }

        context.Log.Missed(Phase, Label(table), $"a {table.Type} table is not replicated");
    }

    // ---- revision block ----

    static void Revision(ReplicaContext context, DdmTable reference)
    {
        var element = Label(reference);
        var (revisions, inserted, fault) =
            DrawingAnnotationEditOps.RevisionTableOnTheSheet(context.Sw, context.Drawing, element);
        // A fault takes precedence over an absent table in what is logged as missed.
        if (fault is not null || revisions is null)
        {
            context.Log.Missed(Phase, element, fault ?? "no revision table was inserted");
            return;
        }

        // The same table as a ITableAnnotation, which SOLIDWORKS reports the revision table's own rows and columns
        // through and which ReplicaTableSize and TableCellText read and write through ITableAnnotation. Preferred as
        // handed, which it may already be; otherwise obtained from the feature the table belongs to.
        var table = TableOf(revisions);
        if (table is null)
        {
            context.Log.Missed(Phase, element, "the revision table could not be read as a table");
            return;
        }

        context.Log.Done(Phase, element, inserted ? "inserted from the revision template" : "the template's own revision table");
        // Rows are written before resizing and seating, because seating has to come after the rows
        // that size the table.
        RevisionRows(context, revisions, table, reference);
        ReplicaTableSize.Apply(context, table, reference);
        Seat(context, table, reference);
    }

    /// <summary>
    /// Adds every data row of the reference as a revision, each guarded on its own, or says why none can be told
    /// from the reference's header.
    /// </summary>
    static void RevisionRows(ReplicaContext context, Sldw.IRevisionTableAnnotation revisions, Sldw.ITableAnnotation table, DdmTable reference)
    {
        // Without a header row to tell data from titles no revision is added at all, rather than
        // adding header rows as revisions.
        if (DataRows(reference) is not { } rows)
        {
            context.Log.Missed(Phase, $"{Label(reference)} rows",
                "no row of the reference reads as its column titles, so its rows cannot be told from its header");
            return;
        }

        foreach (var row in rows)
        {
            ReplicaGuard.Run(context, Phase, RevisionElement(reference, row),
                () => RevisionRow(context, revisions, table, reference, row));
        }
    }

    /// <summary>What names a revision row in the log: the table's label and the row's revision.</summary>
    static string RevisionElement(DdmTable reference, IReadOnlyList<string> row) =>
        $"{Label(reference)} row {Cell(row, RevisionColumn(reference))}";

    /// <summary>
    /// The revision table — <paramref name="revisions"/> itself where it is an ITableAnnotation, as it now is,
    /// otherwise the ITableAnnotation collection of the feature the table belongs to (IRevisionTableAnnotation:
    /// GetTableAnnotations) — where there is one to find, which there apparently is not for every block.
    /// </summary>
    internal static Sldw.ITableAnnotation? TableOf(Sldw.IRevisionTableAnnotation revisions)
    {
        if (revisions is Sldw.ITableAnnotation direct)
            return direct;

        if (revisions.RevisionTableFeature is not Sldw.IRevisionTableFeature feature
            || feature.GetTableAnnotations() is not object[] tables)
        {
            return null;
        }

        return tables.OfType<Sldw.ITableAnnotation>().FirstOrDefault();
    }

    /// <summary>
    /// The reference's data rows, past its header, or null where its rows cannot be told apart that way
    /// (Execution.TableBody: RowsBelowHeader).
    /// </summary>
    static IEnumerable<List<string>>? DataRows(DdmTable reference) =>
        TableBody.RowsBelowHeader(reference.Rows, reference.ColumnTitles);

    /// <summary>Where the reference's revision column is among its column titles, or no column where it names none anybody knows.</summary>
    static int? RevisionColumn(DdmTable reference) =>
        RevisionColumnClassifier.ColumnOf(reference.ColumnTypes, reference.ColumnTitles, RevisionColumnRole.Revision);

    /// <summary>The cell behind a column, or empty where the row is missing it or the column was never read.</summary>
    static string Cell(IReadOnlyList<string> row, int? column) =>
        column is { } present && present < row.Count ? row[present] : "";

    static void RevisionRow(ReplicaContext context, Sldw.IRevisionTableAnnotation revisions, Sldw.ITableAnnotation table, DdmTable reference, IReadOnlyList<string> row)
    {
        var element = RevisionElement(reference, row);
        // A row with no revision column still adds a revision, with an empty label.
        var id = revisions.AddRevision(Cell(row, RevisionColumn(reference)));
        // A negative id means AddRevision failed and there is no row to write or to take back.
        if (id < 0)
        {
            context.Log.Missed(Phase, element, $"AddRevision returned {id}");
            return;
        }

        // Guarded so that a throw while writing the row's cells takes the revision it had added back off the sheet.
        ReplicaGuard.Run(context, Phase, element,
            () => RevisionCells(context, revisions, table, reference, row, id, element),
            () => TakenBack(revisions, id));
    }

    static void RevisionCells(ReplicaContext context, Sldw.IRevisionTableAnnotation revisions, Sldw.ITableAnnotation table, DdmTable reference, IReadOnlyList<string> row, int id, string element)
    {
        var rowNumber = revisions.GetRowNumberForId(id);
        if (rowNumber < 0)
        {
            // A row that cannot be found is removed again, and the message says whether the
            // removal worked.
            context.Log.Missed(Phase, element, $"the row of revision {id} could not be found ({rowNumber}){TakenBack(revisions, id)}");
            return;
        }

        var written = new List<string>();
        // Every reference column is walked, so a column the replica lacks is reported by its title
        // rather than skipped silently.
        for (var column = 0; column < reference.ColumnTitles.Count; column++)
        {
            var replicaColumn = ReplicaColumn(table, reference, column);
            var words = Cell(row, column);
            if (replicaColumn < 0)
            {
                written.Add($"no '{reference.ColumnTitles[column]}' column");
                continue;
            }

            // Each write is read back and compared with outer whitespace trimmed, so only text
            // that really changed is reported.
            TableCellText.Write(table, rowNumber, replicaColumn, words);
            var read = TableCellText.Written(table, rowNumber, replicaColumn);
            if (!string.Equals((read.Value ?? "").Trim(), words.Trim(), StringComparison.Ordinal))
            {
                written.Add($"{reference.ColumnTitles[column]} reads '{read.Value ?? ""}' not '{words}'");
            }
        }

        // The whole reference row, joined with " | ", is the logged description, and each column
        // that failed becomes one problem.
        context.Log.Outcome(Phase, element, string.Join(" | ", row), written);
    }

    /// <summary>
    /// Removes a revision row the replica had added, when that can be done, and says where that leaves it either way.
    /// </summary>
    /// <remarks>
    /// A half-written row that stayed would print as a row the reference's revision block did not have.
    /// </remarks>
    static string TakenBack(Sldw.IRevisionTableAnnotation revisions, int id)
    {
        var taken = ComRead.Attempt($"IRevisionTableAnnotation.{nameof(Sldw.IRevisionTableAnnotation.DeleteRevision)}",
            () => revisions.DeleteRevision(id, true));
        // The row counts as removed only when the call both completed and returned true.
        return taken.IsMeasured && taken.Value
            ? "; the revision row it had added was removed, so none of it stays on the sheet"
            : "; the revision row it added could not be removed and stays on the sheet";
    }

    /// <summary>The replica's column holding a reference column's data: by title where the titles say so, else by position when the counts agree.</summary>
    static int ReplicaColumn(Sldw.ITableAnnotation table, DdmTable reference, int column)
    {
        var title = reference.ColumnTitles[column];
        for (var candidate = 0; candidate < table.ColumnCount; candidate++)
        {
            // The first replica column whose title matches wins, so duplicate titles always map to
            // the lowest index.
            if (BomColumnKind.SameColumn(table.GetColumnTitle(candidate), title))
                return candidate;
        }

        // Position stands in for title only when both tables have the same number of columns;
        // otherwise the column is reported as absent by returning -1.
        return table.ColumnCount == reference.ColumnTitles.Count ? column : -1;
    }
}
