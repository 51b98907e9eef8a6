using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Replica;

/// <summary>Recreates a reference bill-of-materials with its own API, and reports what did not transfer.</summary>
internal static class ReplicaBom
{
    private const string Phase = "tables";
    private const string ListSeparator = ", ";

    /// <summary>Whether the reference carries a bill-of-materials table with a BOM definition.</summary>
    public static bool Recreated(DrawingDocumentModel reference) => reference.Tables.Any(table =>
        string.Equals(table.Type, "swTableAnnotation_BillOfMaterials", StringComparison.Ordinal)
        && table.Bom is not null);

    /// <summary>
    /// The reference's table, re-created on the view showing its assembly through <see cref="IView.InsertBomTable4"/>;
    /// its columns, structure and rows are then conformed to the reference and the table is seated where the
    /// reference had it.
    /// </summary>
    public static void Build(ReplicaContext context, DdmTable reference)
    {
        string label = ReplicaTables.Label(reference);
        DdmBom? bom = reference.Bom;
        if (bom is null) { context.Log.Missed(Phase, label, "the reference table carries no BOM definition"); return; }

        if (Host(context, reference) is not { } host)
        {
            context.Log.Missed(Phase, label, "no replica view shows the assembly to hang the BOM on");
            return;
        }

        // Without a recorded position of at least two coordinates, the table goes to the sheet's
        // centre. For example, a 0.42 by 0.297 m sheet gives 0.21, 0.1485.
        double[] placement = reference.PositionM is { Length: >= 2 } wanted
            ? wanted : [context.SheetWidthM / 2, context.SheetHeightM / 2];

        BomTableShape shape = ShapeOf(reference, bom);
        string configuration = BomTableWriter.ListedConfiguration(host.View, stated: null);
        ComRead<IBomTableAnnotation?> inserted = ComRead.Attempt("IView.InsertBomTable4", () =>
            BomTableWriter.Insert(host.View, anchored: false, placement[0], placement[1],
                anchor: ReplicaTables.AnchorOf(reference), configuration, shape));
        if (inserted.Value is not { } table)
        {
            context.Log.Missed(Phase, label, $"InsertBomTable4 on '{host.Name}' gave no table ({inserted.Describe()})");
            return;
        }

        context.Log.Done(Phase, label,
            $"on '{host.Name}' listing its configuration '{configuration}': {shape.Describe()}; {Link(context, table)}");

        // Each pass runs under its own guard, so a failure in columns still lets structure and
        // rows be tried, and each is logged under its own label.
        ReplicaGuard.Run(context, Phase, label + " columns", () => Columns(context, table, shape, label));
        // This rebuild sits between the column pass and the structure pass, so rows are arranged
        // against the rebuilt column layout. A failed rebuild is only recorded in the attempt and
        // does not stop the later passes.
        ComRead.Attempt("IModelDoc2.EditRebuild3", () => context.Doc.EditRebuild3());
        ReplicaGuard.Run(context, Phase, label + " structure", () => ReplicaBomRows.Arrange(context, table, reference, label));
        ReplicaGuard.Run(context, Phase, label + " rows", () => Rows(context, table, bom, label));

        // The table is seated only when it can be viewed as a general table annotation. Otherwise
        // it stays at its insertion point.
        if (table is ITableAnnotation placed) ReplicaTables.Seat(context, placed, reference);
    }

