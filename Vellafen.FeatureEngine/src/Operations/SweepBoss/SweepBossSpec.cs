/*
 * Carries one create_sweep request from the normalizer to the executor. A null sketch name leaves
 * that role to automatic assignment, and the thickness is held in metres.
 */
using Vellafen.FeatureEngine.Contracts;
using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.SweepBoss;

public sealed class SweepBossSpec : IComponentScopedSpec
{
    [JsonPropertyName("profileSketchName")]
    public string? ProfileSketchName { get; init; }

    [JsonPropertyName("pathSketchName")]
    public string? PathSketchName { get; init; }

    [JsonPropertyName("thinFeature")]
    public bool ThinFeature { get; init; } = false;

    /// <summary>
    /// The executor uses this value only when ThinFeature is true.
    /// </summary>
    [JsonPropertyName("wallThicknessMeters")]
    public double WallThicknessMeters { get; init; } = 0.0;

    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }

    [JsonPropertyName("merge")]
    public bool Merge { get; init; } = true;
}
