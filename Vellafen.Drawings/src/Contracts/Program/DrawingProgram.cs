/*
 * Holds one drawing request as a JSON-serializable record: the model, the user's optional habits,
 * the part-type, archetype and orientation decisions, sheet settings, and lists of views, datums,
 * dimensions, notes, annotations, weld symbols and ops. Each property is bound to a fixed
 * camelCase JSON name by its attribute, so changing a name changes the wire format. The habit
 * properties start null, while the decisions, the sheet step and every list start as fresh
 * instances in a newly built program.
 */
using System.Text.Json.Serialization;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Contracts.Program;

// The LLM-directed entity intent. Code maps it to geometry or to an op.
public sealed class DrawingProgram
{
    /// <summary>
    /// SchemaVersion starts at this value for each new program, and a deserialized document
    /// replaces it whenever its JSON holds schemaVersion.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonPropertyName("model")]
    public string Model { get; set; } = "";

    // Habits the user named, one request at a time.
    [JsonPropertyName("documentStyle")]
    public DocumentStyle DocumentStyle { get; set; }

    [JsonPropertyName("replay")]
    public ReferenceReplay Replay { get; set; }

    [JsonPropertyName("tableHabit")]
    public TableHabit TableHabit { get; set; }

    [JsonPropertyName("layout")]
    public LayoutHabit Layout { get; set; }

    [JsonPropertyName("dimensionHabit")]
    public DimensionHabit DimensionHabit { get; set; }

    [JsonPropertyName("dimensionStyle")]
    public DimensionStyle DimensionStyle { get; set; }

    [JsonPropertyName("notesAnchor")]
    public SheetCornerHabit NotesAnchor { get; set; }

    [JsonPropertyName("detailPlacement")]
    public DetailPlacementHabit DetailPlacement { get; set; }

    // The pillar's pick, before the views are built.
    [JsonPropertyName("archetype")]
    public ArchetypeDecision Archetype { get; set; } = new();

    // The named part type, the level above the pillar.
    [JsonPropertyName("partType")]
    public PartTypeDecision PartType { get; set; } = new();

    [JsonPropertyName("orientation")]
    public OrientationDecision Orientation { get; set; } = new();

    /// <summary>
    /// The default is read from the default family table's sheet projection clause each time a
    /// program is constructed.
    /// </summary>
    [JsonPropertyName("projection")]
    public string Projection { get; set; } = FamilyTables.Default.Text(FamilyClauses.SheetProjection);

    [JsonPropertyName("sheetSize")]
    public string SheetSize { get; set; } = "";

    /// <summary>
    /// Scale starts at 1.0 rather than 0, so a program read without a scale is not left at zero.
    /// </summary>
    [JsonPropertyName("scale")]
    public double Scale { get; set; } = 1.0;

    [JsonPropertyName("sheetStep")]
    public ProgramStep SheetStep { get; set; } = new();

    [JsonPropertyName("views")]
    public List<ProgramView> Views { get; set; } = new();

    [JsonPropertyName("datums")]
    public List<DatumPlan> Datums { get; set; } = new();

    [JsonPropertyName("dimensions")]
    public List<DimensionIntent> Dimensions { get; set; } = new();

    [JsonPropertyName("notes")]
    public List<string> Notes { get; set; } = new();

    [JsonPropertyName("annotations")]
    public List<AttachedAnnotationIntent> Annotations { get; set; } = new();

    [JsonPropertyName("weldSymbols")]
    public List<WeldSymbolIntent> WeldSymbols { get; set; } = new();

    [JsonPropertyName("ops")]
    public List<ProgramOp> Ops { get; set; } = new();

    // Everything labeled versus everything measured.
    [JsonPropertyName("coverage")]
    public CoverageReport Coverage { get; set; } = new();

    [JsonPropertyName("markers")]
    public List<ProgramMarker> Markers { get; set; } = new();

    [JsonPropertyName("rationale")]
    public List<string> Rationale { get; set; } = new();
}
