using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The orientations a linear dimension can take.
/// </summary>
public static class DrawingDimensionOrientations
{
    /// <summary>
    /// Spellings are lower case; Canonical matches any case and returns these exact strings.
    /// </summary>
    public const string Horizontal = "horizontal";
    public const string Vertical = "vertical";
    public const string Aligned = "aligned";

    /// <summary>
    /// How many operands a linear dimension takes — the two ends of a measurement.
    /// </summary>
    public const int LinearOperands = 2;

    /// <summary>
    /// The order here is the order Match tries candidates; the first case-insensitive match wins.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Horizontal, Vertical, Aligned];

    /// <summary>The orientations a single axis is offset along — aligned has no axis of its own.</summary>
    public static readonly IReadOnlyList<string> Axes = [Horizontal, Vertical];

    /// <summary>
    /// The canonical spelling of an orientation, or null when it is none of them.
    /// </summary>
    public static string? Canonical(string? orientation)
        => Match(All, orientation);

    /// <summary>The canonical spelling of an axis an offset is measured along.</summary>
    public static string? CanonicalAxis(string? axis)
        => Match(Axes, axis);

    /// <summary>
    /// A null, empty or whitespace-only value trims to an empty token, which matches no name and so
    /// yields null.
    /// </summary>
    private static string? Match(IReadOnlyList<string> allowed, string? value)
    {
        // Only surrounding whitespace is forgiven; an inner space or a leading dot leaves the
        // token unmatched.
        var token = (value ?? "").Trim();
        return allowed.FirstOrDefault(name =>
            name.Equals(token, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// The denominators a dimension's bounds may declare: powers of two only.
/// One home for the denominator bounds so consumers declare them instead of
/// copying the numbers.
/// </summary>
public static class DrawingDimensionFractions
{
    /// <summary>
    /// 1 is a power of two but is excluded, so a whole number never counts as a fraction.
    /// </summary>
    public const int MinDenominator = 2;
    /// <summary>
    /// The bit test below accepts 2, 4, 8, 16, 32, 64 and 128; 96 fails it because 96 &amp; 95 is
    /// 64.
    /// </summary>
    public const int MaxDenominator = 128;

    /// <summary>Whether a denominator names one of the allowed fractions.</summary>
    public static bool IsPowerOfTwoDenominator(int denominator)
        => denominator >= MinDenominator
            && denominator <= MaxDenominator
            && (denominator & (denominator - 1)) == 0;
}

/// <summary>
/// The kinds of document a drawing workflow deals with, named by the file
/// extensions of a part, an assembly, and a drawing.
/// </summary>
public static class DrawingDocumentKinds
{
    /// <summary>
    /// These are the names recorded for a document, not its extensions; OfFile maps the extensions
    /// onto them.
    /// </summary>
    public const string Part = "part";
    public const string Assembly = "assembly";
    public const string Drawing = "drawing";

    public static readonly IReadOnlyList<string> All = [Part, Assembly, Drawing];

    /// <summary>The kind a path's extension names, or <c>null</c> when it names
    /// none of them.</summary>
    public static string? OfFile(string path) => (Path.GetExtension(path) ?? "")
        .ToLowerInvariant()
        switch
        {
            ".sldprt" => Part,
            ".sldasm" => Assembly,
            ".slddrw" => Drawing,
            _ => null,
        };

    /// <summary>
    /// Whether a recorded kind is an assembly, whatever its case.
    /// </summary>
    public static bool IsAssembly(string docType)
        => string.Equals(docType, Assembly, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The table families a drawing's tables decode into.
/// </summary>
public static class DrawingTableKinds
{
    /// <summary>
    /// Decoded table types are compared with these values ignoring case, through Is.
    /// </summary>
    public const string Bom = "bom";
    public const string Revision = "revision";
    /// <summary>
    /// The value "hole" differs from the member name, so a request naming a family must use the
    /// value.
    /// </summary>
    public const string HoleTable = "hole";
    public const string General = "general";
    public const string WeldmentCutList = "weldment";
    public const string Unknown = "unknown";

    /// <summary>Whether a decoded table read as the given family, whatever its case.</summary>
    public static bool Is(string type, string kind)
        => string.Equals(type, kind, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The families a table can be addressed by kind. A decoded family outside
    /// the set — <c>unknown</c> — cannot be addressed.
    /// </summary>
    public static readonly IReadOnlyList<string> Addressable =
        [Bom, Revision, General, HoleTable, WeldmentCutList];

    /// <summary>
    /// The kind is trimmed before lookup but must not be null, since Trim is called on it directly.
    /// </summary>
    public static bool IsAddressable(string kind) => Addressable.Contains(kind.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The position of the table of one family on a sheet — its index in the
    /// given kind sequence — or null when the family is absent or present more
    /// than once.
    /// </summary>
    public static int? Addressed(IReadOnlyList<string> kindsOnSheet, string kind)
    {
        // Every index is collected rather than stopping at the first, so a second table of the
        // family can be detected.
        var positions = Enumerable.Range(0, kindsOnSheet.Count)
            .Where(index => Is(kindsOnSheet[index], kind))
            .ToList();
        // Two tables of one family make the address ambiguous, so that case returns null just like
        // absence; an empty sheet also gives null.
        return positions.Count == 1 ? positions[0] : null;
    }
}

/// <summary>
/// The operation names the drawing backend handles when a drawing tool call is
/// dispatched. The tool lists resolve from the execution toolbox's registry.
/// </summary>
public static class DrawingEditToolNames
{
    /// <summary>
    /// These values are the wire names of dispatched operations; renaming one breaks callers that
    /// send the old name.
    /// </summary>
    public const string MoveDrawingView = "move_drawing_view";
    public const string SetDrawingViewScale = "set_drawing_view_scale";
    public const string SetSheetScale = "set_sheet_scale";
    public const string MoveDrawingNote = "move_drawing_note";
    public const string EditDrawingNoteText = "edit_drawing_note_text";
    public const string DeleteDrawingAnnotation = "delete_drawing_annotation";
    public const string MoveDrawingDimension = "move_drawing_dimension";
    public const string DeleteDrawingDimension = "delete_drawing_dimension";
    public const string RecreateSectionView = "recreate_section_view";
    public const string ArrangeViewAnnotations = "arrange_view_annotations";
    public const string UndoDrawingEdit = "undo_drawing_edit";
    public const string DeleteDrawingView = "delete_drawing_view";
    public const string AddDrawingView = "add_drawing_view";
    public const string RenameDrawingView = "rename_drawing_view";
    public const string AddDrawingDimension = "add_drawing_dimension";
    public const string UpdateTitleBlockField = "update_title_block_field";
    public const string UpdateDrawingRevision = "update_drawing_revision";
    public const string AddRevisionTable = "add_revision_table";
    public const string AddDrawingNote = "add_drawing_note";
    public const string AddHoleCallout = "add_hole_callout";
    public const string AddGeometricTolerance = "add_geometric_tolerance";
    public const string AddDatumTag = "add_datum_tag";
    public const string AddSurfaceFinish = "add_surface_finish";
    public const string AddCenterGeometry = "add_center_geometry";
    public const string SetDimensionTolerance = "set_dimension_tolerance";
    public const string SetDimensionText = "set_dimension_text";
    public const string SetViewDisplayMode = "set_view_display_mode";
    public const string AddBomTable = "add_bom_table";
    public const string ActivateDrawingSheet = "activate_drawing_sheet";
    public const string AddDrawingSheet = "add_drawing_sheet";
    public const string RenameDrawingSheet = "rename_drawing_sheet";
    public const string FlipSectionDirection = "flip_section_direction";
    public const string MoveDrawingTable = "move_drawing_table";
    public const string DeleteDrawingTable = "delete_drawing_table";
    public const string ExportDrawing = "export_drawing";
    public const string SetDimensionPrecision = "set_dimension_precision";
    public const string ListEntities = "list_entities";
    public const string AddLeaderNote = "add_leader_note";
    public const string AddWeldSymbol = "add_weld_symbol";
    public const string AddItemBalloon = "add_item_balloon";
    public const string AddGeneralTable = "add_general_table";
    public const string AddWeldmentCutListTable = "add_weldment_cut_list_table";
    public const string AddDetailView = "add_detail_view";
    public const string CropView = "crop_view";
    public const string AddBrokenOutSection = "add_broken_out_section";
    public const string AlignView = "align_view";
    public const string RotateView = "rotate_view";
    public const string AddLinearDimension = "add_linear_dimension";
    public const string AddRadialDimension = "add_radial_dimension";
    public const string AddOrdinateSet = "add_ordinate_set";
    public const string MarkReference = "mark_reference";
    public const string NewDrawing = "new_drawing";
    public const string AttachSheetFormat = "attach_sheet_format";
    public const string SetProjection = "set_projection";
    public const string AddDiameterDimension = "add_diameter_dimension";
    public const string AddFlatPatternView = "add_flat_pattern_view";
    public const string SetDocumentUnits = "set_document_units";
    public const string ReplayDocumentStyle = "replay_document_style";
    public const string FillSheetFormatCompany = "fill_sheet_format_company";

    /// <summary>
    /// Every name this class declares, read once from its string constants.
    /// </summary>
    public static IReadOnlyList<string> Declared { get; } =
        typeof(DrawingEditToolNames)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(field => field is { IsLiteral: true, IsInitOnly: false }
                            && field.FieldType == typeof(string))
            .Select(field => field.GetRawConstantValue())
            .OfType<string>()
            .ToArray();

    /// <summary>
    /// These lists come from the registry on each read, not from the constants above, so a constant
    /// missing from the registry does not appear here.
    /// </summary>
    public static string[] All => Vellafen.Drawings.Execution.Toolbox.DrawingToolRegistry.Default.Names;
    public static string[] Reads => Vellafen.Drawings.Execution.Toolbox.DrawingToolRegistry.Default.Reads;
    public static string[] Structural => Vellafen.Drawings.Execution.Toolbox.DrawingToolRegistry.Default.Structural;
    public static string[] Annotation => Vellafen.Drawings.Execution.Toolbox.DrawingToolRegistry.Default.Annotation;

    /// <summary>
    /// The BOM kinds a BOM table can be added as — every kind but none.
    /// </summary>
    public static readonly string[] BomTypes = BomKinds.All.Where(kind => kind != "none").ToArray();

    /// <summary>
    /// The deletions one undo reverses, each with the kind of item it brings back.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ReversedByOneUndo =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["delete_drawing_annotation"] = "note",
            ["delete_drawing_dimension"] = "dimension",
            ["delete_drawing_table"] = "table",
            ["delete_drawing_view"] = "view",
        };

    /// <summary>The operations never recorded as an edit to undo: those that leave the drawing
    /// itself unchanged, and the undo itself.</summary>
    public static readonly string[] LeavesTheDrawingAlone = [ExportDrawing, ListEntities, UndoDrawingEdit];
}

/// <summary>
/// The closed set of drawing formats the ``export_drawing`` op writes — shared
/// vocabulary so the producer contract, the validator, and the worker's format
/// resolution all name the same extensions, none of them copying the strings.
/// </summary>
public static class DrawingExportFormats
{
    /// <summary>
    /// Values are lower case without a dot, matching the normalized token Canonical builds.
    /// </summary>
    public const string Pdf = "pdf";
    public const string Dxf = "dxf";
    public const string Dwg = "dwg";

    public static readonly IReadOnlyList<string> All = [Pdf, Dxf, Dwg];

    /// <summary>
    /// The canonical spelling of a format the drawing can write, or null when it
    /// is one it cannot. Whitespace, a leading dot and case are ignored.
    /// </summary>
    public static string? Canonical(string? format)
    {
        // The leading dot is stripped after trimming, so " .PDF " reads as "pdf"; several leading
        // dots are all stripped.
        var token = (format ?? "").Trim().TrimStart('.').ToLowerInvariant();
        return All.Contains(token) ? token : null;
    }
}

/// <summary>
/// The kinds of model geometry a decoded identity can name.
/// </summary>
public static class DrawingEntityKinds
{
    /// <summary>
    /// Only edges and vertices can be dimensioned; a face is a recognized kind but cannot be
    /// dimensioned.
    /// </summary>
    public const string Edge = "edge";
    public const string Vertex = "vertex";
    public const string Face = "face";

    public static readonly IReadOnlyList<string> All = [Edge, Vertex, Face];

    /// <summary>
    /// The kinds a dimension can measure and place: edges and vertices.
    /// </summary>
    public static readonly IReadOnlyList<string> Dimensionable = [Edge, Vertex];

    public static string? Canonical(string? kind)
    {
        // Null, blank or unknown input gives null rather than throwing.
        var token = (kind ?? "").Trim().ToLowerInvariant();
        return All.Contains(token) ? token : null;
    }
}

/// <summary>
/// The item-number styles document properties can declare for a sheet's BOMs.
/// </summary>
public static class BomNumberingKinds
{
    /// <summary>
    /// Canonical lowercases and trims, so "Flat " reads as "flat".
    /// </summary>
    public const string Flat = "flat";
    public const string Detailed = "detailed";

    public static readonly IReadOnlyList<string> All = [Flat, Detailed];

    /// <summary>
    /// Returns the lowered token itself, which equals the constant because every constant is lower
    /// case.
    /// </summary>
    public static string? Canonical(string? numbering)
    {
        var token = (numbering ?? "").Trim().ToLowerInvariant();
        return All.Contains(token) ? token : null;
    }
}
