/*
 * Flattens a DrawingDocumentModel into one dictionary of DdmElement values, so two reads can be
 * compared element by element. Read walks the model in a fixed order and builds every element
 * through Element, which reads each field of the element's kind and flags the fields whose read
 * subject is in the model's unread set. A local sheet-id-to-index map is filled while sheets are
 * added, so that every later element can carry its sheet index. A local Add gives colliding keys
 * ordinal variants, so no element overwrites another.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// One read of a drawing's document model as the elements verification compares: the document,
/// its custom properties, preferences and text formats, each sheet, title-block cell, view,
/// dimension, note and table, and a census count per annotation family and owner, each keyed by
/// where it stands and carrying the <see cref="DdmFields"/> values of its kind. A field whose read
/// place the model's ledger records as unread is named in <see cref="DdmElement.Unread"/>.
/// </summary>
internal static class DdmElementReader
{
    public static IReadOnlyDictionary<DdmElementKey, DdmElement> Read(DrawingDocumentModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Computed once and shared by every Element call below.
        IReadOnlySet<string> unread = ReadGaps.UnreadIn(model);
        Dictionary<DdmElementKey, DdmElement> read = new();

        void Add(DdmElement element)
        {
            // A key that stands twice (two notes named alike on one sheet) is kept apart by ordinal.
            DdmElementKey key = element.Key;
            // Example: three elements with one key are stored as Key, Key.Duplicate(1) and
            // Key.Duplicate(2), in the order they are added, so the ordinals follow the model's
            // list order.
            for (int ordinal = 1; read.ContainsKey(key); ordinal++) key = element.Key.Duplicate(ordinal);
            // The element's own Key is rewritten so the stored element and its dictionary key
            // agree.
            read[key] = element with { Key = key };
        }

        Add(Element(DdmElementKey.Document, "the document", DdmFields.Document.All, model.Document, unread));
        // Among document-level entries only properties get a handle, which is their name.
        foreach (var (name, property) in model.Document.CustomProperties)
            Add(Element(DdmElementKey.Property(name), DdmElementNames.Of(DdmElementKind.Property, name), DdmFields.Property.All, property, unread)
                with { Handles = [name] });
        foreach (var (name, value) in model.Document.Preferences)
            Add(Element(DdmElementKey.Preference(name), DdmElementNames.Of(DdmElementKind.Preference, name), DdmFields.Preference.All, value, unread));
        foreach (var (name, format) in model.Document.TextFormats)
            Add(Element(DdmElementKey.TextFormat(name), DdmElementNames.Of(DdmElementKind.TextFormat, name), DdmFields.TextFormat.All, format, unread));

        // Ordinal comparison keeps sheet ids that differ only in case apart; a repeated id keeps
        // the later sheet's index.
        Dictionary<string, int> sheetIndex = new(StringComparer.Ordinal);
        foreach (DdmSheet sheet in model.Sheets)
        {
            sheetIndex[sheet.Id] = sheet.Index;
            Add(Element(DdmElementKey.Of(sheet), DdmElementNames.Of(DdmElementKind.Sheet, sheet.Id), DdmFields.Sheet.All, sheet, unread)
                with { SheetIndex = sheet.Index, Handles = [sheet.Id] });
        }

        // All sheets are mapped before this is used, so null means the element's sheet name
        // matches no sheet in the model.
        int? IndexOf(string sheet) => sheetIndex.TryGetValue(sheet, out int index) ? index : null;

        foreach (DdmTitleBlockCell cell in model.TitleBlock.Cells)
            Add(Element(DdmElementKey.Of(cell), DdmElementNames.Of(DdmElementKind.TitleBlockCell, cell.NoteId), DdmFields.TitleBlockCell.All, cell, unread)
                with
                {
                    // Title-block cells are always format-owned; ReadsTheClock and Links both read
                    // LinkedText, with null treated as having no text and no links.
                    FormatOwned = true,
                    ReadsTheClock = ClockDrift.IsDateLinked(cell.LinkedText ?? ""),
                    Links = Links(cell.LinkedText),
                    SheetIndex = IndexOf(cell.Sheet),
                    Handles = [cell.NoteId],
                });

        foreach (DdmView view in model.Views)
            Add(Element(DdmElementKey.Of(view), DdmElementNames.Of(DdmElementKind.View, view.Name), DdmFields.View.All, view, unread)
                with
                {
                    // Aligned holds for any non-blank Alignment; both scale flags are true only
                    // for an explicit true, not for null. Null section labels are dropped, and the
                    // handles skip an empty name or id and keep one when the two are equal.
                    ViewName = view.Name,
                    BaseView = view.BaseViewName,
                    ViewType = view.Type,
                    Aligned = !string.IsNullOrWhiteSpace(view.Alignment),
                    FollowsSheetScale = view.UseSheetScale == true,
                    FollowsParentScale = view.UseParentScale == true,
                    SectionLabels = [.. view.SectionLines.Select(line => line.Label).OfType<string>()],
                    SheetIndex = IndexOf(view.Sheet),
                    Handles = [.. new[] { view.Name, view.Id }.Where(handle => handle.Length > 0).Distinct(StringComparer.Ordinal)],
                });

        // View-owned and sheet-owned dimensions share one loop; a dimension without a name is
        // named by its id.
        foreach (DdmDimension dimension in model.Dimensions.Concat(model.SheetOwnedDimensions))
            Add(Element(DdmElementKey.Of(dimension), DdmElementNames.Of(DdmElementKind.Dimension, dimension.Name ?? dimension.Id), DdmFields.Dimension.All, dimension, unread)
                with
                {
                    // OwnerView and ListOwner are both the dimension's view; null, empty and
                    // repeated handles are dropped.
                    OwnerView = dimension.View,
                    ListOwner = dimension.View,
                    SheetIndex = IndexOf(dimension.Sheet),
                    Handles = [.. new[] { dimension.Id, dimension.Name, dimension.FullName }.OfType<string>()
                        .Where(handle => handle.Length > 0).Distinct(StringComparer.Ordinal)],
                });

        foreach (DdmNote note in model.Notes)
            Add(Element(DdmElementKey.Of(note), DdmElementNames.OfNote(note.IsBalloon == true, note.Id), DdmFields.Note.All, note, unread)
                with
                {
                    // Unlike dimensions, the list owner comes from DdmReadSubjects.OwnerOf and not
                    // from OwnerView.
                    OwnerView = note.OwnerView,
                    ListOwner = DdmReadSubjects.OwnerOf(note),
                    Balloon = note.IsBalloon == true,
                    FormatOwned = note.FormatOwned == true,
                    ReadsTheClock = ClockDrift.IsDateLinked(note.LinkedText ?? ""),
                    Links = Links(note.LinkedText),
                    SheetIndex = IndexOf(note.Sheet),
                    Handles = [note.Id],
                });

        // A table without a title is named by its id; null, empty and repeated handles are
        // dropped, as for dimensions.
        foreach (DdmTable table in model.Tables)
            Add(Element(DdmElementKey.Of(table), DdmElementNames.Of(DdmElementKind.Table, table.Title ?? table.Id), DdmFields.Table.All, table, unread)
                with
                {
                    OwnerView = table.OwnerView,
                    ListOwner = DdmReadSubjects.OwnerOf(table),
                    TableKind = table.Type,
                    Rows = TableRows.Of(table),
                    SheetIndex = IndexOf(table.Sheet),
                    Handles = [.. new[] { table.Id, table.Title }.OfType<string>()
                        .Where(handle => handle.Length > 0).Distinct(StringComparer.Ordinal)],
                });

        // One census element per family and owner: the owner is a view, placed on its view's sheet,
        // or the sheet itself.
        Dictionary<string, string> sheetOfView = model.Views
            .GroupBy(view => view.Name, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Sheet, StringComparer.Ordinal);
        foreach (CensusFamily family in DdmFields.Census.Families)
        {
            // Each family has a single count field, looked up by the family's kind.
            DdmField<int> count = DdmFields.Census.Count[family.Kind];
            // Annotations without an OwnerView are grouped under the empty string.
            foreach (var owned in family.Members(model.Annotations).GroupBy(member => member.Annotation.OwnerView ?? "", StringComparer.Ordinal))
            {
                // A view-name owner maps to that view's sheet (the first such view when names
                // repeat); any other owner, including the empty string, is taken as the sheet name
                // itself. Example: owner "View1" on "Sheet1" gives "Sheet1", while owner "Sheet2"
                // stays "Sheet2".
                string sheet = sheetOfView.TryGetValue(owned.Key, out string? onSheet) ? onSheet : owned.Key;
                // Members carry their own counts, so these are summed rather than counting the
                // group; counts 2 and 3 give 5.
                int members = owned.Sum(member => member.Count);
                // The census element has one field, the count, and its source is the summed int.
                Add(Element(DdmElementKey.Census(family.Kind, sheet, owned.Key), DdmElementNames.Of(family.Kind, owned.Key), [count], members, unread)
                    with { OwnerView = owned.Key, ListOwner = owned.Key, SheetIndex = IndexOf(sheet) });
            }
        }

        return read;
    }

    private static DdmElement Element<TSource>(DdmElementKey key, string name, IEnumerable<DdmField<TSource>> fields,
        TSource source, IReadOnlySet<string> unread)
    {
        // Materialized so the fields are enumerated once, then walked twice: for the unread check
        // and for the read.
        List<DdmField<TSource>> all = [.. fields];
        Dictionary<DdmField, string> missing = new();
        foreach (DdmField<TSource> field in all)
        {
            // A field with no subject is never flagged unread; a flagged field maps to the subject
            // that was unread.
            if (field.SubjectOf(source) is { } subject && unread.Contains(subject))
                missing[field] = subject;
        }

        // Every field is still read and stored; Unread only flags which values came from an unread
        // place.
        return new DdmElement(key, name, [.. all.Select(field => ((DdmField)field, field.Read(source)))]) { Unread = missing };
    }

    /// <summary>The property links a linked text carries, each as written.</summary>
    private static IReadOnlyList<string> Links(string? linkedText) =>
        string.IsNullOrEmpty(linkedText)
            ? []
            : [.. PropertyLinkParser.ExtractLinks(linkedText!).Select(link => link.PropertyName)];
}
