using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;

/// <summary>
/// How a bend-radius edit expresses its change: an absolute target radius, or a relative
/// change to the current one. <c>reduceByPercent=10</c> ⇒
/// <c>Relative</c> — exactly 10% smaller, on every bend.
/// </summary>
public enum BendRadiusEditMode
{
    /// <summary>Set the radius to an exact value (<see cref="SheetMetalBendEditSpec.TargetRadiusMeters"/>).</summary>
    Absolute,
    /// <summary>Change the radius by a relative amount (<see cref="SheetMetalBendEditSpec.Relative"/>).</summary>
    Relative,
}

/// <summary>
/// Normalised, default-filled <c>edit_sheet_metal_bends</c> spec — the single editor for
/// ONE or MANY bends at once.
///
/// Two ways to say what the change is — exactly one must resolve:
/// <list type="bullet">
///   <item><b>Absolute</b> — <c>radiusMm</c>: set every targeted bend to that radius.</item>
///   <item><b>Relative</b> — <c>scaleBy</c> / <c>percentDelta</c> / <c>reduceByPercent</c> /
///         <c>increaseByPercent</c> (plus absolute <c>deltaMm</c>), read via
///         <see cref="Serialization.RelativeMagnitudeReader"/>: <c>reduceByPercent=10</c>
///         makes every bend 10% smaller.</item>
/// </list>
/// </summary>
public sealed record SheetMetalBendEditSpec : IComponentScopedSpec
{
    /// <summary>Absolute or relative (see <see cref="BendRadiusEditMode"/>).</summary>
    public BendRadiusEditMode Mode { get; init; } = BendRadiusEditMode.Absolute;

    /// <summary>
    /// Target bend radius in METRES when <see cref="Mode"/> is
    /// <see cref="BendRadiusEditMode.Absolute"/>. Ignored for Relative.
    /// </summary>
    public double TargetRadiusMeters { get; init; }

    /// <summary>
    /// The RELATIVE magnitude when <see cref="Mode"/> is <see cref="BendRadiusEditMode.Relative"/>.
    /// Defaults to <see cref="RelativeMagnitude.None"/> so the record is
    /// total; <see cref="ResolveTargetRadius"/> uses it. Ignored for Absolute.
    /// </summary>
    public RelativeMagnitude Relative { get; init; } = RelativeMagnitude.None;

    /// <summary>
    /// Bend-name filter. <c>null</c> / empty / "all" ⇒ every bend radius.
    /// </summary>
    public string? NameFilter { get; init; }

    /// <summary>
    /// The component these bend radii live on (<c>create_sheet_metal_part</c> returns one).
    /// </summary>
    public string? ComponentPath { get; init; }

    /// <summary>Absolute bend radius in METRES for this edit/creation request.</summary>
    public double ResolveTargetRadius(double currentRadiusMeters) =>
        Mode == BendRadiusEditMode.Absolute
            ? TargetRadiusMeters
            : RelativeMagnitudeMeters.ResolveMeters(Relative, currentRadiusMeters);
}
