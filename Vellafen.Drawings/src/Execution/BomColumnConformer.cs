using System.Runtime.InteropServices;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Writes a BOM's columns to the order and content the learned reference layout records, over
/// whatever the matched table template would otherwise print: columns are inserted, moved or hidden,
/// then bound to their component property and titled, and the outcome is read back and reported.
/// </summary>
internal static class BomColumnConformer
{
    private const string NotATable = "the BOM is not a table whose columns can be read";
    private const string ColumnsUnread = "its columns could not be read";

    /// <param name="learnedColumns">
    /// The ordered columns the learned reference layout draws — each with its title and, where known,
    /// the kind of column it is. Empty when nothing was learned: nothing learned means nothing is
    /// asserted.
    /// </param>
    /// <returns>
    /// Every reason the table is not the layout asked for, or an empty sequence when it is, or when
    /// there was nothing to do and the template table was left exactly as it was found.
    /// </returns>
    public static IReadOnlyList<string> Conform(IBomTableAnnotation? bom,
        IReadOnlyList<BomColumnWant> learnedColumns,
        List<string> warnings)
    {
        // Only the columns the plan places are used; with none, or no BOM, the table is not
        // touched.
        IReadOnlyList<BomColumnWant> wanted = BomColumnPlan.Placed(learnedColumns);
        if (bom is null || wanted.Count == 0) return Array.Empty<string>();

        ITableAnnotation? table = bom as ITableAnnotation;
        if (table is null) return [NotATable];

        // Read the table's titles first: the plan is decided against what the template already has.
        List<string>? before = ReadTitles(table, warnings);
        // Without the starting titles no plan can be made, so nothing is changed.
        if (before is null) return [ColumnsUnread];

        // Column kinds are read only when some wanted column names its kind.
        bool listsKinds = wanted.Any(want => want.Listed.HasValue);
        // When kinds are not read the plan gets an empty list, and columns are matched by title
        // alone.
        IReadOnlyList<BomColumnKind?> offered = listsKinds
            ? ReadKinds(table, bom, before.Count, wanted, warnings) : Array.Empty<BomColumnKind?>();

        // Decide the operations once, apply them in order, then settle bindings and titles only when
        // every operation was applied.
        IReadOnlyList<BomColumnOperation> operations = BomColumnPlan.Resolve(before, offered, wanted);
        // Every operation is attempted even after one fails; only the count of successes is kept.
        int applied = operations.Count(operation => ApplyOne(table, bom, operation, warnings));
        // Bindings and titles are indexed by wanted position, which is only meaningful once every
        // insert, move and hide has landed; otherwise settling is skipped and counts as zero
        // asked.
        Settled settled = applied == operations.Count ? Settle(table, bom, wanted, warnings) : default;
        // Nothing planned, nothing to settle and no kinds to check means the template already
        // matches, so no report is made.
        if (operations.Count == 0 && settled.Asked == 0 && !listsKinds) return Array.Empty<string>();

        List<string>? after = ReadTitles(table, warnings);
        return ReportOutcome(table, bom, before, after, wanted, applied + settled.Done,
            operations.Count + settled.Asked, warnings);
    }

    /// <summary>
    /// What kind of column each column of the table is. The column type is read only when some
    /// wanted column is an unbound kind, and the bound custom property only when some wanted column
    /// binds one and the column is not filled in by SolidWorks. An unreadable column type gives up
    /// on kinds altogether, and the columns are then placed by their titles only.
    /// </summary>
    private static IReadOnlyList<BomColumnKind?> ReadKinds(ITableAnnotation table,
        IBomTableAnnotation bom, int columns, IReadOnlyList<BomColumnWant> wanted, List<string> warnings)
    {
        bool listsBound = wanted.Any(want => want.Listed is { BindsCustomProperty: false });
        bool listsCustomProperty = wanted.Any(want => want.Listed is { BindsCustomProperty: true });

        List<BomColumnKind?> kinds = new();
        // Kinds are read one per column in table order, so an index here is a table column index.
        for (int column = 0; column < columns; column++)
        {
            int? encoding = null;
            if (listsBound)
            {
                ComRead<int> type = BomTableReader.ColumnType(table, column);
                // One unreadable type abandons all kinds, not just this column, so the plan never
                // mixes kinds and titles.
                if (!type.IsMeasured)
                {
                    warnings.Add("BOM column types could not be read (" + type.Describe() +
                                 ") — a column the reference lists by what SolidWorks fills in is " +
                                 "placed by its title only");
                    return Array.Empty<BomColumnKind?>();
                }

                encoding = type.Value;
            }

            // Columns SolidWorks fills in have no custom property to read, so the read is skipped
            // for them.
            string? property = listsCustomProperty && !BomColumnKind.FilledBySolidWorks(encoding)
                ? BomTableReader.ColumnCustomProperty(bom, column).Value
                : null;
            kinds.Add(BomColumnKind.Read(encoding, property));
        }

        return kinds;
    }

