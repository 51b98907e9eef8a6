using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Which holes a sheet already reports in its own callouts, by the feature each holds — so a table
/// repeats nothing the side views say.
/// </summary>
/// <remarks>
/// Diameters alone are the wrong key, twice. A sheet metal part's flange holes typically share
/// their size with nothing a hole table reports yet — a handful of drillings on their own — and
/// holding every model dimension of that size off the table removed the very holes the table
/// exists to report: three views over twenty-three drillings ran no callouts at all and left the
/// table six short. And a design element drawn at a drilling's size names no hole of the part:
/// such a dimension held back half of a plate's fifty-one holes, because a part that removes no
/// material wears the diameter of its drillings.
///
/// So a dimension counts as a callout of a hole only where its value reads that hole's diameter
/// into that hole's own feature. The index states which feature a hole is a distinct opening of —
/// footprint, not through-extent — so a dimension the index
/// owns under the same name as a <i>blind</i> hole covers one opening of the two the table
/// reports, exactly as the hole above the line covers its own: under
/// that feature is where a bore stepped through it at the same diameter is recognized as a
/// counterbore, and held off the table as part of a hole that is already there.
/// </remarks>
public static class HoleSizesCalledOut
{
    /// <summary>
    /// The names the sheet's model dimensions hold, for the diameters the table would otherwise
    /// repeat in it.
    /// </summary>
    public static IReadOnlySet<string> ModelDimensionsOf(
        IReadOnlyList<HoleCalloutTarget> targets, ModelGeometryIndex? geometry)
    {
        // With no index there is no feature to tie a dimension to, so nothing is held back and the
        // set is empty. Only targets with CalledOut set contribute. Names are compared ordinally,
        // so a name counted under two targets appears once.
        return (geometry is not null
            ? targets
                .Where(target => target.CalledOut)
                .SelectMany(target => FeaturesHolding(target, geometry)
                    .Where(feature => !HasABossOfTheSize(feature, target.DiameterMm, geometry))
                    .SelectMany(feature => feature.Dimensions)
                    .Where(dimension => ViewCircularEdgeSelector.SameDiameter(
                        dimension.ValueMm, target.DiameterMm))
                    .Select(dimension => dimension.Name))
                .ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal)).ToReadOnlySet();
    }

    /// <summary>
    /// The indexed features of the bores this callout places — one per feature, so two columns
    /// bored by sketches of the same name still count once.
    /// </summary>
    /// <remarks>
    /// The bores this list is a subset of are not pinned together: they meet on one line, and whether
    /// one sits *concentric* with another — the condition Case B's callout is asked under — is a
    /// question over the two <i>positions</i>, not over the line, so it stays with the geometry that
    /// can measure it (<see cref="BoreAxes"/>).
    /// </remarks>
    private static IEnumerable<IndexedFeature> FeaturesHolding(
        HoleCalloutTarget target, ModelGeometryIndex geometry)
    {
        // Only holes with a non-empty feature name, a matching diameter, a readable axis and a
        // target axis on the same line qualify. A null axis on either side never counts as a
        // match.
        var holding = geometry.Holes
            .Where(hole => hole.FeatureName is { Length: > 0 } name
                // The hole's own measured size — not its cylinder's, which is merely the largest
                // circle it was found by; the two coincide on a plain bore and differ exactly on
                // one wearing beads at its lips.
                && ViewCircularEdgeSelector.SameDiameter(hole.DiameterMm, target.DiameterMm)
                && HoleAxes.Of(hole.Axis) is { } axis
                // A callout's opposite is no different place to put it — one hole, two strings
                // (certainty-ladder-workflow.md Tier 6).
                && target.Axis is { } targetAxis
                && axis.Parallel(targetAxis))
            .Select(hole => hole.FeatureName)
            .ToHashSet(StringComparer.Ordinal);
        // Matching is by feature name, so every indexed feature that shares the name is returned.
        return geometry.Features.Where(feature => holding.Contains(feature.Name));
    }

    /// <summary>
    /// Whether a feature carries a cylindrical boss of the diameter asked — the boss its model
    /// dimension reads across. A part model diametral reads the
    /// bore <i>and</i> the rim built on more often than it reads the bore alone: with the rim among
    /// its holes, a plate's every recess of 40 mm what the part's dimensions say, and with it
    /// absent every one of fifty-two, the table lost its three largest. The properties still
    /// discriminate holding a dimension of the bore's size from designing the part around it — a
    /// drawn element can be any circle at all, never two small integers.
    /// </summary>
    private static bool HasABossOfTheSize(
        IndexedFeature feature, double diameterMm, ModelGeometryIndex geometry) =>
        geometry.Cylinders.Any(cylinder => cylinder.IsBore != true
            && string.Equals(cylinder.OwningFeature, feature.Name, StringComparison.Ordinal)
            && ViewCircularEdgeSelector.SameDiameter(cylinder.RadiusMm * 2.0, diameterMm));
}
