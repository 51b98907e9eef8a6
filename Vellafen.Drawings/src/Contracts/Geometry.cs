using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// A part's geometric-dimensioning-and-tolerancing (GD&amp;T) callout planned before
/// it is written onto the sheet: characteristic, tolerance, datums and material condition.
/// </summary>
public sealed class PlannedGeometricTolerance
{
    [JsonPropertyName("characteristic")]
    public string Characteristic { get; init; } = "";

    /// <summary>
    /// Zone width in millimetres; with DiameterZone set it reads as a diameter, e.g. 0.05 prints as
    /// ⌀0.05.
    /// </summary>
    [JsonPropertyName("toleranceMm")]
    public double ToleranceMm { get; init; }

    /// <summary>True when the tolerance zone is diametral (⌀-prefixed).</summary>
    [JsonPropertyName("diameterZone")]
    public bool DiameterZone { get; init; }

    [JsonPropertyName("materialCondition")]
    public string? MaterialCondition { get; init; }

    /// <summary>
    /// Null means none were planned, which JSON keeps apart from an empty list.
    /// </summary>
    [JsonPropertyName("datums")]
    public List<string>? Datums { get; init; }

    [JsonPropertyName("targetFeature")]
    public string? TargetFeature { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }
}

/// <summary>
/// A surface finish (roughness) callout to stamp on a face.
/// </summary>
public sealed class PlannedSurfaceFinish
{
    [JsonPropertyName("targetFeature")]
    public string? TargetFeature { get; init; }

    /// <summary>
    /// Ra in micrometres, not millimetres like the tolerances, e.g. 1.6 means Ra 1.6 µm.
    /// </summary>
    [JsonPropertyName("roughnessRaMicrometres")]
    public double RoughnessRaMicrometres { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }
}
