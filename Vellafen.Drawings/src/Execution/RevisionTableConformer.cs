using System.Runtime.InteropServices;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Gives an inserted revision table the reference's columns and title, and reports what about it still differs.
/// </summary>
internal static class RevisionTableConformer
{
    private sealed record WantedColumn(string Kind, string Title);

    private const string ListSeparator = ", ";
    private const char KindSeparator = '_';

    /// <summary>Gives <paramref name="table"/> the <paramref name="recipe"/>'s columns, dropping the ones SolidWorks will not insert.</summary>
    public static RevisionTableConformance Conform(ITableAnnotation table, RevisionTablePlan recipe)
    {
        var form = recipe.Form;
        if (form is null)
        {
            return RevisionTableConformance.UnlikeBecause(RevisionColumnPlan.Unreproducible(recipe));
        }

        try
        {
            // Zip stops at the shorter of the kinds and titles, so unmatched entries on either
            // side are dropped. Titles are trimmed here because the headers they are compared with
            // are trimmed too.
            var columns = form.ColumnKinds.Zip(recipe.Columns, (kind, title) => new WantedColumn(kind, title.Trim()))
                .ToList();
            var removed = new List<string>();

            // A column SolidWorks will not insert is dropped from the wanted ones and reported; any other refusal
            // ends the conform.
            while (FirstRefused(table, columns) is { } step)
            {
                if (step.Action != RevisionColumnAction.Insert)
                {
                    return RevisionTableConformance.UnlikeBecause(
                        $"SolidWorks refused to {(step.Action == RevisionColumnAction.Delete ? "remove" : "move")} its column {step.Index + 1}");
                }

                // The title is read before RemoveAt, because step.Index points into the list as it
                // was before the removal.
                removed.Add(columns[step.Index].Title);
                columns.RemoveAt(step.Index);
            }

            // Every column is headed before the title is set; the first header SolidWorks refuses is reported.
            if (columns.Select((column, index) => (column.Title, index)).FirstOrDefault(header => !Headed(table, header.index, header.Title)).Title is { } refused)
            {
                return RevisionTableConformance.UnlikeBecause(
                    $"SolidWorks refused the column header '{refused}'");
            }

            if (form.Title is { } title)
            {
                table.Title = title;
            }

            // The title row is shown only when the reference has a title, and hidden otherwise.
            table.TitleVisible = form.Title is not null;

            return new RevisionTableConformance(Differs(table, columns, form), removed);
        }
        catch (COMException refused)
        {
            return RevisionTableConformance.UnlikeBecause(
                $"SolidWorks faulted while it was given the reference's columns ({refused.Message})");
        }
    }

    /// <summary>The step SolidWorks still refuses, or <see langword="null"/> once the table answers <see cref="RevisionColumnPlan.Resolve"/>.</summary>
    private static RevisionColumnStep? FirstRefused(ITableAnnotation table, IReadOnlyList<WantedColumn> columns) =>
        RevisionColumnPlan.Resolve(KindsOf(table), columns.Select(column => column.Kind).ToList())
            .FirstOrDefault(step => !Applied(table, step, columns));

    /// <summary>What about the now-conformed table still is not the reference's, phrased to follow "it reads ...".</summary>
    private static string? Differs(ITableAnnotation table, IReadOnlyList<WantedColumn> columns, TableForm form)
    {
        var kinds = KindsOf(table);
        var headers = Enumerable.Range(0, table.TotalColumnCount).Select(column => HeaderOf(table, column)).ToList();
        var wantedKinds = columns.Select(column => column.Kind).ToList();
        var wantedHeaders = columns.Select(column => column.Title).ToList();

        // A column of the wrong kind counts as a difference even when its header reads right.
        if (!kinds.SequenceEqual(wantedKinds, StringComparer.Ordinal) || !headers.SequenceEqual(wantedHeaders, StringComparer.Ordinal))
        {
            return $"it reads {Listed(headers)} where the reference's reads {Listed(wantedHeaders)}";
        }

        // A hidden title counts as null, so it matches a reference that has no title. A shown but
        // empty title reads "" and does not match one.
        var title = table.TitleVisible ? (table.Title ?? "").Trim() : null;
        if (!string.Equals(title, form.Title?.Trim(), StringComparison.Ordinal))
        {
            return $"its title row reads '{title ?? ""}' where the reference's reads '{form.Title ?? ""}'";
        }

        return null;
    }

    /// <summary>
    /// SetColumnTitle is skipped when the header already reads right, so an unchanged column cannot
    /// be refused.
    /// </summary>
    private static bool Headed(ITableAnnotation table, int column, string title) =>
        HeaderOf(table, column) == title || table.SetColumnTitle(column, title);

    private static string HeaderOf(ITableAnnotation table, int column) =>
        (table.GetColumnTitle(column) ?? "").Trim();

    private static List<string> KindsOf(ITableAnnotation table) =>
        Enumerable.Range(0, table.TotalColumnCount).Select(column => KindAt(table, column)).ToList();

    private static string KindAt(ITableAnnotation table, int column) =>
        SwEnumNames.Of<swTableColumnTypes_e>(table.GetColumnType(column));

    private static bool Applied(ITableAnnotation table, RevisionColumnStep step, IReadOnlyList<WantedColumn> columns) =>
        step.Action switch
        {
            RevisionColumnAction.Delete => table.DeleteColumn(step.Index),
            RevisionColumnAction.Insert => TableColumnInsert.At(table, step.Index, columns[step.Index].Title,
                                               (int)Enum.Parse<swTableColumnTypes_e>(step.Kind))
                                           && KindAt(table, step.Index) == step.Kind,
            _ => TableColumnMove.Before(table, step.Index, step.Destination),
        };

    private static string Listed(IEnumerable<string> items) => string.Join(ListSeparator, items);
}
