using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// An expectation that a table is to carry a row, held against the group's reading of
/// which tables exist afterwards and of the rows each gained.
/// </summary>
/// <remarks>
/// A table with no reading from before the group was made in it, so whether it gained
/// the row cannot be told.
/// </remarks>
internal static class AddedRowJudge
{
    /// <summary>
    /// Every requested cell must resolve to a value first. A cell whose value cannot be
    /// told leaves the expectation unobservable, rather than ruling a table or row missing.
    /// </summary>
    public static Judgement Judge(GroupReads reads, StatementScope scope, AddsTableRow adds)
    {
        var wanted = adds.Cells.Select(cell => new Wanted(cell.Column, cell.Value.Label, scope.Requested(cell.Value))).ToList();
        var unresolved = wanted.Where(cell => cell.Value == null).Select(cell => cell.Label).ToList();
        if (unresolved.Count > 0) return Judgement.Unobservable(RequestedValue.Unnamed(unresolved));
        var tables = reads.After.Values.Select(element =>
        {
            var rows = element.Rows;
            if (rows == null || !scope.Covers(adds.Where, element)) return null;
            return new RowTable(element, rows, reads.Before.GetValueOrDefault(element.Key)?.Rows);
        }).OfType<RowTable>().ToList();
        var where = scope.Where(adds.Where.Scope);
        if (tables.Count == 0) return Missing(scope, adds, $"no table{where} can take the row");
        // A partial read on either side could hide the added row or fake one, so any truncated
        // table makes the verdict unobservable before growth is weighed.
        var truncated = tables.FirstOrDefault(table => table.Rows.Truncated || (table.Before?.Truncated ?? false));
        if (truncated != null) return Judgement.Unobservable($"{truncated.Element.Name}'s rows were read only in part");
        // A table with no earlier reading cannot show growth; only tables read both before and
        // after are compared.
        var grown = tables.Select(table => (table.Before == null ? null : table.Rows.AddedTo(table.Before)) is { } row ? new Grown(table, row) : null).OfType<Grown>().ToList();
        // Any grown table whose row holds every requested cell proves the expectation, even when
        // another table also grew with different cells.
        var distinct = grown.FirstOrDefault(each => Misread(each, wanted) == null);
        if (distinct != null) return Judgement.Proven($"{distinct.Table.Element.Name} gained the row {Shown(distinct.Row)}", Claims(distinct.Table.Element));
        // A table grew but no grown table matched, so the first one stands as evidence of the
        // wrong cells.
        var seen = grown.FirstOrDefault();
        if (seen != null)
            return Judgement.NotObserved($"{seen.Table.Element.Name} gained the row {Shown(seen.Row)}, but {Misread(seen, wanted)}", Claims(seen.Table.Element));
        // Only reached when nothing grew; a table made in the group may hold the row but has no
        // earlier rows to compare against.
        var made = tables.FirstOrDefault(table => table.Before == null);
        if (made != null) return Judgement.Unobservable($"{made.Element.Name} was made in this group, so the rows it held before were never read");
        // A recorded change to the rows or content of a table explains the absence more precisely
        // than a bare no-growth message.
        var changed = tables.FirstOrDefault(table => reads.Changes.Any(Claims(table.Element)));
        return Missing(scope, adds, changed != null ? $"{changed.Element.Name} did not gain exactly one row beside its earlier rows" : $"no table{where} gained a row");
    }

    private static Judgement Missing(StatementScope scope, AddsTableRow adds, string evidence)
    {
        // When the statement's place was never listed for reading, absence cannot be told from
        // unread, so a missing verdict becomes unobservable.
        var closed = scope.Unlisted(adds.Where);
        return closed == null
            ? Judgement.Missing(evidence)
            : Judgement.Unobservable($"whether a table{scope.Where(adds.Where.Scope)} gained the row was not read: {closed}");
    }

    private sealed record Wanted(RevisionColumnRole Column, string Label, DdmValue? Value);
    private sealed record RowTable(DdmElement Element, TableRows Rows, TableRows? Before);
    private sealed record Grown(RowTable Table, IReadOnlyList<string> Row);

    /// <summary>
    /// The first requested cell the added row holds that differs from what was asked,
    /// named the way the drawing speaks it.
    /// </summary>
    private static string? Misread(Grown grown, IReadOnlyList<Wanted> wanted)
    {
        // A cell whose requested value is null never counts as a mismatch; Judge rejects such
        // cells earlier anyway.
        return wanted.Select(cell => (cell, read: DdmValue.Text(grown.Table.Rows.Cell(grown.Row, cell.Column))))
            .Where(read => read.cell.Value is { } value && !read.read.Same(value))
            .Select(read => $"its {grown.Table.Rows.ColumnName(read.cell.Column)} reads {read.read.Show()}, not the " +
                            $"requested {read.cell.Value?.Show()}").FirstOrDefault();
    }

    private static string Shown(IReadOnlyList<string> row) => DdmValue.Text(TableRows.Row(row)).Show();

    private static Func<DdmChange, bool> Claims(DdmElement table) => change =>
        change.Key == table.Key && (change.Field == DdmFields.Table.Rows || change.Field == DdmFields.Table.Content);
}
