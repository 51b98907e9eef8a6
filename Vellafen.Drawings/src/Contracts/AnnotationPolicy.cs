/*
 * Plain data contracts, serialized to JSON under the given property names, that describe what goes
 * on a drawing beyond its geometry. AnnotationPolicy holds the on/off switches, limits, fonts and
 * notes, and links to a DimensionImportPlan. PlannedNote can carry an exact formatted form in
 * NoteAsWritten. TitleBlockPlan and RevisionTablePlan describe the sheet's fixed blocks, and the
 * revision table may carry a recorded TableForm and TableSize. Only TableForm holds real logic: it
 * builds a form from recorded table data and checks a form against a column list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Families;
using SolidWorks.Interop.swconst;

#nullable enable

namespace Vellafen.Drawings.Contracts;

/// <summary>The annotation policy: what the engine puts on the sheet beyond the geometry.</summary>
public sealed record AnnotationPolicy
{
    /// <summary>
    /// Worked out once, when the type is first used, from the default family table's count for the
    /// per-view dimension clause, so every policy that leaves maxDimsPerView unset gets this same
    /// number.
    /// </summary>
    public static readonly int DefaultMaxDimsPerView = FamilyTables.Default.Count(FamilyClauses.MaxDimensionsPerView);

    [JsonPropertyName("importModelDimensions")]
    public bool ImportModelDimensions { get; init; } = true;

    /// <summary>
    /// WhenWritingDefault drops this property from the JSON while it is false, so only a true value
    /// is written.
    /// </summary>
    [JsonPropertyName("drawsEveryDimensionOnTheSheet")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DrawsEveryDimensionOnTheSheet { get; init; }

    [JsonPropertyName("importTolerances")]
    public bool ImportTolerances { get; init; } = true;

    [JsonPropertyName("importNotes")]
    public bool ImportNotes { get; init; } = true;

    [JsonPropertyName("cosmeticThreads")]
    public bool CosmeticThreads { get; init; } = true;

    [JsonPropertyName("insertCenterMarks")]
    public bool InsertCenterMarks { get; init; } = true;

    [JsonPropertyName("insertCenterLines")]
    public bool InsertCenterLines { get; init; } = true;

    /// <summary>
    /// Starts at the table-derived default above, and a value in the JSON replaces it.
    /// </summary>
    [JsonPropertyName("maxDimsPerView")]
    public int MaxDimsPerView { get; init; } = DefaultMaxDimsPerView;

    [JsonPropertyName("addUndimensionedNote")]
    public bool AddUndimensionedNote { get; init; } = true;

    [JsonPropertyName("customNotes")]
    public List<PlannedNote> CustomNotes { get; init; } = new();

    /// <summary>
    /// Unlike CustomNotes this has a public setter, so the list can be swapped out after
    /// construction as well as changed in place.
    /// </summary>
    [JsonPropertyName("suppressedNotes")]
    public List<PlannedNote> SuppressedNotes { get; set; } = new();

    [JsonPropertyName("notesZone")]
    public string? NotesZone { get; init; }

    [JsonPropertyName("notesNormalizedPosition")]
    public double[]? NotesNormalizedPosition { get; init; }

    [JsonPropertyName("noteFontName")]
    public string? NoteFontName { get; init; }

    [JsonPropertyName("noteFontHeightMm")]
    public double? NoteFontHeightMm { get; init; }

    /// <summary>
    /// Settable after construction. PlacesDimensions is true only when this plan is non-null and
    /// its Views collection exists with at least one entry, so a plan with zero views counts as
    /// nothing to place.
    /// </summary>
    [JsonPropertyName("dimensionPlan")]
    public DimensionImportPlan? DimensionPlan { get; set; }

    /// <summary>Whether the projection produced anything to place.</summary>
    [JsonIgnore]
    public bool PlacesDimensions
        => DimensionPlan?.Views is { Count: > 0 };

    [JsonPropertyName("dimensionFontName")]
    public string? DimensionFontName { get; init; }

    /// <summary>
    /// The dimension values' height, millimeters.
    /// </summary>
    [JsonPropertyName("dimensionFontHeightMm")]
    public double? DimensionFontHeightMm { get; init; }

    [JsonPropertyName("dimensionArrowStyle")]
    public string? DimensionArrowStyle { get; init; }

    [JsonPropertyName("dimensionArrowSide")]
    public string? DimensionArrowSide { get; init; }

    [JsonPropertyName("holeCalloutWording")]
    public string? HoleCalloutWording { get; init; }

    /// <summary>
    /// Left out of the JSON when null, so an unset color is absent and is not written as null.
    /// </summary>
    [JsonPropertyName("dimensionColor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DimensionColor { get; init; }
}

/// <summary>A note to put on the drawing: its exact text and where it goes.</summary>
public sealed class PlannedNote
{
    [JsonPropertyName("zone")]
    public string? Zone { get; init; }

    [JsonPropertyName("normalizedPosition")]
    public double[]? NormalizedPosition { get; init; }

    [JsonPropertyName("placementSource")]
    public string? PlacementSource { get; init; }

    [JsonPropertyName("route")]
    public string? Route { get; init; }

    [JsonPropertyName("color")]
    public int? Color { get; init; }

    /// <summary>
    /// Written only when true, and reads as false when absent.
    /// </summary>
    [JsonPropertyName("asked")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Asked { get; init; }

    /// <summary>
    /// Optional exact formatting for the note, omitted from the JSON when null. Text below is
    /// always present and defaults to an empty string.
    /// </summary>
    [JsonPropertyName("asWritten")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NoteAsWritten? AsWritten { get; init; }

    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    public PlannedNote()
    {
    }
}

/// <summary>
/// Exact layout of a note: an optional text format, justification and wrap width, each omitted when
/// null, plus its paragraphs in order.
/// </summary>
public sealed class NoteAsWritten
{
    [JsonPropertyName("textFormat")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Ddm.DdmTextFormat? TextFormat { get; init; }

    [JsonPropertyName("justification")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Justification { get; init; }

    [JsonPropertyName("wrapWidthM")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? WrapWidthM { get; init; }

    [JsonPropertyName("paragraphs")]
    public List<Ddm.DdmParagraph> Paragraphs { get; init; } = new();

    public NoteAsWritten()
    {
    }
}

public sealed class TitleBlockPlan
{
    [JsonPropertyName("partNumber")]
    public string? PartNumber { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("material")]
    public string? Material { get; init; }

    [JsonPropertyName("weight")]
    public string? Weight { get; init; }

    [JsonPropertyName("revision")]
    public string? Revision { get; init; }

    [JsonPropertyName("drawnBy")]
    public string? DrawnBy { get; init; }

    [JsonPropertyName("scale")]
    public string? Scale { get; init; }

    [JsonPropertyName("sheetSize")]
    public string? SheetSize { get; init; }

    [JsonPropertyName("drawingNumber")]
    public string? DrawingNumber { get; init; }

    [JsonPropertyName("finish")]
    public string? Finish { get; init; }

    [JsonPropertyName("date")]
    public string? Date { get; init; }

    [JsonPropertyName("company")]
    public string? Company { get; init; }

    /// <summary>
    /// The starting dictionary compares keys without regard to case, so "Rev" and "REV" name the
    /// same entry.
    /// </summary>
    [JsonPropertyName("additionalFields")]
    public Dictionary<string, string> AdditionalFields { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public TitleBlockPlan()
    {
    }
}

/// <summary>
/// Placement and contents of the revision table. Form and Size are optional recorded details, and
/// each is omitted from the JSON when null.
/// </summary>
public sealed class RevisionTablePlan
{
    [JsonPropertyName("anchored")]
    public bool Anchored { get; init; }

    [JsonPropertyName("anchorType")]
    public string? AnchorType { get; init; }

    [JsonPropertyName("normalizedPosition")]
    public double[]? NormalizedPosition { get; init; }

    [JsonPropertyName("initialRevision")]
    public string? InitialRevision { get; init; }

    [JsonPropertyName("form")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TableForm? Form { get; init; }

    [JsonPropertyName("size")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TableSize? Size { get; init; }

    [JsonPropertyName("columns")]
    public List<string> Columns { get; init; } = new();

    public RevisionTablePlan()
    {
    }
}

public sealed class TableForm
{
    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("columnProperties")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? ColumnProperties { get; init; }

    /// <summary>
    /// Returns null unless the recording is complete. For example, titleVisible null, columns 0, or
    /// columns 3 with kinds ["rev", "desc", " "] all give null, because of the unknown visibility,
    /// the zero count and the blank kind in turn.
    /// </summary>
    public static TableForm? Recorded(string? title, bool? titleVisible, IReadOnlyList<string> columnKinds, int columns, IReadOnlyList<string>? columnProperties = null)
    {
        // The pattern both rejects a null visibility and binds the known value to visible for the
        // title choice below.
        if (titleVisible is not bool visible
            || columns == 0
            || columnKinds.Count != columns
            || columnKinds.Any(string.IsNullOrWhiteSpace))
        {
            return null;
        }

        // ColumnKinds is copied into a new list, so later changes to the caller's list do not
        // reach the form. The title is kept only when it is visible. ColumnProperties is kept only
        // when at least one entry gives text through Supplied.Text, and in that case every entry
        // is mapped.
        return new TableForm
        {
            Title = visible ? Supplied.Text(title) : null,
            ColumnKinds = columnKinds.ToList(),
            ColumnProperties = columnProperties != null && columnProperties.Any(property => Supplied.Text(property) != null)
                ? columnProperties.Select(property => Supplied.Text(property)!).ToList()
                : null,
        };
    }

    /// <summary>
    /// Compares only the counts, not the names, so a form with four kinds fits any four columns.
    /// </summary>
    public bool Fits(IReadOnlyCollection<string> columns)
        => ColumnKinds.Count == columns.Count;

    [JsonPropertyName("columnKinds")]
    public List<string> ColumnKinds { get; init; } = new();

    public TableForm()
    {
    }
}

/// <summary>
/// Recorded measurements for a revision table: whether its title shows, plus one width per column
/// and one height per row.
/// </summary>
public sealed class TableSize
{
    [JsonPropertyName("titleVisible")]
    public bool TitleVisible { get; init; }

    [JsonPropertyName("columnWidthsM")]
    public List<double> ColumnWidthsM { get; init; } = new();

    [JsonPropertyName("rowHeightsM")]
    public List<double> RowHeightsM { get; init; } = new();

    public TableSize()
    {
    }
}
