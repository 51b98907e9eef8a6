using SolidWorks.Interop.swconst;

using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a table column carries: which piece of information it reads.
///
/// <para>This is deliberately not the title. One shop's heading says "QTY" where another
/// says "Quantity", so the contract names what the column must carry and compares that.</para>
/// </summary>
public readonly record struct BomColumnKind(int ColumnType, string? CustomProperty) : IEquatable<BomColumnKind>
{
    private const int PartNumberType = 201;
    private const int ItemNumberType = 202;
    private const int QuantityType = 203;
    private const int CustomType = 204;
    private const int UnitOfMeasureType = 205;

    public bool BindsCustomProperty => ColumnType == CustomType;

    /// <summary>
    /// What this kind holds: the bound property, or what the dictionary below lists for
    /// its type (null when the type is not listed).
    /// </summary>
    public string? ListedAs
    {
        get
        {
            if (BindsCustomProperty) return $"property '{CustomProperty}'";
            // The int is cast straight to the SOLIDWORKS enum, so a type missing from the
            // dictionary gives null rather than throwing.
            return ListedBySolidWorks.GetValueOrDefault((swTableColumnTypes_e)ColumnType);
        }
    }

    /// <summary>
    /// For two filled types both properties are null, and string.Equals(null, null) is true, so the
    /// type alone decides; bound properties match case-insensitively.
    /// </summary>
    public bool Lists(BomColumnKind other) => ColumnType == other.ColumnType
        && string.Equals(CustomProperty, other.CustomProperty, StringComparison.OrdinalIgnoreCase);

    /// <summary>A column bound to a custom property by name.</summary>
    public static BomColumnKind Bound(string property) => new(
        CustomType, property);

    /// <summary>Whether the column type names itself to SOLIDWORKS, so the title needs nothing.</summary>
    public static bool FilledBySolidWorks(int? columnType)
        => columnType is int value && ListedBySolidWorks.ContainsKey((swTableColumnTypes_e)value);

    /// <summary>
    /// A column READ from a table. A type SOLIDWORKS fills is kept as it is; otherwise the
    /// column is bound to its custom property, and without one it is unknown (null).
    /// </summary>
    public static BomColumnKind? Read(int? columnType, string? customProperty)
    {
        // A type SOLIDWORKS fills drops any custom property, so two item-number columns compare
        // equal whatever property text came with them.
        if (columnType is int value && FilledBySolidWorks(value)) return new BomColumnKind(value, null);
        var property = Supplied.Text(customProperty);
        return property is null ? null : Bound(property);
    }

    /// <summary>
    /// A column as recorded, whose type arrives as a string: a name this version does not
    /// know is read as no type at all.
    /// </summary>
    public static BomColumnKind? Recorded(string? columnType, string? customProperty)
        => Read(Enum.TryParse<swTableColumnTypes_e>(columnType, out var value) ? (int)value : null, customProperty);

    /// <summary>
    /// What a column with this heading is asked to carry: the type its heading names,
    /// nothing for a blank heading, and otherwise a column bound to the heading itself.
    /// </summary>
    public static BomColumnKind For(string? title)
    {
        switch (Canonical(title))
        {
            case "ITEM" or "ITEM NO" or "FIND NO" or "ITEM NUMBER" or "NO" or "POS" or "POSITION":
                return new BomColumnKind(ItemNumberType, null);
            case "PART" or "PART NO" or "PART NUMBER" or "PARTNUMBER" or "DRAWING NO" or "DWG NO":
                return new BomColumnKind(PartNumberType, null);
            case "QTY" or "QUANTITY" or "QTY REQD" or "QTY REQUIRED":
                return new BomColumnKind(QuantityType, null);
            case "UOM" or "UNIT OF MEASURE" or "UNITS":
                return new BomColumnKind(UnitOfMeasureType, null);
            case "":
                // A blank heading maps to type 0, which no dictionary entry or constant uses;
                // Placed drops blank wants before this is ever needed during planning.
                return new BomColumnKind(0, null);
            default:
                // The trimmed heading is bound as written, not its canonical form, so the property
                // name keeps its original case and punctuation.
                return Bound((title ?? "").Trim());
        }
    }

    /// <summary>
    /// The fingerprint a title is compared by: uppercase words with quotes dropped and other
    /// punctuation read as a space, so "QTY'D" and "QTYD" read as the same column but
    /// "QTY 1" and "QTY1" read as different ones.
    /// </summary>
    public static string Canonical(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        // Quotes are removed before other characters become spaces, so "QTY'D" becomes "QTYD"
        // while "QTY-1" becomes "QTY 1".
        var folded = new string((title ?? "").Where(c => !Elided.Contains(c))
            .Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ').ToArray());
        // Splitting and rejoining collapses runs of spaces and trims the ends: " qty  reqd. "
        // becomes "QTY REQD".
        return string.Join(" ", folded.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// A blank title never matches anything, not even another blank, so untitled columns are never
    /// paired by title.
    /// </summary>
    public static bool SameColumn(string? a, string? b) => Canonical(a).Length > 0
        && string.Equals(Canonical(a), Canonical(b), StringComparison.Ordinal);

    /// <summary>A single quote is a join rather than a space, so "QTY'D" and "QTYD" agree.</summary>
    private static readonly char[] Elided = ['\'', '’', 'ʼ', '`'];

    /// <summary>
    /// What a filled column is listed as, by its type, so a designer who is asked to
    /// repair a column can be told what is there instead of numbers.
    /// </summary>
    private static readonly IReadOnlyDictionary<swTableColumnTypes_e, string> ListedBySolidWorks = new Dictionary<swTableColumnTypes_e, string>
    {
        [swTableColumnTypes_e.swBomTableColumnType_ItemNumber] = "item number",
        [swTableColumnTypes_e.swBomTableColumnType_PartNumber] = "part number",
        [swTableColumnTypes_e.swBomTableColumnType_Quantity] = "quantity",
        [swTableColumnTypes_e.swBomTableColumnType_UnitOfMeasure] = "unit of measure",
        [swTableColumnTypes_e.swBomTableColumnType_Equation] = "equation",
        [swTableColumnTypes_e.swBomTableColumnType_ComponentReference] = "component reference",
        [swTableColumnTypes_e.swBomTableColumnType_ToolboxProperty] = "Toolbox property",
        [swTableColumnTypes_e.swBomTableColumnType_CutListProperties] = "cut-list property",
    };
}

/// <summary>
/// One edit of a header row, in order: moves and inserts first, hides last. The positions
/// are those of the column each operation finds when it runs.
/// </summary>
public sealed record BomColumnOperation(
    BomColumnAction Action,
    int Index,
    int Destination,
    string Title,
    BomColumnKind Kind);

/// <summary>
/// What reading wants among the table's columns: a heading and, where known, the kind
/// it must carry.
/// </summary>
public sealed record BomColumnWant(
    string Title,
    BomColumnKind? Listed = null)
{
    /// <summary>
    /// How a want is worded when a repair must describe it to a person: the heading and
    /// what it is asked to carry.
    /// </summary>
    public string Describe() => $"{Title} ({(Listed.HasValue ? Listed.Value.BindsCustomProperty ? Listed.Value.CustomProperty : Listed.Value.ListedAs : "")})";

    /// <summary>Wants from headings alone, with no kinds.</summary>
    public static IReadOnlyList<BomColumnWant> Titled(IEnumerable<string> titles)
        => titles.Select(title => new BomColumnWant(title)).ToList();

    /// <summary>
    /// What the paper asks of one table: the form's recorded kinds and properties where
    /// the form fits these titles, otherwise the titles alone.
    /// </summary>
    public static IReadOnlyList<BomColumnWant> Of(IReadOnlyList<string> titles, TableForm? form)
        => form is { } target && target.Fits(titles) ? Recorded(titles, target.ColumnKinds, target.ColumnProperties) : Titled(titles);

    /// <summary>
    /// What ONE requested column is asked of: its heading, and the property the request
    /// bound it to, if any.
    /// </summary>
    public static BomColumnWant Stated(BomColumnRequest column)
        => new(column.Title, Supplied.Text(column.CustomProperty) is { } property ? BomColumnKind.Bound(property) : null);

    /// <summary>
    /// Wants from recorded titles, with each column's recorded type and property by
    /// position.
    /// </summary>
    public static IReadOnlyList<BomColumnWant> Recorded(IReadOnlyList<string> titles, IReadOnlyList<string>? kinds, IReadOnlyList<string>? properties)
        => titles.Select((title, index) => new BomColumnWant(title,
            BomColumnKind.Recorded(kinds?.ElementAtOrDefault(index), properties?.ElementAtOrDefault(index)))).ToList();
}

/// <summary>
/// Where a table's columns must be for the contract's headings: in this order, ahead of
/// whatever extra columns the table carries.
/// </summary>
public static class BomColumnPlan
{
    /// <summary>
    /// Plans with no column kinds at all: the columns are known by title alone.
    /// </summary>
    public static IReadOnlyList<BomColumnOperation> Resolve(IReadOnlyList<string> current, IReadOnlyList<string> learned)
        => Resolve(current, Array.Empty<BomColumnKind?>(), BomColumnWant.Titled(learned ?? Array.Empty<string>()));

    /// <summary>
    /// The wants that can be placed: a want with a blank title names nothing and is left out.
    /// </summary>
    public static IReadOnlyList<BomColumnWant> Placed(IReadOnlyList<BomColumnWant> learned)
        => (learned ?? Array.Empty<BomColumnWant>()).Where(want => BomColumnKind.Canonical(want.Title).Length > 0).ToList();

    /// <summary>
    /// What the table must end up carrying, by role. Each wanted column is found by its
    /// kind first, then by its title, from its own position onwards; a column not found is
    /// inserted and one found later is moved into place. Columns past the wanted ones are
    /// hidden. <c>currentKinds</c> is the table's own account of what each column carries.
    /// </summary>
    public static IReadOnlyList<BomColumnOperation> Resolve(
        IReadOnlyList<string> current,
        IReadOnlyList<BomColumnKind?> currentKinds,
        IReadOnlyList<BomColumnWant> learned)
    {
        var operations = new List<BomColumnOperation>();
        var wants = Placed(learned);
        // With nothing wanted, no operations are returned, so extra columns are not hidden either.
        if (wants.Count == 0) return operations;

        // Kinds are matched to titles by position; titles past the end of currentKinds get no kind
        // and can only be found by title. currentKinds is read without a null check, so it must be
        // non-null.
        var slots = (current ?? new List<string>()).Select((title, index) => new Slot(title, index < currentKinds.Count ? currentKinds[index] : null)).ToList();

        // Invariant: after each pass, slots 0..slot hold the wanted columns in order, and each
        // later search starts at slot so a placed column is never taken twice.
        for (var slot = 0; slot < wants.Count; slot++)
        {
            var (title, listed) = wants[slot];
            // The kind first, then the title.
            var found = listed is { } kind ? IndexOfKind(slots, kind, slot) : -1;
            if (found < 0) found = IndexOf(slots, title, slot);
            var index = found;
            if (index < 0)
            {
                // The recorded kind, if any, is used first; otherwise the kind is inferred from
                // the heading so the inserted column is bound to something.
                var learnedAs = listed ?? BomColumnKind.For(title);
                operations.Add(new BomColumnOperation(BomColumnAction.Insert, slot, slot, title, learnedAs));
                // Inserting at slot shifts every later column right by one, mirroring what the
                // table itself does, so later indices stay true.
                slots.Insert(slot, new Slot(title, learnedAs));
            }
            else if (index != slot)
            {
                // The source index is the one before removal; Apply removes first and then inserts
                // at Destination. Example: [A,B,C] with C wanted first gives Move(2,0) and then
                // [C,A,B].
                operations.Add(new BomColumnOperation(BomColumnAction.Move, index, slot, title,
                    listed ?? BomColumnKind.For(title)));
                var moved = slots[index];
                slots.RemoveAt(index);
                slots.Insert(slot, moved);
            }
        }

        // Columns past what was wanted are hidden, last first, each by the index it is at.
        for (var leftover = slots.Count - 1; leftover >= wants.Count; leftover--)
            operations.Add(new BomColumnOperation(BomColumnAction.Hide, leftover, leftover, slots[leftover].Title ?? "", default));
        return operations;
    }

    /// <summary>
    /// The columns once the operations have run in order, hidden ones left out.
    /// </summary>
    public static IReadOnlyList<string> Apply(IReadOnlyList<string> current, IReadOnlyList<BomColumnOperation> operations)
    {
        var titles = (current ?? new List<string>()).ToList();
        // Hidden columns are kept by index instead of being removed, because hides come after
        // every move and insert, so their indices refer to the final order.
        var hidden = new HashSet<int>();
        foreach (var (action, index, destination, inserted, _) in operations)
        {
            switch (action)
            {
                // For an insert, Index and Destination are always equal, so only Index is read.
                case BomColumnAction.Insert: titles.Insert(index, inserted); break;
                case BomColumnAction.Move:
                    var title = titles[index];
                    titles.RemoveAt(index);
                    titles.Insert(destination, title);
                    break;
                case BomColumnAction.Hide: hidden.Add(index); break;
            }
        }
        // This filters on final positions. Example: five columns with three wanted gives Hide 4
        // then Hide 3, which leaves the first three.
        return titles.Where((_, index) => !hidden.Contains(index)).ToList();
    }

    /// <summary>
    /// The first column from <paramref name="from"/> whose kind lists <paramref name="kind"/>;
    /// columns left of it are already placed.
    /// </summary>
    private static int IndexOfKind(IReadOnlyList<Slot> slots, BomColumnKind kind, int from)
    {
        // The search starts at from; columns left of it already hold earlier wants.
        for (var index = from; index < slots.Count; index++)
            if (slots[index].Kind is { } listed && listed.Lists(kind)) return index;
        return -1;
    }

    /// <summary>
    /// Title matching uses the canonical fingerprint, from the same starting position as the kind
    /// search.
    /// </summary>
    private static int IndexOf(IReadOnlyList<Slot> slots, string title, int from)
    {
        for (var index = from; index < slots.Count; index++)
            if (BomColumnKind.SameColumn(title, slots[index].Title)) return index;
        return -1;
    }

    /// <summary>
    /// Title may be null when the table reports a column without a heading; such a column is never
    /// matched by title.
    /// </summary>
    private sealed record Slot(string? Title, BomColumnKind? Kind);
}
