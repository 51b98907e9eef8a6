using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Vocabulary for the subject strings a measurement carries. Two names of the same read would
/// forfeit a word-for-word comparison, so every construction sends its name through these
/// constructors rather than restating the phrase.
/// </summary>
public static class DdmReadSubjects
{
    /// <summary>
    /// Every subject joins its parts with this, so an owner or id that itself contains ':' cannot
    /// be split back apart unambiguously.
    /// </summary>
    private const string Separator = ":";

    /// <summary>
    /// Used as the id of a whole-list subject; IsAWholeList recognises a whole list by this
    /// trailing word.
    /// </summary>
    private const string List = "list";
    private const string NoteFamily = "note";
    private const string DimensionFamily = "dimension";
    private const string TableFamily = "table";

    /// <summary>
    /// The family roots: the prefix each family is built from.
    /// </summary>
    private const string ViewFamily = "view";
    /// <summary>
    /// IsAWholeList treats "sheet:…:properties" as a whole list, so Sheet and Properties must stay
    /// as they are for that test to hold.
    /// </summary>
    private const string SheetFamily = "sheet";
    /// <summary>
    /// The per-owner family lists.
    /// </summary>
    private const string AnnotationFamilies = "families";

    /// <summary>
    /// The slot number follows directly with no separator: slot 2 gives "…:slot2".
    /// </summary>
    private const string AttachmentSlot = "slot";

    /// <summary>Field names.</summary>
    public const string Text = "text";
    public const string Suffix = "suffix";
    public const string CalloutDefinition = "calloutDefinition";
    public const string Parenthesis = "parenthesis";
    public const string Inspection = "inspection";
    public const string Position = "position";
    public const string SystemValue = "systemValue";
    public const string Dangling = "dangling";
    public const string Visible = "visible";
    public const string Type = "type";
    public const string EdgesInShadedMode = "edgesInShadedMode";
    public const string ProjectedDimensions = "projectedDimensions";
    public const string HiddenComponents = "hiddenComponents";

    /// <summary>Bodies a view was drawn from.</summary>
    public const string Bodies = "bodies";

    /// <summary>Sketches of a view.</summary>
    public const string Sketches = "sketches";

    /// <summary>A view's sketch segments.</summary>
    public const string SketchSegments = "sketchSegments";

    /// <summary>The sketch blocks an owner holds.</summary>
    public const string SketchBlocks = "sketchBlocks";

    /// <summary>A held sketch block's definition.</summary>
    public const string BlockDefinition = "definition";

    /// <summary>
    /// This text, "notes", is not the note family root "note" used by Notes and Note.
    /// </summary>
    public const string HeldNotes = "notes";

    public const string SectionLines = "sectionLines";

    public const string DetailCircles = "detailCircles";

    /// <summary>The whole property record of a sheet.</summary>
    public const string Properties = "properties";

    /// <summary>The sheet's template and format.</summary>
    public const string Template = "template";
    public const string FormatName = "formatName";
    public const string FormatVisible = "formatVisible";
    public const string FormatRules = "formatRules";

    /// <summary>The document's layer table.</summary>
    public const string Layers = "document:layers";

    /// <summary>The document's current layer.</summary>
    public const string CurrentLayer = "document:currentLayer";

    /// <summary>A view's referenced model document.</summary>
    public const string ReferencedDocument = "referencedDocument";

    /// <summary>What a table cell displays.</summary>
    public const string Value = "value";

    /// <summary>A table's cell formats.</summary>
    public const string CellFormats = "cellFormats";

    /// <summary>An owner's notes as a whole list.</summary>
    public static string Notes(string owner) => ListOf(NoteFamily, owner);

    /// <summary>A view's or sheet's dimensions as a whole list.</summary>
    public static string Dimensions(string owner) => ListOf(DimensionFamily, owner);

    /// <summary>A view's or sheet's tables as a whole list.</summary>
    public static string Tables(string owner) => ListOf(TableFamily, owner);

    /// <summary>The families listed for one owner.</summary>
    public static string Families(string owner) => AnnotationFamilies + Separator + owner;

    /// <summary>
    /// For example, View("front") gives "view:front", and BodiesOf("front") gives
    /// "view:front:bodies".
    /// </summary>
    public static string View(string name) => ViewFamily + Separator + name;

    public static string Sheet(string name) => SheetFamily + Separator + name;

    /// <summary>One dimension, named by its id.</summary>
    public static string Dimension(string owner, string id) => Owned(DimensionFamily, owner, id);

    /// <summary>A note, named by its id.</summary>
    public static string Note(string owner, string id) => Owned(NoteFamily, owner, id);

    /// <summary>A table, named by its id.</summary>
    public static string Table(string owner, string id) => Owned(TableFamily, owner, id);

    /// <summary>
    /// One member of an element's own read: <c>dimension:Drawing:front:1:polylines</c>.
    /// </summary>
    public static string Of(string element, string read) => element + Separator + read;

    /// <summary>
    /// One slot of an attachment: <c>dimension:Drawing:front:1:attachments:slot2</c>.
    /// </summary>
    public static string Slot(string attachment, int oneBased) =>
        attachment + Separator + AttachmentSlot + oneBased;

    /// <summary>
    /// A note or table with no owning view is named under its sheet instead, so a view and a sheet
    /// with the same name produce the same subject.
    /// </summary>
    public static string OwnerOf(DdmNote note) => note.OwnerView ?? note.Sheet;

    public static string OwnerOf(DdmTable table) => table.OwnerView ?? table.Sheet;

    public static string CellFormatsOf(DdmTable table) => Of(Table(OwnerOf(table), table.Id), CellFormats);

    /// <summary>The view's sketches.</summary>
    public static string SketchesOf(string view) => Of(View(view), Sketches);

    /// <summary>What the view was drawn from.</summary>
    public static string BodiesOf(string view) => Of(View(view), Bodies);

    /// <summary>The view's ordinate bases.</summary>
    public static string OrdinateBasesOf(string view) => Of(View(view), "ordinateBases");

    /// <summary>The model document the view was drawn from.</summary>
    public static string ReferencedDocumentOf(string view) => Of(View(view), ReferencedDocument);

    /// <summary>An owner's sketch blocks.</summary>
    public static string SketchBlocksOf(string owner) => Of(owner, SketchBlocks);

    /// <summary>One held block, named by its name.</summary>
    public static string SketchBlock(string owner, string name) => Of(SketchBlocksOf(owner), name);

    /// <summary>An owner's sketch segments.</summary>
    public static string SketchSegmentsOf(string owner) => Of(owner, SketchSegments);

    /// <summary>
    /// True when the subject names a whole collection rather than one member of it.
    /// </summary>
    public static bool IsAWholeList(string subject) =>
        subject.EndsWith(Separator + List, StringComparison.Ordinal)
        || subject.StartsWith(AnnotationFamilies + Separator, StringComparison.Ordinal)
        || (subject.StartsWith(SheetFamily + Separator, StringComparison.Ordinal)
            && subject.EndsWith(Separator + Properties, StringComparison.Ordinal));

    /// <summary>
    /// For example, Owned("note", "Sheet1", "7") gives "note:Sheet1:7".
    /// </summary>
    private static string Owned(string family, string owner, string id) =>
        family + Separator + owner + Separator + id;

    /// <summary>
    /// A whole list is a member with the id "list": Notes("Sheet1") gives "note:Sheet1:list", which
    /// clashes with a note whose id is "list".
    /// </summary>
    private static string ListOf(string family, string owner) => Owned(family, owner, List);
}
