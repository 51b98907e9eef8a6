/*
 * Data contracts for the extracted content of a drawing: sheets, views, units, title block,
 * tables, placements, text styles and diagnostics, each mapped to a camelCase JSON name.
 * DrawingStructure is the root and holds DrawingUnits and a list of DrawingViewInfo. Lists and
 * dictionaries start empty, and strings start empty or as "unknown". Optional scalars stay
 * nullable, so an absent value can be told apart from zero or false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

public sealed class DrawingStructure
{
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("sheets")] public List<DrawingSheetInfo> Sheets { get; set; } = new();
    [JsonPropertyName("views")] public List<DrawingViewInfo> Views { get; set; } = new();
    [JsonPropertyName("units")] public DrawingUnits? Units { get; set; }
    [JsonPropertyName("projectionGuess")] public string? ProjectionGuess { get; set; }
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = new();
    /// <summary>
    /// Keyed by a string per view. It is separate from each DrawingViewInfo.DimensionCount, and
    /// nothing here keeps the two in step.
    /// </summary>
    [JsonPropertyName("dimensionCountByView")] public Dictionary<string, int> DimensionCountByView { get; set; } = new();
    [JsonPropertyName("titleBlock")] public Dictionary<string, string> TitleBlock { get; set; } = new();
    [JsonPropertyName("linkedTitleBlockFields")] public List<string> LinkedTitleBlockFields { get; set; } = new();
    [JsonPropertyName("tables")] public List<DrawingTableInfo> Tables { get; set; } = new();
    [JsonPropertyName("notePlacements")] public List<AnnotationPlacement> NotePlacements { get; set; } = new();
    [JsonPropertyName("dimensionPlacements")] public List<DimensionPlacement> DimensionPlacements { get; set; } = new();
    [JsonPropertyName("textStyles")] public List<TextStyleObservation> TextStyles { get; set; } = new();
    [JsonPropertyName("diagnostics")] public List<string> Diagnostics { get; set; } = new();
}

public sealed class DrawingUnits
{
    [JsonPropertyName("linearUnit")] public string? LinearUnit { get; set; }
    /// <summary>
    /// Nullable, so a missing precision differs from an explicit zero decimals.
    /// </summary>
    [JsonPropertyName("linearDecimals")] public int? LinearDecimals { get; set; }
    [JsonPropertyName("angularDecimals")] public int? AngularDecimals { get; set; }
    [JsonPropertyName("unitSystem")] public string? UnitSystem { get; set; }
}

public sealed class DrawingViewInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Type holds a text form defaulting to "unknown", while TypeRaw keeps the integer as given.
    /// These classes do not convert between the two.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "unknown";
    [JsonPropertyName("typeRaw")] public int TypeRaw { get; set; }
    [JsonPropertyName("scale")] public double? Scale { get; set; }
    [JsonPropertyName("refModel")] public string? RefModel { get; set; }
    [JsonPropertyName("orientationName")] public string? OrientationName { get; set; }
    [JsonPropertyName("referencedConfiguration")] public string? ReferencedConfiguration { get; set; }
    [JsonPropertyName("useSheetScale")] public bool? UseSheetScale { get; set; }
    /// <summary>
    /// Position, Outline, SectionLine and DetailCenter are raw number arrays whose length is not
    /// enforced here. Each is null when absent from the JSON.
    /// </summary>
    [JsonPropertyName("position")] public double[]? Position { get; set; }
    [JsonPropertyName("outline")] public double[]? Outline { get; set; }
    [JsonPropertyName("displayMode")] public string? DisplayMode { get; set; }
    [JsonPropertyName("edgesInShadedMode")] public bool? EdgesInShadedMode { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
    /// <summary>
    /// Like UseSheetScale and EdgesInShadedMode, this flag is nullable, so an unset value stays
    /// distinct from false.
    /// </summary>
    [JsonPropertyName("usesParentScale")] public bool? UsesParentScale { get; set; }
    [JsonPropertyName("sectionLine")] public double[]? SectionLine { get; set; }
    [JsonPropertyName("sectionLabels")] public List<string> SectionLabels { get; set; } = new();
    [JsonPropertyName("detailCenter")] public double[]? DetailCenter { get; set; }
    [JsonPropertyName("detailLabels")] public List<string> DetailLabels { get; set; } = new();
    [JsonPropertyName("dimensionCount")] public int DimensionCount { get; set; }
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = new();
    [JsonPropertyName("dimensionTexts")] public List<string> DimensionTexts { get; set; } = new();
    [JsonPropertyName("annotationCountByType")] public Dictionary<string, int> AnnotationCountByType { get; set; } = new();
}
