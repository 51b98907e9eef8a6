using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Qa;

/// <summary>A drawing review's subject: the model it shows and the expectations the caller documented.</summary>
public sealed class DrawingReviewSubjectFacts
{
    /// <summary>The layout source the review was told to use: part/assembly/drawing path.</summary>
    [JsonPropertyName("file")] public string File { get; init; }
    /// <summary>"part", "assembly" or "drawing".</summary>
    [JsonPropertyName("docType")] public string DocType { get; init; }
    /// <summary>
    /// Subject properties without a default deserialize to null or zero when missing from the JSON;
    /// only Expects defaults to an empty list.
    /// </summary>
    [JsonPropertyName("material")] public string Material { get; init; }
    /// <summary>
    /// Held as a raw array; its length and axis order are not checked here.
    /// </summary>
    [JsonPropertyName("boundingBoxMm")] public double[] BoundingBoxMm { get; init; }
    [JsonPropertyName("linearUnit")] public string LinearUnit { get; init; }
    [JsonPropertyName("isSheetMetal")] public bool IsSheetMetal { get; init; }
    [JsonPropertyName("hasFlatPattern")] public bool HasFlatPattern { get; init; }
    [JsonPropertyName("hasInternalFeatures")] public bool HasInternalFeatures { get; init; }
    [JsonPropertyName("featureCount")] public int FeatureCount { get; init; }
    /// <summary>Heuristic part type guess the QA layer derives for review context.</summary>
    [JsonPropertyName("partTypeGuess")] public string PartTypeGuess { get; init; }
    /// <summary>
    /// Null when the mass is not known, rather than zero.
    /// </summary>
    [JsonPropertyName("massKg")] public double? MassKg { get; init; }
    /// <summary>
    /// Null when the JSON carries no candidates object.
    /// </summary>
    [JsonPropertyName("candidates")] public DrawingReviewModelCandidateFacts Candidates { get; init; }
    [JsonPropertyName("geometry")] public string Geometry { get; init; }
    [JsonPropertyName("expects")] public List<DrawingReviewModelExpectationFacts> Expects { get; init; } = new();
}

/// <summary>Annotation counts measured from the model itself: its dimensions, those marked for
/// the drawing, hole callouts, toleranced dimensions, geometric tolerances, datums and surface
/// finishes.</summary>
public sealed class DrawingReviewModelCandidateFacts
{
    /// <summary>
    /// Every count defaults to zero when absent, so a missing count cannot be told apart from a
    /// measured zero.
    /// </summary>
    [JsonPropertyName("modelDimensions")] public int ModelDimensions { get; init; }
    [JsonPropertyName("markedForDrawing")] public int MarkedForDrawing { get; init; }
    [JsonPropertyName("holeCallouts")] public int HoleCallouts { get; init; }
    [JsonPropertyName("toleranced")] public int Toleranced { get; init; }
    [JsonPropertyName("geometricTolerances")] public int GeometricTolerances { get; init; }
    [JsonPropertyName("datums")] public int Datums { get; init; }
    [JsonPropertyName("surfaceFinishes")] public int SurfaceFinishes { get; init; }
}

/// <summary>One thing the drawing review must confirm.</summary>
public sealed class DrawingReviewModelExpectationFacts
{
    /// <summary>
    /// Defaults to an empty string, not null, when absent.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";

    /// <summary>The drafting fact the standard requires.</summary>
    [JsonPropertyName("requirement")] public string Requirement { get; init; } = "";

    /// <summary>How many instances have to be present, when a count was stated.</summary>
    [JsonPropertyName("count")] public int Count { get; init; }
}
