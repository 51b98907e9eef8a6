/*
 * Carries the normalised appearance request that Parse builds: colour and transparency in 0–1,
 * each null when not given, plus an optional body and component scope.
 */
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.AppearanceSet;

public sealed class AppearanceSetSpec : IComponentScopedSpec
{
    [JsonPropertyName("rNorm")]
    public double? RNorm { get; init; }

    [JsonPropertyName("gNorm")]
    public double? GNorm { get; init; }

    [JsonPropertyName("bNorm")]
    public double? BNorm { get; init; }

    [JsonPropertyName("transparencyNorm")]
    public double? TransparencyNorm { get; init; }

    /// <summary>
    /// Null rather than empty when no body names were given.
    /// </summary>
    [JsonPropertyName("bodyNames")]
    public IReadOnlyList<string>? BodyNames { get; init; }

    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}
