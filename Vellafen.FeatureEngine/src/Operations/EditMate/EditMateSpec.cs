using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Operations.AddMate;

namespace Vellafen.FeatureEngine.Operations.EditMate;

/// <summary>
/// Payload for <c>edit_mate</c>. Only the fields that are present are changed.
/// </summary>
public sealed record EditMateSpec
{
    /// <summary>
    /// Name of the mate in the feature tree, exactly as get_tree shows it.
    /// </summary>
    [JsonPropertyName("mateName")] public string MateName { get; init; } = "";

    /// <summary>
    /// New offset in MILLIMETRES. It is converted to metres, which is what
    /// IDistanceMateFeatureData.Distance stores.
    /// </summary>
    [JsonPropertyName("distanceMm")] public double? DistanceMm { get; init; }

    /// <summary>New angle in DEGREES.</summary>
    [JsonPropertyName("angleDeg")] public double? AngleDeg { get; init; }

    /// <summary>
    /// New alignment, in the same terms add_mate takes it.
    /// </summary>
    [JsonPropertyName("alignment")] public MateAlignment? Alignment { get; init; }
}
