using System.Text.Json.Serialization;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Categories of a drawing's review, in the order a review lists them.
///
/// <para>
/// One family per aspect of the drawing - the views, the dimensions, the tolerances,
/// the notes, the title block, the tables, the sheet.
/// </para>
/// </summary>
public static class DrawingRevisionCategories
{
    public const string Views = "views";
    public const string Dimensions = "dimensions";
    public const string Tolerances = "tolerances";
    public const string Notes = "notes";
    public const string TitleBlock = "title_block";
    public const string Tables = "tables";
    public const string Sheet = "sheet";

    /// <summary>
    /// Lists the categories in the order a review shows them; the order matters, not only
    /// membership.
    /// </summary>
    public static readonly IReadOnlyList<string> Order =
        [Views, Dimensions, Tolerances, Notes, TitleBlock, Tables, Sheet];
}

/// <summary>
/// One thing a finished drawing needs a person to look at before it goes out.
/// </summary>
public sealed record DrawingRevision
{
    [JsonPropertyName("category")]
    public string Category { get; init; } = DrawingRevisionCategories.Sheet;

    [JsonPropertyName("severity")]
    public string Severity { get; init; } = "review";

    /// <summary>
    /// What the drawing got for this - an item, a balloon, a tolerance, a marked
    /// area, or a label saying the thing is missing.
    /// </summary>
    [JsonPropertyName("action")]
    public string Action { get; init; } = RevisionAcknowledgement.ActionTakenNothing;

    /// <summary>
    /// A finished sentence about the thing in hand, in plain words.
    /// </summary>
    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    /// <summary>
    /// What the drawing was checked against in this respect.
    /// </summary>
    [JsonPropertyName("where")]
    public IReadOnlyList<string> Where { get; init; } = new List<string>();

    /// <summary>
    /// Where the thing is on the drawing.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<DrawingReviewMarker> Markers { get; init; } =
        new List<DrawingReviewMarker>();

    /// <summary>
    /// Whether <see cref="Markers"/> was worked out by a heuristic.
    /// </summary>
    [JsonIgnore]
    public bool Heuristic { get; init; }
}

