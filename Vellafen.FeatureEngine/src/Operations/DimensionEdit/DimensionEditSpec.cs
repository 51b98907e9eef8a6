using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.DimensionEdit;

/// <summary>
/// Which linear quantity <see cref="DimensionEditSpec.ValueMeters"/> targets.
/// </summary>
public enum DimensionTargetKind
{
    /// <c>valueMm</c>: the dimension's own value.
    DimensionValue,

    /// <c>radiusMm</c>: a radius.
    Radius,

    /// <c>diameterMm</c>: a diameter.
    Diameter,
}

/// <summary>
/// Only one of absolute linear, absolute angular, scale or a single delta is set, as enforced by
/// the normalizer.
/// </summary>
public sealed class DimensionEditSpec : IComponentScopedSpec, IFeatureTargetedSpec
{
    [JsonPropertyName("dimensionName")]
    public string DimensionName { get; init; } = "";   // e.g. "D19@Sketch10"

    // Linear target in metres.
    [JsonPropertyName("valueMeters")]
    public double ValueMeters { get; init; } = 0.0;

    /// <summary>Which linear quantity <see cref="ValueMeters"/> targets: the dimension's own value,
    /// a radius or a diameter.</summary>
    [JsonPropertyName("targetKind")]
    public DimensionTargetKind TargetKind { get; init; }

    /// <summary>
    /// New angle (degrees) for an angular edit.
    /// </summary>
    [JsonPropertyName("valueDegrees")]
    public double? ValueDegrees { get; init; }

    /// <summary>
    /// Optional feature scope, usually the parent sketch ("Sketch25"). It disambiguates a generic
    /// dimension name such as "D1" that exists in multiple sketches.
    /// </summary>
    [JsonPropertyName("featureScope")]
    public string? FeatureScope { get; init; }

    /// <summary>
    /// Targeting falls back to the full dimension name, such as "D1@Sketch1", when no scope is
    /// given.
    /// </summary>
    string? IFeatureTargetedSpec.TargetFeatureName =>
        string.IsNullOrWhiteSpace(FeatureScope) ? DimensionName : FeatureScope;

    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }

    [JsonPropertyName("configuration")]
    public string? Configuration { get; init; }

    // Relative / delta intent: the edit SCALES or INCREMENTS the dimension's live value rather
    // than setting an absolute one.
    [JsonPropertyName("scaleFactor")]
    public double? ScaleFactor { get; init; }

    /// <summary>
    /// This value is already in metres; the normalizer converted it from deltaMm.
    /// </summary>
    [JsonPropertyName("deltaMeters")]
    public double? DeltaMeters { get; init; }

    /// <summary>
    /// Degrees, within ±360, and never set together with ScaleFactor or DeltaMeters.
    /// </summary>
    [JsonPropertyName("deltaDegrees")]
    public double? DeltaDegrees { get; init; }

    /// <summary>True when the request carried a relative magnitude (scale or delta, length OR
    /// angle).</summary>
    [JsonIgnore]
    public bool IsRelative => ScaleFactor is not null || DeltaMeters is not null || DeltaDegrees is not null;

    /// <summary>True when the relative magnitude applies to the LINEAR dimension value.</summary>
    [JsonIgnore]
    public bool HasLinearRelative => ScaleFactor is not null || DeltaMeters is not null;

    /// <summary>True when the relative magnitude applies to the ANGULAR dimension value.</summary>
    [JsonIgnore]
    public bool HasAngularRelative => ScaleFactor is not null || DeltaDegrees is not null;

    /// <summary>Applies the relative linear magnitude to the LIVE current value (metres): multiply
    /// by <c>scaleBy</c> or add <c>deltaMm</c> (already converted to metres at parse). Only call
    /// when <see cref="HasLinearRelative"/>.</summary>
    public double ResolveRelativeLinearMeters(double currentMeters)
        => ScaleFactor is { } k ? currentMeters * k
         : DeltaMeters is { } dm ? currentMeters + dm
         : currentMeters;

    /// <summary>Applies the relative angular magnitude to the LIVE current value (degrees).
    /// Only call when <see cref="HasAngularRelative"/>.</summary>
    public double ResolveRelativeAngularDegrees(double currentDegrees)
        => ScaleFactor is { } k ? currentDegrees * k
         : DeltaDegrees is { } dd ? currentDegrees + dd
         : currentDegrees;
}
