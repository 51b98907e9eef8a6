using System.Globalization;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Drawings.Replica;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Putting a drawing's own release into its revision table.
/// </summary>
/// <remarks>
/// A single first-issue row the template brought is dated in the form the drawing uses; a
/// table that already holds more rows, or a row that is not a first issue, is left as it is
/// with a warning.
/// </remarks>
internal static class ReleaseRevisionRow
{
    private const string Topic = "revision table";

    private const string TheTemplates = "the template's";

    private sealed record Row(int Index, string Revision, string DatePattern, string How);

    /// <summary>
    /// Whose words the row is written as: a release the drawing's carried revision table
    /// names, or — with no release — the template's own row.
    /// </summary>
    private sealed record Origin(RevisionRelease? Release, string Whose);

    public static void Write(IDrawingDoc drawing, DrawingPlan plan, bool cameWithTheTemplate, DateTime today, SheetOutcome run)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(run);

        // Nothing is written while the plan still has reference fill-ins to clear.
        if (!ReferenceFillIns.AreClearedOn(plan))
        {
            return;
        }

        // A drawing that neither came with the template nor carries a revision release of
        // its own has no row to write.
        var origin = OriginOf(plan, cameWithTheTemplate);
        // A drawing that did not come with the template and whose carried revision table names no
        // release has no row to write.
        if (origin is null)
        {
            return;
        }

        // The current sheet is read; a sheet without a revision table ends the write silently.
        var revisions = RevisionTableOf(drawing);
        var table = revisions is null ? null : ReplicaTables.TableOf(revisions);
        if (table is null)
        {
            return;
        }

        var rows = LiveTableRows.Of(table);
        var filled = rows.FilledRows;
        // A null row list means the header could not be separated from the rows; the rows are left
        // untouched and a warning is raised.
        if (filled is null)
        {
            run.Warn($"{Topic}: its header could not be told from its rows, so they were left as they are — " +
                     "check them before release");
            return;
        }

        // Two or more filled rows are treated as existing history and never overwritten.
        if (filled.Count > 1)
        {
            run.Warn($"{Topic}: it already carries {filled.Count} revision rows, so they were left as {origin.Whose} " +
                     "own — check them before release");
            return;
        }

        // The plan's date convention, or one decided from the metadata's date format when the
        // plan carries none.
        var convention = plan.Dates ?? DrawingDateFormat.Decide(new DateEvidence(DatesPrinted.None, plan.Metadata?.DateFormat, Array.Empty<string>()), today);

        // The template path only dates an existing first-issue row; the release path may add a row
        // to an empty table. Here revisions is non-null, because table came from it.
        var row = origin.Release is null
            ? TemplateRow(rows, filled, convention, run)
            : ReleaseRow(revisions!, rows, filled, origin.Release, origin.Whose, convention, plan.TitleBlock?.Revision, run);
        if (row is null)
        {
            return;
        }

