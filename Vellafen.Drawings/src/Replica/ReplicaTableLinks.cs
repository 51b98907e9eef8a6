using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using Sldw = SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// A table as printed: every cell whose formula links a property or names a dimension has to be told to recalculate.
/// Inserting the replica's own table evaluates every cell once, against the properties of the part it opened
/// (README: Expressions; LIMITATIONS.md: Table values). What opening a table inserts over a reference that has a
/// different <c>Description</c> property, or on SOLIDWORKS whose <c>desnote</c> macro user option respells a hole
/// spec, is what SOLIDWORKS evaluated then, not what the cells say against this model.
/// </summary>
internal static class ReplicaTableLinks
{
    const string Phase = "tables";

    /// <summary>The group in <see cref="NamedDimension"/> that holds the dimension's own name together with the view's.</summary>
    const string NameGroup = "name";

    /// <summary>What separates a dimension's name from the name of the view that owns it in a dimension's full name.</summary>
    const char NameSeparator = '@';

    /// <summary>How many of those names there are: the dimension's own and the view's.</summary>
    const int NameAndView = 2;

    /// <summary>The first name of the full name, which is the dimension's own.</summary>
    const int FirstDimension = 0;

    const string Relinked = "the cells that name dimensions were relinked to the replica's own";

    const string UntilRebuilt = "they may print their old words until the next rebuild";

    const string UnrecordedPrint =
        "prints what its links evaluate to, and the reference record does not hold what the reference's cell printed, "
        + "so its words are unproven";

    /// <summary>A dimension a cell may name: <c>"Name@View"</c>, written as SOLIDWORKS writes it.</summary>
    static readonly Regex NamedDimension = new("\"(?<name>[^\"@]+@[^\"@]+)\"", RegexOptions.Compiled);

    /// <summary>
    /// One cell whose formula links something: the coordinates SOLIDWORKS addresses it by (0-based, row then column),
    /// the formula the reference carries, and the words it printed.
    /// </summary>
    /// <param name="Written">
    /// <c>"RevA"</c>, <c>"="As machined""</c>, or <c>=LINKTOPROP("Description")</c>, exactly as
    /// <see cref="TableTextRecorder"/> read it.
    /// </param>
    /// <param name="Printed">What the reference's cell printed, or null where the reference record does not hold it.</param>
    private sealed record LinkedCell(int Row, int Column, string Written, string? Printed);

