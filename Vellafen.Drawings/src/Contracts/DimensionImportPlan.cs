using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// A drawing strategy's import recipe: which views to dimension and how to decide duplicates.
/// </summary>
public sealed record DimensionImportPlan
{
    /// <summary>
    /// Order matters: ParenthesesOn takes the first view of the matching kind that sets
    /// MarkAsReference, so an earlier view's setting wins.
    /// </summary>
    [JsonPropertyName("views")]
    public List<ViewDimensionTarget> Views { get; init; } = new();

    /// <summary>
    /// Defaults to true, so a payload that leaves out this key still removes duplicates.
    /// </summary>
    [JsonPropertyName("eliminateDuplicates")]
    public bool EliminateDuplicates { get; init; } = true;

    /// <summary>
    /// Null means the plan sets no cap on imported dimensions.
    /// </summary>
    [JsonPropertyName("maxImportedDimensions")]
    public int? MaxImportedDimensions { get; init; }

    [JsonPropertyName("includeHoleCallouts")]
    public bool IncludeHoleCallouts { get; init; }

    /// <summary>
    /// SOLIDWORKS' referenced-dimension habit for a view kind.
    /// </summary>
    public bool? ParenthesesOn(bool flatPattern) =>
        Views.Where(view => DrawingViewKinds.Is(view.Kind, "flat_pattern") == flatPattern)
            .Select(view => view.MarkAsReference)
            .FirstOrDefault(habit => habit.HasValue);

    /// <summary>
    /// Has a public setter, unlike the init-only recipe fields, so it can still be appended to
    /// after the plan is built.
    /// </summary>
    [JsonPropertyName("policyNotes")]
    public List<string> PolicyNotes { get; set; } = new();

    /// <summary>
    /// The part's axis-aligned bounding box size in document units.
    /// </summary>
    [JsonPropertyName("modelExtentsDocUnits")]
    public double[]? ModelExtentsDocUnits { get; set; }

    /// <summary>
    /// The box's size in MILLIMETRES.
    /// </summary>
    [JsonPropertyName("modelExtentsMm")]
    public double[]? ModelExtentsMm { get; set; }

    /// <summary>
    /// The part is rotationally symmetric about its length axis.
    /// </summary>
    [JsonPropertyName("rotationalEnvelope")]
    public bool RotationalEnvelope { get; set; }

    /// <summary>
    /// Hole diameters, as they live in the model (document units).
    /// </summary>
    [JsonPropertyName("holeDiametersDocUnits")]
    public double[]? HoleDiametersDocUnits { get; set; }

    /// <summary>
    /// The turned diameters, in MILLIMETRES.
    /// </summary>
    [JsonPropertyName("turnedDiametersMm")]
    public double[]? TurnedDiametersMm { get; set; }

    /// <summary>
    /// Null when no turning axis is recorded for the part.
    /// </summary>
    [JsonPropertyName("turningAxis")]
    public int? TurningAxis { get; set; }

    [JsonPropertyName("companyMarksModelDimensions")]
    public bool? CompanyMarksModelDimensions { get; set; }

    /// <summary>
    /// The dimension count the compiler wrote into this sheet before any host import touched it.
    /// </summary>
    [JsonPropertyName("expectedDimensionCount")]
    public int? ExpectedDimensionCount { get; set; }

    [JsonPropertyName("includeCosmeticThreads")]
    public bool IncludeCosmeticThreads { get; init; }

    [JsonPropertyName("includeHoleWizardLocations")]
    public bool IncludeHoleWizardLocations { get; init; }

    /// <summary>
    /// This and the next three annotation switches default to true when absent from JSON, while
    /// threads and Hole Wizard locations default to false.
    /// </summary>
    [JsonPropertyName("includeTolerancedDimensions")]
    public bool IncludeTolerancedDimensions { get; init; } = true;

    [JsonPropertyName("includeGeometricTolerances")]
    public bool IncludeGeometricTolerances { get; init; } = true;

    [JsonPropertyName("includeDatums")]
    public bool IncludeDatums { get; init; } = true;

    [JsonPropertyName("includeSurfaceFinishSymbols")]
    public bool IncludeSurfaceFinishSymbols { get; init; } = true;

    /// <summary>
    /// Starts as an empty list, so a missing key never reads as null.
    /// </summary>
    [JsonPropertyName("emphasisedFeatures")]
    public List<string> EmphasisedFeatures { get; init; } = [];

    [JsonPropertyName("omittedFeatures")]
    public List<string> OmittedFeatures { get; init; } = [];

    /// <summary>
    /// When null this key is left out of the JSON rather than written as null; the three properties
    /// below behave the same way.
    /// </summary>
    [JsonPropertyName("sheetThicknessMm")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SheetThicknessMm { get; set; }

    [JsonPropertyName("overallTolerances")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<OverallSizeTolerance>? OverallTolerances { get; set; }

    [JsonPropertyName("holeCalloutPlacements")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<HoleCalloutPlacement>? HoleCalloutPlacements { get; set; }

    [JsonPropertyName("sheetMetal")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SheetMetalDimensioning? SheetMetal { get; set; }
}
