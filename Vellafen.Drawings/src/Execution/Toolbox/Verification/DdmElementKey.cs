using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// WHERE an element stands: its kind, sheet, owner and id. Two elements can carry
/// an identical id ("Note2") on different sheets.
/// </summary>
public sealed record DdmElementKey(DdmElementKind Kind, string Sheet, string Owner, string Id)
{
    public static DdmElementKey Of(DdmView view) => new(DdmElementKind.View, view.Sheet, DocumentLevel, view.Id);
    /// <summary>
    /// Dimensions are owned by their view, so two views on one sheet can each hold a dimension with
    /// the same id.
    /// </summary>
    public static DdmElementKey Of(DdmDimension dimension) => new(DdmElementKind.Dimension, dimension.Sheet, dimension.View, dimension.Id);
    public static DdmElementKey Of(DdmNote note) => new(DdmElementKind.Note, note.Sheet, DocumentLevel, note.Id);
    public static DdmElementKey Of(DdmTable table) => new(DdmElementKind.Table, table.Sheet, DocumentLevel, table.Id);
    public static DdmElementKey Of(DdmTitleBlockCell cell) => Cell(cell.Sheet, cell.NoteId);
    public static DdmElementKey Cell(string sheet, string noteId) => new(DdmElementKind.TitleBlockCell, Sheet: sheet, DocumentLevel, noteId);
    public static DdmElementKey Of(DdmSheet sheet) => OfSheet(sheet.Id);
    /// <summary>
    /// The sheet name goes in Id with Sheet left empty; OnSheet relies on this layout.
    /// </summary>
    public static DdmElementKey OfSheet(string sheet) => new(DdmElementKind.Sheet, DocumentLevel, DocumentLevel, sheet);
    public static DdmElementKey Property(string name) => new(DdmElementKind.Property, DocumentLevel, DocumentLevel, name);

    /// <summary>A document-wide preference, the settings every element inherits.</summary>
    internal static DdmElementKey Preference(string name) => new(DdmElementKind.Preference, DocumentLevel, DocumentLevel, name);

    /// <summary>A text format, document-wide like a preference.</summary>
    internal static DdmElementKey TextFormat(string name) => new(DdmElementKind.TextFormat, DocumentLevel, DocumentLevel, name);

    /// <summary>A per-sheet census of one element kind under an owner view.</summary>
    internal static DdmElementKey Census(DdmElementKind kind, string sheet, string ownerView) => new(kind, sheet, DocumentLevel, ownerView);

    internal bool OnSheet(string sheet)
    {
        // A sheet key carries its sheet in Id and leaves Sheet empty, so the test has to look at
        // Id for sheets and at Sheet for everything else.
        return Kind == DdmElementKind.Sheet ? string.Equals(Id, sheet, StringComparison.Ordinal) : string.Equals(Sheet, sheet, StringComparison.Ordinal);
    }

    /// <summary>
    /// These kinds use DocumentLevel for sheet and owner, so they belong to no sheet and OnSheet
    /// never matches them.
    /// </summary>
    internal bool DocumentWide => Kind is DdmElementKind.Document or DdmElementKind.Property or DdmElementKind.Preference or DdmElementKind.TextFormat;

    /// <summary>
    /// Gives repeats of one key distinct ids, for example "Note2" becoming "Note2#1", so duplicates
    /// do not collapse into one entry.
    /// </summary>
    internal DdmElementKey Duplicate(int ordinal) => this with { Id = $"{Id}{DuplicateMarker}{ordinal}" };

    private const string DuplicateMarker = "#";

    /// <summary>
    /// Addresses the document itself (sheet format, drawing style), which no
    /// element of any kind can collide with.
    /// </summary>
    public static DdmElementKey Document { get; } = new(DdmElementKind.Document, DocumentLevel, DocumentLevel, DocumentLevel);

    /// <summary>
    /// The empty string marks a part that belongs to no sheet or owner; KeyOf drops such parts.
    /// </summary>
    internal const string DocumentLevel = "";
}
