using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// How <c>set_hole_diameter</c> and <c>set_sketch_arc_diameter</c> resolve a bore's target size,
/// per circle.
///
/// A batched edit over a whole array cannot answer with ONE diameter, because the batch does not
/// have ONE bore size. The naive reads both fail:
///
///   - as a shared absolute, every circle would be driven to the same size, silently changing
///     bores nobody meant to edit;
///   - as a shared relative ("larger"), every ring would grow by the SAME absolute amount, which is
///     the wrong answer for an array whose rings are not the same size — a 1168 mm and an 1871 mm
///     circle differ by 703 mm, so a blanket <c>+0.5 in</c> is not one change, it is many.
///
/// A relative request therefore resolves against THE CIRCLE BEING EDITED — the same
/// multiplier/offset on each ring's OWN bore.
///
/// <paramref name="Bounds"/> is a plausibility envelope: a current bore is CLAMPED into it.
/// </summary>
public readonly record struct BoreSizeRule(RelativeMagnitude Relative, SizeBounds Bounds)
{
    /// <summary>A fully absolute rule — every circle gets the same diameter.</summary>
    public static readonly BoreSizeRule Absolute = default;

    /// <summary>
    /// True when the rule's value depends on the circle it lands on, so it CANNOT be resolved once
    /// per batch.
    /// </summary>
    public bool ResolvesPerCircle => Relative.IsSpecified || Bounds.IsSpecified;

    /// <summary>
    /// The diameter (metres) to give a circle whose bore is <paramref name="currentDiameterMeters"/>
    /// wide. An unmeasurable bore (not positive — an unread radius) falls back to the absolute size.
    /// </summary>
    public double DiameterMeters(double currentDiameterMeters, double absoluteDiameterMeters)
    {
        // A current diameter of zero or less is taken as unread, and this check comes first so
        // neither clamping nor a relative rule ever works on it.
        if (currentDiameterMeters <= 0d) return absoluteDiameterMeters;
        // Bounds take precedence over a relative rule: when both are specified, the current bore
        // is only clamped and Relative is ignored.
        if (Bounds.IsSpecified) return Bounds.Clamp(currentDiameterMeters);
        // The relative rule is applied to this circle's own bore, so each ring in an array changes
        // by its own amount rather than one shared offset.
        if (Relative.IsSpecified) return RelativeMagnitudeMeters.ResolveMeters(Relative, currentDiameterMeters);
        return absoluteDiameterMeters;
    }

    /// <summary>Radius form of <see cref="DiameterMeters"/>.</summary>
    public double RadiusMeters(double currentRadiusMeters, double absoluteRadiusMeters) =>
        DiameterMeters(currentRadiusMeters * 2d, absoluteRadiusMeters * 2d) / 2d;
}