        // Only the date and drawn-by cells are written; the revision cell keeps what the row
        // already holds.
        Stamp(table, rows, row, plan.TitleBlock?.DrawnBy, today, run);
    }

    /// <summary>
    /// Whose words these are: the template's, when the drawing came with it; otherwise the
    /// release its carried revision table names, or null when it names none.
    /// </summary>
    private static Origin? OriginOf(DrawingPlan plan, bool cameWithTheTemplate)
    {
        if (!cameWithTheTemplate)
        {
            var carried = plan.CarriedTables;
            var release = carried?.Of("revision")?.Release;
            // A carried release counts only when it supplies revision text.
            return release is not null && Supplied.Text(release.Revision) is not null
                ? new Origin(release, $"{carried!.Reference}'s")
                : null;
        }

        return new Origin(null, TheTemplates);
    }

    private static IRevisionTableAnnotation? RevisionTableOf(IDrawingDoc drawing)
    {
        var revisions = ComRead.Attempt("ISheet.RevisionTable",
            () => (drawing.GetCurrentSheet() as ISheet)?.RevisionTable).Value;

        return revisions;
    }

    private static Row? TemplateRow(TableRows rows, IReadOnlyList<int> filled, DateConvention decided, SheetOutcome run)
    {
        // An empty template table gets no row; only the release path adds one.
        if (filled.Count == 0)
        {
            return null;
        }

        var existing = rows.RevisionRowAt(filled[0]);
        if (!existing.IsTheFirstIssue)
        {
            run.Warn($"{Topic}: its one row is revision '{DrawingText.Quote(existing.Revision ?? "")}', not a first issue, " +
                     $"so it was left as {TheTemplates} own — check it before release");
            return null;
        }

        return Dated(filled[0], existing.Revision ?? "", DrawingDateFormat.RowPattern(decided, new[] { existing }), TheTemplates, decided);
    }

    private static Row? ReleaseRow(IRevisionTableAnnotation revisions, TableRows rows, IReadOnlyList<int> filled,
        RevisionRelease release, string whose, DateConvention decided, string? drawingsRevision, SheetOutcome run)
    {
        // The release's own date pattern wins over the decided convention.
        var pattern = release.DatePattern ?? decided.Pattern;

        if (filled.Count == 1)
        {
            // A single existing row is re-dated and keeps its own revision text.
            return Dated(filled[0], rows.RevisionRowAt(filled[0]).Revision ?? "", pattern, whose, decided);
        }

        // An empty table gets a new row only for the revision the drawing states.
        var revision = Supplied.Text(drawingsRevision)?.Trim();
        if (revision is null)
        {
            run.Warn($"{Topic}: this drawing states no revision, so the table shows no release row — add it before release");
            return null;
        }

        var added = ComRead.Attempt("IRevisionTableAnnotation.AddRevision", () => revisions.AddRevision(revision));
        // A failed AddRevision or a negative id gives row -1, which skips the row lookup and leads
        // to the warning below.
        var row = added.ValueOr(-1) < 0
            ? -1
            : ComRead.Attempt("IRevisionTableAnnotation.GetRowNumberForId", () => revisions.GetRowNumberForId(added.Value)).ValueOr(-1);

        if (row >= 0)
        {
            return Dated(row, revision, pattern, whose, decided);
        }

        run.Warn($"{Topic}: SolidWorks did not add revision {revision} ({added.Describe()}), so the table shows no " +
                 "release row — add it before release");
        return null;
    }

    private static Row Dated(int index, string revision, string pattern, string whose, DateConvention decided) =>
        new(index, revision, pattern, DrawingDateFormat.RowWords(whose, decided, pattern));

    private static void Stamp(ITableAnnotation table, TableRows rows, Row row, string? drawnBy, DateTime today, SheetOutcome run)
    {
        // The invariant culture keeps month names and separators the same whatever the machine
        // locale.
        var date = today.ToString(row.DatePattern, CultureInfo.InvariantCulture);

        var values = new Dictionary<RevisionColumnRole, string> { [RevisionColumnRole.Date] = date };
        if (Supplied.Text(drawnBy) is { } by)
        {
            values[RevisionColumnRole.ChangedBy] = by.Trim();
        }

        var cells = RevisionColumnClassifier.CellsFor(rows.ColumnTypes, rows.ColumnTitles, values);

        // Every cell SolidWorks did not keep is reported, and the row is then not claimed as written.
        var kept = cells
            .Select(cell => KeptInstead(table, row.Index, cell.Column, cell.Text) is { } kept ? $"'{DrawingText.Quote(kept)}' in its {TitleOf(rows, cell.Column)} cell" : null)
            .OfType<string>()
            .ToList();

        // If any cell was not kept, nothing is reported as created, so the row is never claimed
        // half-written.
        if (kept.Count > 0)
        {
            run.Warn($"{Topic}: SolidWorks kept {string.Join(" and ", kept)} " +
                     $"of revision {row.Revision} — correct it before release");
            return;
        }

        // The drawn-by cell is named beside the date and revision.
        var named = cells.Where(cell => cell.Role == RevisionColumnRole.ChangedBy).Select(cell => ", " + TitleOf(rows, cell.Column) + " " + cell.Text);
        run.Created($"annotations: {Topic} → revision {row.Revision} dated {date} ({row.How}){string.Concat(named)}, and no history");
    }

    /// <summary>
    /// The words SolidWorks kept instead, or null when it kept the ones written.
    /// </summary>
    private static string? KeptInstead(ITableAnnotation table, int row, int column, string text)
    {
        // The text from before the write is kept so the warning can say what SolidWorks held on
        // to.
        var held = TableCellText.Written(table, row, column).ValueOr("");

        ComRead.Attempt("ITableAnnotation.Text2", () =>
        {
            TableCellText.Write(table, row, column, text);
            return true;
        });

        var kept = TableCellText.Written(table, row, column).ValueOr("");

        // Only the read-back is trimmed, so written text with surrounding spaces would always
        // count as not kept. On a mismatch, the earlier text is returned, not the new read-back.
        return string.Equals(kept.Trim(), text, StringComparison.Ordinal) ? null : held;
    }

    private static string TitleOf(TableRows rows, int column) => rows.ColumnTitles.ElementAtOrDefault(column) ?? "";
}
