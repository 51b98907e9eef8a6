namespace Vellafen.Drawings.Contracts.Ddm;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>One table on a sheet or view: its kind, placement, size and cell text.</summary>
public sealed class DdmTable
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>Id of the owning sheet.</summary>
    [JsonPropertyName("sheet")]
    public string Sheet { get; set; } = "";

    /// <summary>The view the table is anchored to; null for a sheet's own table.</summary>
    [JsonPropertyName("ownerView")]
    public string? OwnerView { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("titleVisible")]
    public bool? TitleVisible { get; set; }

    [JsonPropertyName("anchored")]
    public bool? Anchored { get; set; }

    [JsonPropertyName("anchorType")]
    public string? AnchorType { get; set; }

    /// <summary>The anchor corner in sheet space, in metres.</summary>
    [JsonPropertyName("positionM")]
    public double[]? PositionM { get; set; }

    [JsonPropertyName("widthM")]
    public double? WidthM { get; set; }

    [JsonPropertyName("heightM")]
    public double? HeightM { get; set; }

    [JsonPropertyName("rowCount")]
    public int RowCount { get; set; }

    [JsonPropertyName("columnCount")]
    public int ColumnCount { get; set; }

    [JsonPropertyName("columnTitles")]
    public List<string> ColumnTitles { get; set; } = [];

    [JsonPropertyName("columnTypes")]
    public List<string> ColumnTypes { get; set; } = [];

    /// <summary>Cell text by row; at most the read's row limit.</summary>
    [JsonPropertyName("rows")]
    public List<List<string>> Rows { get; set; } = [];

    /// <summary>True when the table had more rows than were kept.</summary>
    [JsonPropertyName("rowsTruncated")]
    public bool RowsTruncated { get; set; }

    /// <summary>What each cell displays (resolved text), when it differs from the stored text; null when not read.</summary>
    [JsonPropertyName("displayedRows")]
    public List<List<string>>? DisplayedRows { get; set; }

    /// <summary>Null when not read, as distinct from no merges.</summary>
    [JsonPropertyName("mergedCells")]
    public List<DdmMergedCell>? MergedCells { get; set; }

    [JsonPropertyName("columnWidthsM")]
    public List<double> ColumnWidthsM { get; set; } = [];

    [JsonPropertyName("rowHeightsM")]
    public List<double> RowHeightsM { get; set; } = [];

    /// <summary>The cells that carry a text format of their own; null when the formats were not read.</summary>
    [JsonPropertyName("ownCellFormats")]
    public List<DdmCellFormat>? OwnCellFormats { get; set; }

    /// <summary>The bill of materials, for a BOM table.</summary>
    [JsonPropertyName("bom")]
    public DdmBom? Bom { get; set; }

    /// <summary>Every cell's text, row by row, from <see cref="Rows"/>.</summary>
    [JsonIgnore]
    public IEnumerable<DdmTableCell> Cells =>
        Rows.SelectMany((row, index) => row.Select((text, column) => new DdmTableCell(index, column, text)));

    /// <summary>The first row's text, or null when the table has no rows.</summary>
    [JsonIgnore]
    public IReadOnlyList<string>? HeaderRowText => Rows.Count > 0 ? Rows[0] : null;
}

/// <summary>One cell of a table: its row, its column and its text.</summary>
public sealed record DdmTableCell(int Row, int Column, string Text);

/// <summary>A table cell's own text format.</summary>
public sealed class DdmCellFormat
{
    [JsonPropertyName("row")]
    public int Row { get; set; }

    [JsonPropertyName("column")]
    public int Column { get; set; }

    [JsonPropertyName("format")]
    public DdmTextFormat Format { get; set; } = new();
}

/// <summary>One column of a bill of materials.</summary>
public sealed class DdmBomColumn
{
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>The custom property the column shows; null for other column kinds.</summary>
    [JsonPropertyName("customProperty")]
    public string? CustomProperty { get; set; }
}

/// <summary>The title block: its cells and where they were read from.</summary>
public sealed class DdmTitleBlock
{
    [JsonPropertyName("source")]
    public string? Source { get; set; }

    [JsonPropertyName("cells")]
    public List<DdmTitleBlockCell> Cells { get; set; } = [];
}

/// <summary>One ledger entry: what was read (or not) about a subject, and why.</summary>
public sealed class DdmReadEntry
{
    [JsonPropertyName("subject")]
    public string Subject { get; set; } = "";

    /// <summary>One of the <see cref="ComReadStatus"/> names, as <see cref="StatusName"/> writes them.</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    /// <summary>The host call the outcome came from.</summary>
    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    [JsonPropertyName("diagnostic")]
    public string? Diagnostic { get; set; }

    /// <summary>The ledger's name for a status: the status name in lower case.</summary>
    public static string StatusName(ComReadStatus status) => status.ToString().ToLowerInvariant();
}

/// <summary>One custom property: the text as typed, what it resolves to, and whether it is linked.</summary>
public sealed class DdmCustomProperty
{
    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("resolved")]
    public string? Resolved { get; set; }

    [JsonPropertyName("linked")]
    public bool? Linked { get; set; }
}

/// <summary>A body a view was drawn from.</summary>
public sealed class DdmViewBody
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("faceCount")]
    public int? FaceCount { get; set; }
}

/// <summary>A model sketch as a view shows it.</summary>
public sealed class DdmViewSketch
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>The component that owns the sketch; null for the view's own model.</summary>
    [JsonPropertyName("component")]
    public string? Component { get; set; }

    /// <summary>Null when not read, as distinct from hidden.</summary>
    [JsonPropertyName("shown")]
    public bool? Shown { get; set; }
}

/// <summary>A section line drawn on a view, in sheet space.</summary>
public sealed class DdmSectionLine
{
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    /// <summary>The line's two end points [x0, y0, x1, y1] in view space.</summary>
    [JsonPropertyName("lineView")]
    public double[]? LineView { get; set; }

    /// <summary>The line's end points in sheet space, in metres.</summary>
    [JsonPropertyName("lineM")]
    public double[]? LineM { get; set; }

    /// <summary>Each segment of a stepped line; null when the line is straight or was not read.</summary>
    [JsonPropertyName("segmentsM")]
    public List<double[]>? SegmentsM { get; set; }

    [JsonPropertyName("arrowsM")]
    public List<double[]>? ArrowsM { get; set; }

    [JsonPropertyName("labelBoxesM")]
    public List<double[]>? LabelBoxesM { get; set; }
}
