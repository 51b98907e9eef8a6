/*
 * Maps a view kind to an overall-size role and holds one size tolerance band tagged with that
 * role.
 */
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

public static class OverallSizeRoles
{
    public const string Folded = "overall";
    public const string Flat = "flat_overall";

    /// <summary>
    /// Only kinds that DrawingViewKinds.Is matches as flat_pattern get the flat role; all others
    /// fall back to folded.
    /// </summary>
    public static string Of(string viewKind) =>
        DrawingViewKinds.Is(viewKind, "flat_pattern") ? Flat : Folded;
}

/// <summary>
/// A size gauge's pass band.
/// </summary>
public sealed class OverallSizeTolerance
{
    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    [JsonPropertyName("minMm")]
    public double? MinMm { get; init; }

    [JsonPropertyName("maxMm")]
    public double? MaxMm { get; init; }

    /// <summary>
    /// Unlike the band limits, this is not nullable, so a missing value reads as 0.
    /// </summary>
    [JsonPropertyName("upToMm")]
    public double UpToMm { get; init; }

    [JsonPropertyName("role")]
    public string Role { get; init; } = OverallSizeRoles.Folded;
}
