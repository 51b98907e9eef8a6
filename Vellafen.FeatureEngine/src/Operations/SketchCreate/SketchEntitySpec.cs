/*
 * Holds one sketch entity's parameters as a flat JSON-bound record, with geometric, text, spline
 * and corner-treatment values sharing one shape. System.Text.Json builds the record and then sets
 * only the properties present in the JSON, so each absent property keeps its initializer or its
 * type default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>
/// Properties are init-only, so an instance can't be changed after it is deserialized or built with
/// an object initializer; a changed copy needs a with-expression.
/// </summary>
public sealed record SketchEntitySpec
{
    /// <summary>
    /// Each attribute fixes the JSON name, so the mapping holds whatever naming policy the
    /// serializer options set.
    /// </summary>
    [JsonPropertyName("kind")]
    public SketchEntityKind Kind { get; init; }
    [JsonPropertyName("x1")]
    public double X1 { get; init; }
    [JsonPropertyName("y1")]
    public double Y1 { get; init; }
    [JsonPropertyName("x2")]
    public double X2 { get; init; }
    [JsonPropertyName("y2")]
    public double Y2 { get; init; }
    [JsonPropertyName("x3")]
    public double X3 { get; init; }
    [JsonPropertyName("y3")]
    public double Y3 { get; init; }
    [JsonPropertyName("x4")]
    public double X4 { get; init; }
    [JsonPropertyName("y4")]
    public double Y4 { get; init; }
    [JsonPropertyName("radius")]
    public double Radius { get; init; }
    [JsonPropertyName("direction")]
    public int Direction { get; init; } = 1;
    [JsonPropertyName("cornerRadius")]
    public double CornerRadius { get; init; }
    [JsonPropertyName("width")]
    public double Width { get; init; }
    [JsonPropertyName("numSides")]
    public int NumSides { get; init; }
    /// <summary>
    /// This flag, LockStart, LockEnd and SimulateNaturalEnds start true unless the JSON sets them
    /// false, while the other bools start false.
    /// </summary>
    [JsonPropertyName("inscribed")]
    public bool Inscribed { get; init; } = true;
    [JsonPropertyName("rho")]
    public double Rho { get; init; }
    [JsonPropertyName("startAngleDeg")]
    public double StartAngleDeg { get; init; }
    [JsonPropertyName("endAngleDeg")]
    public double EndAngleDeg { get; init; }
    [JsonPropertyName("xExpression")]
    public string XExpression { get; init; }
    [JsonPropertyName("yExpression")]
    public string YExpression { get; init; }
    [JsonPropertyName("zExpression")]
    public string ZExpression { get; init; }
    [JsonPropertyName("rangeStart")]
    public string RangeStart { get; init; }
    [JsonPropertyName("rangeEnd")]
    public string RangeEnd { get; init; }
    [JsonPropertyName("isAngleRange")]
    public bool IsAngleRange { get; init; }
    [JsonPropertyName("rotationAngleDeg")]
    public double RotationAngleDeg { get; init; }
    [JsonPropertyName("xOffset")]
    public double XOffset { get; init; }
    [JsonPropertyName("yOffset")]
    public double YOffset { get; init; }
    [JsonPropertyName("lockStart")]
    public bool LockStart { get; init; } = true;
    [JsonPropertyName("lockEnd")]
    public bool LockEnd { get; init; } = true;
    [JsonPropertyName("text")]
    public string Text { get; init; }
    [JsonPropertyName("charHeight")]
    public double CharHeight { get; init; }
    [JsonPropertyName("alignment")]
    public int Alignment { get; init; }
    /// <summary>
    /// Both spacing integers start at 100 when omitted, so after deserialization a missing value
    /// looks the same as an explicit 100.
    /// </summary>
    [JsonPropertyName("widthFactor")]
    public int WidthFactor { get; init; } = 100;
    [JsonPropertyName("spaceBetweenChars")]
    public int SpaceBetweenChars { get; init; } = 100;
    /// <summary>
    /// Inner arrays are taken as given, with no length check here, and the list is null when
    /// "splinePoints" is absent.
    /// </summary>
    [JsonPropertyName("splinePoints")]
    public IReadOnlyList<double[]>? SplinePoints { get; init; }
    [JsonPropertyName("simulateNaturalEnds")]
    public bool SimulateNaturalEnds { get; init; } = true;
    [JsonPropertyName("filletRadius")]
    public double FilletRadius { get; init; }
    [JsonPropertyName("chamferDistance")]
    public double ChamferDistance { get; init; }
    [JsonPropertyName("chamferDistance2")]
    public double ChamferDistance2 { get; init; }
    [JsonPropertyName("chamferAngleDeg")]
    public double ChamferAngleDeg { get; init; }
    [JsonPropertyName("vertexX")]
    public double VertexX { get; init; }
    [JsonPropertyName("vertexY")]
    public double VertexY { get; init; }
    [JsonPropertyName("tangentToPrevious")]
    public bool TangentToPrevious { get; init; }
    [JsonPropertyName("constructionGeometry")]
    public bool ConstructionGeometry { get; init; }
}
