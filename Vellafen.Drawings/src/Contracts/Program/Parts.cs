namespace Vellafen.Drawings.Contracts.Program;

/// <summary>Vocabulary for the <c>scheme</c> a dimension set is laid out under.</summary>
public static class DimensionSchemes
{
    /// <summary>Every dimension measured from one datum.</summary>
    public const string Baseline = "baseline";

    /// <summary>Coordinates from one origin.</summary>
    public const string Ordinate = "ordinate";

    /// <summary>Dimensions laid end to end.</summary>
    public const string Chain = "chain";
}

/// <summary>Vocabulary for a placement directive's <c>tier</c> — which coordinate system fixes where an element lands.</summary>
public enum PlacementTier
{
    /// <summary>Let the engine decide.</summary>
    Auto = 0,

    /// <summary>Offset from an already-placed anchor.</summary>
    Relative = 1,

    /// <summary>A named pre-computed anchor.</summary>
    Slot = 2,

    /// <summary>Absolute sheet coordinates, in millimetres.</summary>
    SheetMm = 3,

    /// <summary>Normalised sheet coordinates, 0–1 in each axis.</summary>
    Normalized = 4,

    /// <summary>The point the program derives itself, for an auto-placed opcode.</summary>
    DerivedPoint = Auto,

    /// <summary>Placed from the geometry that locates it: an offset from a placed anchor.</summary>
    LocatingGeometry = Relative,

    /// <summary>A named point the engine pre-computed.</summary>
    NamedPoint = Slot,

    /// <summary>Sheet coordinates in millimetres.</summary>
    Coordinates = SheetMm,
}

/// <summary>Vocabulary for an operand's <c>tier</c> — the precision of its designation.</summary>
public enum OperandTier
{
    /// <summary>Loose geometric crop of a screen region.</summary>
    Geom = 0,

    /// <summary>A pick candidate's id.</summary>
    Pick = 1,

    /// <summary>A concrete persistent id.</summary>
    Id = 2,

    /// <summary>A symbolic designation resolved against the current model.</summary>
    Semantic = 3,

    /// <summary>Anchored to a concrete id.</summary>
    Anchored = Id,

    /// <summary>Described by its semantics, resolved against the current model.</summary>
    Described = Semantic,
}

/// <summary>Vocabulary for the canonical <c>kind</c> values a dimension record can carry.</summary>
public static class DimensionKinds
{
    /// <summary>The overall size dimension.</summary>
    public const string Overall = "overall";

    /// <summary>A diameter size dimension.</summary>
    public const string SizeDiameter = "size_diameter";

    /// <summary>A linear size dimension.</summary>
    public const string SizeLinear = "size_linear";

    /// <summary>A location dimension.</summary>
    public const string Location = "location";

    /// <summary>A depth dimension.</summary>
    public const string Depth = "depth";

    /// <summary>An angle dimension.</summary>
    public const string Angle = "angle";

    /// <summary>A radius dimension.</summary>
    public const string Radius = "radius";

    /// <summary>A chamfer dimension.</summary>
    public const string Chamfer = "chamfer";

    /// <summary>A callout dimension.</summary>
    public const string Callout = "callout";

    /// <summary>A thread pitch dimension.</summary>
    public const string Pitch = "pitch";
}

/// <summary>Vocabulary for the <c>view_role</c> a drawing view holds on its sheet.</summary>
public static class ViewRoles
{
    /// <summary>The front principal view.</summary>
    public const string Front = "front";

    /// <summary>The top principal view.</summary>
    public const string Top = "top";

    /// <summary>The right principal view.</summary>
    public const string Right = "right";

    /// <summary>The left principal view.</summary>
    public const string Left = "left";

    /// <summary>The bottom principal view.</summary>
    public const string Bottom = "bottom";

    /// <summary>The back principal view.</summary>
    public const string Back = "back";

    /// <summary>An isometric view.</summary>
    public const string Isometric = "isometric";

    /// <summary>A section view.</summary>
    public const string Section = "section";

    /// <summary>A detail view.</summary>
    public const string Detail = "detail";

    /// <summary>An auxiliary view.</summary>
    public const string Auxiliary = "auxiliary";

    /// <summary>A flat-pattern view.</summary>
    public const string FlatPattern = "flat_pattern";
}

/// <summary>Vocabulary for an instance answer's <c>annotation_class</c>.</summary>
public static class AnnotationClasses
{
    /// <summary>A component callout.</summary>
    public const string ComponentLabel = "component_label";

    /// <summary>A process note.</summary>
    public const string ProcessNote = "process_note";
}

/// <summary>Where the data behind a program answer came from.</summary>
public static class ProgramSources
{
    /// <summary>In the brief's deterministic rule layer, learned or written, before the agent.</summary>
    public const string Rule = "rule";

    /// <summary>In the binding archetype's procedure.</summary>
    public const string ArchetypeProcedure = "archetype_procedure";

    /// <summary>In the drawing's standard-gate family table.</summary>
    public const string FamilyTable = "family_table";

    /// <summary>The planner's own judgement.</summary>
    public const string Planner = "planner";

    /// <summary>The person's own answer.</summary>
    public const string User = "user";

    /// <summary>No precedent exists.</summary>
    public const string NoPrecedent = "no_precedent";

    /// <summary>Measured from the drawing rather than chosen from a default.</summary>
    public const string Geometry = "geometry";
}

/// <summary>The vocabulary the query handlers share, and the pinned limits the answer is shaped by.</summary>
public static class QueryAnswerFormat
{
    /// <summary>The character budget a raw-access answer is shaped to answer within.</summary>
    public const int BudgetChars = 8000;

    /// <summary>The longest run of drafting-authored text any answer carries whole before it is cut.</summary>
    public const int UntrustedTextChars = 512;

    /// <summary>The longest name given whole; views, dimensions, anchors and component references alike.</summary>
    public const int NameChars = 256;

    /// <summary>The most items any list lists before saying how many follow.</summary>
    public const int ListedItems = 8;

    /// <summary>The decimal places every measured length is given to.</summary>
    public const int SheetMmDecimals = 1;

    /// <summary>
    /// Model values go to three places, two more than sheet positions: steps of 0.001 against 0.1.
    /// A length of 12.3456 is stated near 12.346, while a sheet position of 104.27 is stated near
    /// 104.3.
    /// </summary>
    public const int ValueMmDecimals = 3;

    /// <summary>
    /// One place more than ValueMmDecimals, so a drawn value such as 0.0625 keeps its last digit,
    /// which three places would drop.
    /// </summary>
    public const int DrawnValueDecimals = 4;

    /// <summary>
    /// Angles go in steps of 0.01, so 30.5 and 30.25 keep every digit, while 30.125 loses its last.
    /// </summary>
    public const int AngleDecimals = 2;

    /// <summary>The brackets a drawn value is wrapped in when stated.</summary>
    public const string FenceOpen = "⟦";

    /// <summary>
    /// Pairs with FenceOpen. Drawn values are wrapped in these rarely typed brackets so the
    /// answer's own words and the drawing's text stay apart: a drawn 12.5 is stated as ⟦12.5⟧. Both
    /// must change together.
    /// </summary>
    public const string FenceClose = "⟧";
}

/// <summary>The parameter names a question contract declares.</summary>
public static class QueryFilters
{
    /// <summary>A drawing view's own name.</summary>
    public const string View = "view";

    /// <summary>A component's display name.</summary>
    public const string Component = "component";

    /// <summary>A kind to filter by.</summary>
    public const string Kind = "kind";

    /// <summary>The paging cursor.</summary>
    public const string Cursor = "cursor";
}