    /// <summary>
    /// The view a BOM hangs on: the one the reference says it was inserted into when that view also landed on
    /// the replica's sheet, otherwise the view holding the most of the reference's balloons, otherwise the first
    /// replica view on the sheet.
    /// </summary>
    private static (string Name, IView View)? Host(ReplicaContext context, DdmTable reference)
    {
        var onTheSheet = ViewsOnTheSheet(context);
        // The recorded owner view is taken only when it is among the reference's views and the
        // replica actually built a view for it. Otherwise the balloon vote below decides.
        if (reference.OwnerView is { } named && onTheSheet.Contains(named)
            && context.ViewFor(named) is { } inTheSame) return (named, inTheSame);

        // Owner names are grouped ignoring case. When two views hold the same number of balloons,
        // the one whose group appears first in the notes wins, because the descending sort keeps
        // ties in their original order.
        string? chosen = context.Reference.Notes
            .Where(note => note.IsBalloon == true && note.OwnerView is { } owner
                && onTheSheet.Contains(owner) && context.ViewFor(owner) is not null)
            .GroupBy(note => note.OwnerView!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .Select(group => group.Key)
            .FirstOrDefault()
            ?? context.Views.Keys.FirstOrDefault(onTheSheet.Contains);
        // This gives null when even the fallback name has no replica view, and the caller then
        // logs a miss.
        return chosen is not null && context.ViewFor(chosen) is { } view ? (chosen, view) : null;
    }

    /// <summary>The names of the reference's views, which are the views the replica placed a view for.</summary>
    private static ISet<string> ViewsOnTheSheet(ReplicaContext context) =>
        context.ReferenceViews.Select(view => view.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The shape of the reference's bill: its type, its item numbering, whether the parts are detailed, and the
    /// columns it carried as they are bound.
    /// </summary>
    private static BomTableShape ShapeOf(DdmTable reference, DdmBom bom) => new(
        BomTableShape.ParseBomType(bom.Type, swBomType_e.swBomType_TopLevelOnly),
        BomNumberingKinds.Canonical(bom.Numbering) == "flat"
            ? swNumberingType_e.swNumberingType_Flat : swNumberingType_e.swNumberingType_Detailed,
        bom.DetailedCutList ?? false,
        BomColumnWant.Recorded(reference.ColumnTitles, reference.ColumnTypes, DdmTables.BoundProperties(reference)));

    /// <summary>
    /// Links the balloons of every replica view on the sheet to the recreated table, and says how many views took.
    /// </summary>
    private static string Link(ReplicaContext context, IBomTableAnnotation table)
    {
        string name = BomTableReader.Name(table);
        var onTheSheet = ViewsOnTheSheet(context);
        var views = context.Views.Where(pair => onTheSheet.Contains(pair.Key)).ToList();
        // A link call that fails or cannot be read counts as not linked. The summary then shows
        // linked views out of all views on the sheet.
        int linked = views.Count(pair => BomTableWriter.LinkBalloons(pair.Value, name).ValueOr(false));
        return $"balloons of {linked} of {views.Count} view(s) keep to '{name}'";
    }

    /// <summary>
    /// Lays the columns the reference carried across the recreated table, so its columns stand in the
    /// reference's order and under the reference's titles.
    /// </summary>
    private static void Columns(ReplicaContext context, IBomTableAnnotation table, BomTableShape shape, string label)
    {
        List<string> wanted = BomColumnPlan.Placed(shape.Columns).Select(column => column.Title ?? "").ToList();
        List<string> widths = [];
        IReadOnlyList<string> kept = BomColumnConformer.Conform(table, shape.Columns, widths);

        ComRead<IReadOnlyList<string>> heading = BomTableReader.HeaderTitles(table);
        // Only as many replica headers as the reference has titles are compared, so extra trailing
        // replica columns do not spoil a match. An unreadable header gives an empty list.
        List<string> actual = heading.Value?.Take(wanted.Count).ToList() ?? [];

        string describe = $"reference [{string.Join(ListSeparator, wanted)}], "
            + $"replica [{string.Join(ListSeparator, actual)}]"
            + (heading.IsMeasured ? "" : " (" + heading.Describe() + ")")
            + (kept.Count == 0 ? "" : "; " + string.Join("; ", kept));

        // A column match needs the same titles in the same order, compared by exact case, and no
        // notes from the conformer. Widths are reported only when the result is approximate.
        if (actual.SequenceEqual(wanted, StringComparer.Ordinal) && kept.Count == 0)
            context.Log.Done(Phase, label + " columns", describe);
        else
            context.Log.Approximate(Phase, label + " columns", describe + "; " + string.Join("; ", widths));
    }

    /// <summary>
    /// Compares the parts the reference listed with the rows the recreated table lists, and reports whether
    /// they stand alike.
    /// </summary>
    private static void Rows(ReplicaContext context, IBomTableAnnotation table, DdmBom bom, string label)
    {
        List<string> titles = bom.Columns.Select(column => column.Title).ToList();
        // Rows with a blank item, or whose item reads like a column title, are dropped so header
        // rows are not counted as parts.
        List<BomRow> wanted = bom.Rows
            .Select(row => new BomRow(row.Item?.Trim() ?? "", row.PartName ?? ""))
            .Where(row => IsItem(row.Item, titles))
            .ToList();

        List<BomRow> made = ReplicaRows(table, titles);
        string describe = $"reference {wanted.Count} row(s) [{Items(wanted)}], replica {made.Count} row(s) [{Items(made)}]";

        if (SameRows(wanted, made))
            context.Log.Done(Phase, label + " rows", describe);
        else
            context.Log.Approximate(Phase, label + " rows", describe
                + "; the reference's rows were arranged by hand, the replica's are what SOLIDWORKS lists");
    }

    /// <summary>The rows of the recreated table that hold a part rather than the header.</summary>
    private static List<BomRow> ReplicaRows(IBomTableAnnotation table, IReadOnlyList<string> titles)
    {
        // An unreadable row count gives no rows. An unreadable row falls back to a default
        // identity, whose empty item is then filtered out.
        int count = BomTableReader.RowCount(table).ValueOr(0);
        return Enumerable.Range(0, count)
            .Select(row => BomTableReader.RowIdentityOf(table, row).ValueOr(default))
            .Select(identity => new BomRow(identity.Item?.Trim() ?? "", identity.PartName ?? ""))
            .Where(row => IsItem(row.Item, titles))
            .ToList();
    }

    /// <summary>
    /// Whether a cell holds a part: it names an item, and the cell is not one of the column titles.
    /// </summary>
    private static bool IsItem(string item, IReadOnlyList<string> titles) =>
        item.Length > 0 && !titles.Any(title => BomColumnKind.SameColumn(title, item));

    /// <summary>
    /// Rows are compared in order. Items must match exactly, names ignore case, and a reference row
    /// without a part name accepts any replica name.
    /// </summary>
    private static bool SameRows(IReadOnlyList<BomRow> wanted, IReadOnlyList<BomRow> made) =>
        wanted.Count == made.Count
        && wanted.Zip(made).All(pair => string.Equals(pair.First.Item, pair.Second.Item, StringComparison.Ordinal)
            && (pair.First.PartName.Length == 0
                || string.Equals(pair.First.PartName, pair.Second.PartName, StringComparison.OrdinalIgnoreCase)));

    private static string Items(IEnumerable<BomRow> rows) => string.Join(ListSeparator, rows.Select(row => row.Item));

    private readonly record struct BomRow(string Item, string PartName);
}