/// <summary>
/// Only success, message, the paths, the draft flag and the view and warning lists are always
/// written; the nullable reports are left out of the JSON when null, and the JsonIgnore members
/// stay in process only.
/// </summary>
public sealed class DrawingResult
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("drawingPath")]
    public string? DrawingPath { get; init; }

    [JsonPropertyName("pdfPath")]
    public string? PdfPath { get; init; }

    /// <summary>
    /// The drawing's outcome. Null when no outcome was built.
    /// </summary>
    [JsonPropertyName("outcome")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DrawingOutcome? Outcome { get; set; }

    /// <summary>
    /// How many dimensions came from the model and how many were authored from the
    /// view geometry.
    /// </summary>
    [JsonPropertyName("dimensionSupply")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DimensionSupplyReport? DimensionSupply { get; set; }

    /// <summary>
    /// The views and warnings broken out one set per sheet.
    /// </summary>
    [JsonPropertyName("sheetResults")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DrawingSheetResult>? SheetResults { get; init; }

    /// <summary>
    /// A success built here carries only paths; every list starts empty and IsDraft stays true.
    /// </summary>
    public static DrawingResult Ok(string? drawingPath = null, string? pdfPath = null) =>
        new() { Success = true, DrawingPath = drawingPath, PdfPath = pdfPath };

    /// <summary>
    /// What a generation left open behind a failed result.
    /// </summary>
    [JsonIgnore]
    public DrawingHeldOpen? HeldOpen { get; init; }

    /// <summary>
    /// The note about what this assembly drawing maps out and what it leaves out.
    /// </summary>
    [JsonIgnore]
    public AssemblyNote? AssemblyNote { get; init; }

    [JsonIgnore]
    public ModelChange? ModelChange { get; set; }

    /// <summary>
    /// The bill of materials worked out with the known values it draws its figures from.
    /// </summary>
    [JsonIgnore]
    public ReferenceValuesOutcome? ReferenceValues { get; init; }

    /// <summary>
    /// The finish notes worked out with the known values they put on the sheet.
    /// </summary>
    [JsonIgnore]
    public ReferenceNotesOutcome? ReferenceNotes { get; init; }

    [JsonIgnore]
    public ProvenDrawing? Replaced { get; init; }

    [JsonIgnore]
    public NothingDrawn? NothingDrawn { get; init; }

    /// <summary>
    /// The message is the only detail a plain failure carries; every list stays empty.
    /// </summary>
    public static DrawingResult Fail(string message) =>
        new() { Success = false, Message = message };

    /// <summary>
    /// The refusal from the held-open state becomes the message, and the state itself rides along
    /// unserialized in HeldOpen.
    /// </summary>
    public static DrawingResult Held(DrawingHeldOpen held) =>
        new() { Success = false, Message = held.Refusal, HeldOpen = held };

    /// <summary>
    /// A failed result that is not an error in the request: it only says generation is unavailable.
    /// </summary>
    public static DrawingResult Rebuilding() =>
        new()
        {
            Success = false,
            Message = "The drawing generation system is being rebuilt. It will be available in a future update.",
        };

    /// <summary>
    /// Defaults to true, so a result counts as a draft unless the builder sets it to false.
    /// </summary>
    [JsonPropertyName("isDraft")]
    public bool IsDraft { get; init; } = true;

    [JsonPropertyName("warnings")]
    public List<string> Warnings { get; init; } = new();

    [JsonPropertyName("createdViews")]
    public List<string> CreatedViews { get; init; } = new();

    [JsonPropertyName("skippedRequired")]
    public List<string> SkippedRequired { get; init; } = new();

    [JsonPropertyName("skippedOptional")]
    public List<string> SkippedOptional { get; init; } = new();

    [JsonPropertyName("unbuiltLearnedViews")]
    public List<string> UnbuiltLearnedViews { get; init; } = new();

    [JsonIgnore]
    public IReadOnlyList<TableLeftOut> TablesLeftOut { get; init; } = Array.Empty<TableLeftOut>();

    [JsonIgnore]
    public IReadOnlyList<KeptDrawing> PassedOver { get; init; } = Array.Empty<KeptDrawing>();

    [JsonIgnore]
    public IReadOnlyList<string> NotAsPlanned { get; init; } = Array.Empty<string>();

    [JsonIgnore]
    public IReadOnlyList<string> ViewsNotDrawn { get; init; } = Array.Empty<string>();

    [JsonIgnore]
    public IReadOnlyList<string> DimensionsTakenOff { get; init; } = Array.Empty<string>();

    [JsonIgnore]
    public DrawingCaveats Caveats { get; init; } = DrawingCaveats.None;
}

/// <summary>
/// Counts for one generation. They are settable so they can be tallied as dimensions are imported,
/// authored and placed.
/// </summary>
public sealed class DimensionSupplyReport
{
    [JsonPropertyName("importedFromModel")]
    public int ImportedFromModel { get; set; }

    [JsonPropertyName("authoredFromGeometry")]
    public int AuthoredFromGeometry { get; set; }

    [JsonPropertyName("placedOnSheet")]
    public int PlacedOnSheet { get; set; }

    [JsonPropertyName("viewsAsked")]
    public int ViewsAsked { get; set; }

    [JsonPropertyName("companyMarksModelDimensions")]
    public bool? CompanyMarksModelDimensions { get; set; }

    [JsonPropertyName("expectedFromStandard")]
    public int? ExpectedFromStandard { get; set; }

    /// <summary>
    /// True when views were asked for but none of them brought a dimension from the model. With no
    /// views asked, it stays false even at zero imports. Not serialized by a JsonPropertyName of
    /// its own.
    /// </summary>
    public bool ModelCarriedNoMarkedDimensions => ViewsAsked > 0 && ImportedFromModel == 0;

    [JsonPropertyName("viewsWithNoMarkedDimensions")]
    public List<string> ViewsWithNoMarkedDimensions { get; init; } = new();
}

/// <summary>
/// One sheet's share of the result, with the same list names as the whole-drawing lists on
/// DrawingResult.
/// </summary>
public sealed class DrawingSheetResult
{
    [JsonPropertyName("sheetName")]
    public string SheetName { get; init; } = "";

    [JsonPropertyName("createdViews")]
    public List<string> CreatedViews { get; init; } = new();

    [JsonPropertyName("skippedRequired")]
    public List<string> SkippedRequired { get; init; } = new();

    [JsonPropertyName("skippedOptional")]
    public List<string> SkippedOptional { get; init; } = new();

    [JsonPropertyName("warnings")]
    public List<string> Warnings { get; init; } = new();
}