    /// <summary>
    /// Runs one planned operation. A COM exception thrown by the operation is a warning, never an
    /// abort: the table keeps the column layout its template gave it.
    /// </summary>
    private static bool ApplyOne(ITableAnnotation table, IBomTableAnnotation bom, BomColumnOperation operation,
        List<string> warnings)
    {
        try
        {
            // An action not listed counts as not applied.
            return operation.Action switch
            {
                BomColumnAction.Insert => Insert(table, bom, operation, warnings),
                BomColumnAction.Move => Move(table, operation, warnings),
                BomColumnAction.Hide => Hide(table, operation, warnings),
                _ => false
            };
        }
        catch (COMException exception)
        {
            warnings.Add($"BOM column '{operation.Title}': {operation.Action} threw ({exception.Message}) — " +
                         "the table keeps the column layout its template gave it");
            return false;
        }
    }

    private static bool Insert(ITableAnnotation table, IBomTableAnnotation bom, BomColumnOperation operation,
        List<string> warnings)
    {
        if (!TableColumnInsert.At(table, operation.Index, operation.Title, operation.Kind.ColumnType))
        {
            warnings.Add($"BOM column '{operation.Title}' could not be inserted — the reference " +
                         "drawings show it, so this BOM will be missing a column the standard expects");
            return false;
        }

        // A column whose kind binds a component property is bound to that property; any other
        // column keeps the type it was inserted with.
        string? property = operation.Kind.BindsCustomProperty ? operation.Kind.CustomProperty : null;
        // A failed binding is a warning only: the column was inserted, so the operation still
        // counts as applied.
        if (property is not null && property.Length > 0 && !bom.SetColumnCustomProperty(operation.Index, property))
        {
            warnings.Add($"BOM column '{operation.Title}' was added but no component property of that " +
                         "name could be bound to it — the column will print empty until the models carry " +
                         "that property");
        }

        return true;
    }

    private static bool Move(ITableAnnotation table, BomColumnOperation operation, List<string> warnings)
    {
        if (TableColumnMove.Before(table, operation.Index, operation.Destination))
            return true;

        warnings.Add($"BOM column '{operation.Title}' could not be moved into the order the reference " +
                     "drawings use — the columns are all present but not in the standard's order");
        return false;
    }

    private static bool Hide(ITableAnnotation table, BomColumnOperation operation, List<string> warnings)
    {
        try
        {
            // Hidden, not deleted, so the column stays in the table and its index does not shift
            // for later operations.
            table.ColumnHidden[operation.Index] = true;
            return true;
        }
        catch (COMException exception)
        {
            warnings.Add($"BOM column '{operation.Title}' is not in the standard's column list but could not be " +
                         $"hidden ({exception.Message}) — it will print alongside the learned columns");
            return false;
        }
    }

    /// <summary>
    /// Every column at a position the standard names is bound to the component property its kind
    /// asks for and given the title the standard gives it, wherever what it reads back differs. The
    /// title and the property it binds through are two separate things, so both are checked.
    /// </summary>
    private static Settled Settle(ITableAnnotation table, IBomTableAnnotation bom,
        IReadOnlyList<BomColumnWant> wanted, List<string> warnings)
    {
        int asked = 0;
        int done = 0;
        // Capped at the table's column count, so wanted columns beyond the table are skipped here
        // and show up in the report.
        for (int column = 0; column < Math.Min(wanted.Count, TotalColumns(table)); column++)
        {
            BomColumnWant want = wanted[column];

            // Only a column whose kind binds a non-empty property is bound, and only when the
            // property read back differs, ignoring case.
            if (want.Listed is { BindsCustomProperty: true } listed &&
                listed.CustomProperty is { Length: > 0 } property &&
                !string.Equals(BomTableReader.ColumnCustomProperty(bom, column).Value, property,
                    StringComparison.OrdinalIgnoreCase))
            {
                asked++;
                if (Bind(bom, column, want.Title, property, warnings)) done++;
            }

            // Titles compare case-sensitively, so a difference in case alone triggers a retitle.
            if (want.Title is not null &&
                !string.Equals(ComRead.Attempt("ITableAnnotation.GetColumnTitle",
                    () => table.GetColumnTitle(column)).Value, want.Title, StringComparison.Ordinal))
            {
                asked++;
                if (Retitle(table, column, want.Title, warnings)) done++;
            }
        }

        return new Settled(asked, done);
    }

    /// <summary>
    /// Binds the column to the component property; a refusal is reported as a warning, with the
    /// reason the call gave.
    /// </summary>
    private static bool Bind(IBomTableAnnotation bom, int column, string title, string property,
        List<string> warnings)
    {
        ComRead<bool> bound = ComRead.Attempt("IBomTableAnnotation.SetColumnCustomProperty",
            () => bom.SetColumnCustomProperty(column, property));
        // A failed or throwing call reads as false.
        if (bound.ValueOr(false)) return true;

        warnings.Add($"BOM column '{title}' is on the sheet but no component property '{property}' could " +
                     $"be bound to it ({bound.WhyFalse()}) — it prints empty until the models carry " +
                     "that property");
        return false;
    }

