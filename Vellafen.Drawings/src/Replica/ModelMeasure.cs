using System.Text.Json.Serialization;

using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// What a captured model weighs and spans: its configuration, mass, volume and extent.
///
/// <para>A replica measures the model it was written against before it trusts that
/// model: the same configuration, the same mass, the same extent. Two models that
/// differ in those answer the same question differently, so the replica's values
/// would be nobody's numbers.</para>
///
/// <para>The extent holds three spans, one per axis.</para>
/// </summary>
public sealed record ModelMeasure
{
    /// <summary>
    /// The share of two values' magnitude by which measurements are the same model.
    /// </summary>
    public const double SameModelRelativeTolerance = 1e-3;

    /// <summary>An extent has three spans.</summary>
    private const int ExtentAxes = 3;

    private const string AxisSeparator = " x ";

    /// <summary>The configuration the model was measured in.</summary>
    [JsonPropertyName("configuration")]
    public required string Configuration { get; init; }

    [JsonPropertyName("massKg")]
    public required double MassKg { get; init; }

    [JsonPropertyName("volumeM3")]
    public required double VolumeM3 { get; init; }

    [JsonPropertyName("extentMm")]
    public required double[] ExtentMm { get; init; }

    /// <summary>The measurement — or <c>null</c> when a reading does not hold one.</summary>
    public static ModelMeasure? Of(string? configuration, double? massKg, double? volumeM3, double[]? extentMm)
    {
        // Every reading must be present and positive, with exactly three extent spans; any gap
        // yields null rather than a partial measure.
        if (configuration is { Length: > 0 } actual
            && massKg is > 0 and var mass
            && volumeM3 is > 0 and var volume
            && extentMm is { Length: ExtentAxes })
        {
            return new ModelMeasure
            {
                Configuration = actual,
                MassKg = mass,
                VolumeM3 = volume,
                ExtentMm = extentMm,
            };
        }
        return null;
    }

    /// <summary>
    /// Why this model is not <paramref name="other"/>, as the sentence a diagnostic carries
    /// — <c>null</c> when the two are the same model within
    /// <see cref="SameModelRelativeTolerance"/>.
    /// </summary>
    public string? Differs(ModelMeasure other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // Configuration is checked first because mass, volume and extent from another
        // configuration would give a misleading mismatch.
        if (!ConfigurationNames.Same(Configuration, other.Configuration))
        {
            return $"it is in configuration '{other.Configuration}' and the reference's model was measured in " +
                $"'{Configuration}', so the two cannot be compared — activate '{Configuration}' to replicate it";
        }

        if (!Close(MassKg, other.MassKg))
        {
            return $"its mass is {other.MassKg:G6} kg where the reference's model weighs {MassKg:G6} kg";
        }

        if (!Close(VolumeM3, other.VolumeM3))
        {
            return $"its volume is {other.VolumeM3:G6} m³ where the reference's model has {VolumeM3:G6} m³";
        }

        if (!SameExtent(other))
        {
            return $"it spans {Extent(other)} mm where the reference's model spans {Extent(this)} mm";
        }

        return null;
    }

    /// <summary>
    /// Extents compare axis by axis in order, so the same spans listed in another axis order count
    /// as different.
    /// </summary>
    private bool SameExtent(ModelMeasure other)
        => ExtentMm.Length == other.ExtentMm.Length
            && ExtentMm.Zip(other.ExtentMm).All(axis => Close(axis.First, axis.Second));

    /// <summary>
    /// Tolerance scales with the larger magnitude: 10.0 and 10.009 match (0.009 ≤ 0.01), 10.0 and
    /// 10.02 do not. Two zeros match since 0 ≤ 0.
    /// </summary>
    private static bool Close(double left, double right)
        => Math.Abs(left - right) <= SameModelRelativeTolerance * Math.Max(Math.Abs(left), Math.Abs(right));

    /// <summary>
    /// Formats spans as e.g. "120 x 40 x 8" for the diagnostic sentence.
    /// </summary>
    private static string Extent(ModelMeasure measure)
        => string.Join(AxisSeparator, measure.ExtentMm.Select(axis => $"{axis:G6}"));
}
