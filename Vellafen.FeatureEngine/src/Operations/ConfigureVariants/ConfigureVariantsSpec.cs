using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.ConfigureVariants;

/// <summary>
/// INTERNAL contract between the <see cref="ConfigureVariantsInputNormalizer"/> (Layer 0)
/// and the configuration-family builder.
///
/// <para>The normalizer performs the <c>mm → m</c> conversion (the single conversion site).</para>
/// </summary>
public sealed record ConfigureVariantsSpec : IComponentScopedSpec
{
    /// <summary>
    /// Driving dimension name as presented (e.g. <c>"D1@Sketch1"</c>).
    /// </summary>
    public required string DimensionName { get; init; }

    /// <summary>One entry per configuration; <see cref="ConfigVariant.ValueMeters"/> is in metres.</summary>
    public required IReadOnlyList<ConfigVariant> Variants { get; init; }

    /// <summary>
    /// When true, the pre-existing configurations are to be replaced by the requested variants.
    /// When false (the default) the existing configurations are kept and the variants are added
    /// alongside them.
    /// </summary>
    public bool ReplaceExisting { get; init; }

    /// <summary>
    /// When set, the feature whose scope the driving dimension is looked up in. Unset, the
    /// document-wide lookup stands.
    /// </summary>
    public string? FeatureScope { get; init; }

    /// <summary>
    /// Per-component address of the model the variants are built on. <c>null</c> = no
    /// per-component address.
    /// </summary>
    public string? ComponentPath { get; init; }
}

/// <summary>
/// One named configuration with its driving-dimension value in <b>metres</b> — the core
/// unit. The normalizer performs the mm→m conversion at the dispatch boundary; nothing below
/// the normalizer converts.
/// </summary>
public sealed record ConfigVariant
{
    /// <summary>
    /// Configuration name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>Driving-dimension value in metres.</summary>
    public double ValueMeters { get; init; }
}