    /// <summary>
    /// Every table on the sheet that carries a cell which recalculates, as one element of its own apiece rather than
    /// as part of the table it belongs to.
    /// </summary>
    /// <remarks>
    /// A notes table is inserted by <see cref="ReplicaTables"/> and never changes afterwards, so the element that
    /// seats it has evaluated every link it has. The recalculation fills one table's cells one table at a time so a
    /// failure stops the line it was reading, so its elements are laid down once the whole sheet has been filled
    /// rather than with their own table.
    /// </remarks>
    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet)
    {
        // Each table that settles yields two elements, the relink and a resize, and both are
        // skipped together when the table was not kept as drawn.
        return reference.Tables
            .Where(table => string.Equals(table.Sheet, sheet.Id, StringComparison.OrdinalIgnoreCase) && Settles(table))
            .SelectMany(table => new[]
            {
                new ReplicaElement(Phase, Element(table), OnTheDrawn(table, Settle), 1),
                new ReplicaElement(Phase, ReplicaTableSize.Element(table), OnTheDrawn(table, ReplicaTableSize.Apply), 1)
            });
    }

    /// <summary>Whether <see cref="ReplicaTables.Table"/> had anything to rebuild, and therefore keeps it in <see cref="ReplicaContext.DrawnTables"/>.</summary>
    public static bool Settles(DdmTable reference) =>
        string.Equals(reference.Type, ReplicaTables.GeneralType, StringComparison.Ordinal)
        && LinkedCells(reference).Any();

    /// <summary>
    /// Defers <paramref name="settle"/> to the pass that runs after the whole sheet has been filled, or does nothing
    /// where <see cref="ReplicaTables"/> did not keep the table it had inserted.
    /// </summary>
    static Action<ReplicaContext> OnTheDrawn(DdmTable reference, Action<ReplicaContext, Sldw.ITableAnnotation, DdmTable> settle)
    {
        return context =>
        {
            // A table that failed to insert, or that ReplicaTables did not keep, has no entry
            // here, so nothing is relinked or resized for it.
            if (context.DrawnTables.TryGetValue(reference.Id, out var drawn))
                settle(context, drawn, reference);
        };
    }

    static string Element(DdmTable table) => $"{ReplicaTables.Label(table)} linked cells";

    /// <summary>
    /// Relinks the table's cells that name dimensions, and logs where what the linked cells print differs from the
    /// reference.
    /// </summary>
    /// <remarks>
    /// The cells are rewritten rather than refreshed because a formula that was never typed, or that names a
    /// dimension the replica did not draw, has nothing to be refreshed against: the first is overwritten, the second
    /// writes the reference's own words, which name the property's value where the author's formula named the link.
    /// A model without a <c>Description</c> property is not an error, and neither is one the macro user option
    /// respells: what the cells print of themselves, on this machine, is what the rebuild and the search record say
    /// afterwards.
    /// </remarks>
    static void Settle(ReplicaContext context, Sldw.ITableAnnotation table, DdmTable reference)
    {
        // Cells the reference recorded beyond the drawn table's rows or columns are dropped before
        // relinking and comparing, so neither step addresses a cell the table does not have.
        var linked = LinkedCells(reference).Where(
            cell => cell.Row < table.RowCount && cell.Column < table.ColumnCount).ToList();
        var problems = new List<string>();
        // Count runs Relink on every cell, so every cell is written even after one fails; a cell
        // whose formula names no dimension is not written and is not counted.
        var relinked = linked.Count(cell => Relink(context, table, cell, problems));
        if (relinked > 0)
        {
            // The rebuild runs only when at least one cell was rewritten, and its problems join
            // the same list as the cell differences.
            DrawingRebuild.After(context.Doc, Relinked, UntilRebuilt, problems);
        }

        var file = Supplied.Text(context.Reference.File);
        // Without a readable reference file name there is no title block number, so a cell whose
        // print is unrecorded can never be excused as printing the number in place of the file
        // name.
        var number = file is not null ? TitleBlockNumber.NumberOf(file) : null;
        problems.AddRange(ReplicaLog.Shown(linked.Select(cell => Misprinted(table, cell, number)).OfType<string>().ToList(), "cell difference(s)"));
        context.Log.Outcome(Phase, Element(reference), $"{linked.Count} cell(s) that link a property or name a dimension, compared on what they print", problems);
    }

    /// <summary>
    /// Writes a cell's words around links to the names the replica drew their dimensions as, and reports those that
    /// name something the replica did not, writing the reference's own words where the reference's record holds them.
    /// </summary>
    static bool Relink(ReplicaContext context, Sldw.ITableAnnotation table, LinkedCell cell, List<string> problems)
    {
        // Distinct keeps one entry per name, so a formula that names "D1@View1" twice needs only
        // one lookup and one dictionary key.
        var names = NamedDimension.Matches(cell.Written)
            .Select(match => match.Groups[NameGroup].Value)
            .Distinct()
            .ToList();

        if (names.Count == 0)
            return false;

        var drawn = names.ToDictionary(name => name, name => DrawnAs(context, name));

        var missing = drawn.Where(pair => pair.Value is null).Select(pair => pair.Key).ToList();
        // The formula is rewritten only when every name it holds was drawn; a single missing name
        // makes the whole cell fall back to printed words.
        if (missing.Count == 0)
        {
            // Each quoted name is swapped for the replica's "Name@View" while the text around it
            // stays, for example "D1@Drawing View1" becoming "D1@Drawing View3".
            var words = NamedDimension.Replace(cell.Written, match =>
                $"\"{drawn[match.Groups[NameGroup].Value]}\"");
            TableCellText.Write(table, cell.Row, cell.Column, words);
            return true;
        }

        // Where the reference's printed words are unrecorded the cell is written empty, and it
        // still counts as rewritten.
        TableCellText.Write(table, cell.Row, cell.Column, cell.Printed ?? "");
        problems.Add(
            $"[{cell.Row}, {cell.Column}] names {string.Join(", ", missing)}, which the replica did not draw, so it "
            + (cell.Printed is { } printed
                ? $"holds the reference's printed words '{printed}' instead of following the dimensions"
                : "is left empty, since the reference record does not hold what it printed"));
        return true;
    }

    /// <summary>
    /// The dimension a reference dimension is drawn as, in the <c>"Name@View"</c> form a cell names it by, or null
    /// where the replica did not draw one of that name.
    /// </summary>
    static string? DrawnAs(ReplicaContext context, string referenceName)
    {
        if (!context.DrawnDimensions.TryGetValue(referenceName, out var display))
            return null;

        // Only the first dimension of the display dimension is read, and a failed COM read yields
        // a null name and so counts as not drawn.
        var fullName = ComRead.Attempt("IDimension.FullName",
            () => ((Sldw.IDimension)display.GetDimension2(FirstDimension))?.FullName).Value;
        // A full name with fewer than two '@'-separated parts cannot be named as "Name@View", so
        // it is treated as not drawn.
        if (fullName?.Split(NameSeparator) is not { Length: >= NameAndView } parts)
            return null;

        // Anything past the second part is dropped, so "D1@View1@Part" is cut to "D1@View1", the
        // form the cell names.
        return string.Join(NameSeparator, parts.Take(NameAndView));
    }

    /// <summary>
    /// What makes this cell different from the reference drawing's, or null where it agrees or the record holds
    /// nothing this proves.
    /// </summary>
    /// <remarks>
    /// Where the reference record holds no printed words it holds at least the formula, and the words a linked cell
    /// prints are determined by the model's own properties, which a <c>desnote</c> respelling of a hole spec is not
    /// (LIMITATIONS.md: Table values). A formula that was never printed at all is still a difference, and one that
    /// was printed is compared on what it says.
    /// </remarks>
    static string? Misprinted(Sldw.ITableAnnotation table, LinkedCell cell, string? number)
    {
        var read = TableCellText.Printed(table, cell.Row, cell.Column);
        // A cell that cannot be read back is always a difference, whatever the reference recorded.
        if (read.Value is not { } printed)
            return $"[{cell.Row}, {cell.Column}] could not be read back ({read.Describe()})";

        if (cell.Printed is { } expected)
            return PrintedText.Same(printed, expected) ? null : $"[{cell.Row}, {cell.Column}] prints '{printed}' where the reference prints '{expected}'";

        // With no printed words recorded, a cell passes only when it prints the title block number
        // where the reference printed the file name; otherwise it is reported as unproven.
        return number is not null && TitleBlockNumber.PrintsTheNumberWhereItPrintedTheFileName(cell.Written, printed, number)
            ? null
            : $"[{cell.Row}, {cell.Column}] {UnrecordedPrint}";
    }

    /// <summary>Every cell of the table that links a property or a dimension, with the words it printed where those are recorded.</summary>
    static IEnumerable<LinkedCell> LinkedCells(DdmTable reference) =>
        reference.Rows.SelectMany((row, r) => row.Select((written, c) => new LinkedCell(r, c, written, PrintedAt(reference, r, c))))
            .Where(cell => Links(cell.Written));

    /// <summary>Whether a cell as written links a property or names a dimension, which is what makes a recalculation of it necessary.</summary>
    public static bool Links(string cell) =>
        PropertyLinkParser.ExtractLinks(cell).Count > 0 || NamedDimension.IsMatch(cell);

    /// <summary>
    /// The printed words are null when the reference holds no displayed rows or its displayed grid
    /// is smaller than its written one at that row or column.
    /// </summary>
    static string? PrintedAt(DdmTable reference, int row, int column) =>
        reference.DisplayedRows is { } displayed && row < displayed.Count && column < displayed[row].Count
            ? displayed[row][column]
            : null;
}