    private static bool Retitle(ITableAnnotation table, int column, string title, List<string> warnings)
    {
        ComRead<bool> titled = ComRead.Attempt("ITableAnnotation.SetColumnTitle",
            () => table.SetColumnTitle(column, title));
        if (titled.ValueOr(false)) return true;

        // Columns are numbered from one in the message but indexed from zero in the table.
        warnings.Add($"BOM column {column + 1} could not be titled '{title}' ({titled.WhyFalse()}) — it keeps its " +
                     "template's title");
        return false;
    }

    private static List<string>? ReadTitles(ITableAnnotation table, List<string> warnings)
    {
        try
        {
            List<string> titles = new();
            // A COM error on any column drops the whole read, so a partial title list is never
            // returned.
            for (int column = 0; column < TotalColumns(table); column++)
                titles.Add(table.GetColumnTitle(column));
            return titles;
        }
        catch (COMException exception)
        {
            warnings.Add($"BOM columns could not be read ({exception.Message}) — the learned column layout was not applied");
            return null;
        }
    }

    private static int TotalColumns(ITableAnnotation table)
    {
        try
        {
            return table.TotalColumnCount;
        }
        catch (COMException)
        {
            // An unreadable count is read as zero columns, so loops over it do nothing.
            return 0;
        }
    }

    /// <summary>
    /// Reports the layout the table reads back against what the standard asks for, together with how
    /// many of the attempted changes were applied. What the table holds at the end is what settles it.
    /// </summary>
    private static IReadOnlyList<string> ReportOutcome(ITableAnnotation table, IBomTableAnnotation bom,
        IReadOnlyList<string> before, IReadOnlyList<string>? after,
        IReadOnlyList<BomColumnWant> learned, int applied, int requested, List<string> warnings)
    {
        if (after is null) return [ColumnsUnread];

        // Only the first positions that the learned layout names are compared; extra columns after
        // them are ignored.
        List<string> visible = after.Take(learned.Count).ToList();
        List<string> want = learned.Select(learned => learned.Title ?? "").ToList();
        // A wanted position past the table's end is reported as missing; reasons that come back
        // null mean the column matches and are dropped.
        List<string> mismatch = learned.Select((want, index) =>
                index < visible.Count ? Unheld(table, bom, index, visible[index], want)
                                      : "'" + want.Title + "' is not in the table")
            .OfType<string>().ToList();

        if (mismatch.Count == 0)
        {
            warnings.Add($"BOM columns set to the standard's layout ({string.Join(", ", want)}) — " +
                         $"{applied} of {requested} change(s) applied to a table that carried " +
                         string.Join(", ", before.Where(title => !string.IsNullOrWhiteSpace(title))));
            // An empty list here means the table matches the layout.
            return mismatch;
        }

        warnings.Add($"BOM columns are still not the standard's layout: it wants {string.Join(", ", want)} " +
                     $"and the table reads {string.Join(", ", visible.Where(title => !string.IsNullOrWhiteSpace(title)))} " +
                     $"after {applied} of {requested} change(s)");
        return mismatch;
    }

    /// <summary>
    /// Whether the table holds a column at the position and kind the standard gives it, or why it
    /// does not. A column with no known kind is judged by its title; a bound kind by the property it
    /// binds; an unbound kind by its column type.
    /// </summary>
    private static string? Unheld(ITableAnnotation table, IBomTableAnnotation bom,
        int column, string title, BomColumnWant want)
    {
        BomColumnKind required;
        // A want with no kind is judged by title alone and needs no further read.
        if (want.Listed is { } kind) required = kind;
        else if (BomColumnKind.SameColumn(title, want.Title)) return null;
        else return "'" + want.Title + "' is not in its place";

        if (required.BindsCustomProperty)
        {
            ComRead<string> property = BomTableReader.ColumnCustomProperty(bom, column);
            if (!property.IsMeasured) return $"what '{want.Title}' lists could not be read ({property.Describe()})";
            // A property that reads back null is treated as an empty binding.
            return required.Lists(BomColumnKind.Bound(property.Value ?? ""))
                ? null : "'" + want.Title + "' does not list the " + required.ListedAs;
        }

        ComRead<int> type = BomTableReader.ColumnType(table, column);
        if (!type.IsMeasured) return $"what '{want.Title}' lists could not be read ({type.Describe()})";

        // A column type that maps to no kind fails the check.
        return BomColumnKind.Read(type.Value, null) is { } reading && reading.Lists(required)
            ? null : "'" + want.Title + "' does not list the " + required.ListedAs;
    }

    /// <summary>How many changes settling the layout asked for, and how many of them landed.</summary>
    private readonly record struct Settled(int Asked, int Done);
}
