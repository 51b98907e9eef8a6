using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Model;

/// <summary>
/// Where to cut a part that nothing else has decided, and what the cut would be cutting.
/// </summary>
/// <remarks>
/// A cut is worth drawing for what it discloses that no exterior view shows: how deep a hole
/// is, how it is stepped or tapped, and the geometry inside the part's envelope.
/// </remarks>
public static class SectionPlaneSolver
{
    /// <remarks>
    /// Weights compare what a cut would disclose, from the index rather than the pixels:
    /// a stepped hole names several diameters and depths, and a tapped bore names a
    /// tap drill size.
    /// </remarks>
    private const double SteppedHoleWeight = 3.0;
    private const double BlindHoleWeight = 3.0;
    private const double TappedHoleWeight = 2.0;
    private const double ThroughHoleWeight = 1.0;
    private const double InternalFeatureWeight = 2.0;

    /// <summary>
    /// The normal exterior cut for a symmetric profile, so the solver and the convention agree.
    /// </summary>
    private const double CentredPlaneBonus = 0.5;
    private const double PerpendicularDotMax = 0.25;
    private const double CentredToleranceMm = 0.05;
    private const double MinimumUsefulScore = 1.0;
    private const int MaxNamedFeatures = 6;

    /// <returns>
    /// <c>null</c> when a cut discloses nothing: the part has no holes and nothing inside its
    /// envelope, so every exterior view already shows the whole of its geometry.
    /// </returns>
    public static SectionPlaneRecommendation Solve(ModelGeometryIndex? index)
    {
        var envelope = index?.Envelope;
        if (envelope is null)
        {
            return null;
        }
        // With no holes and nothing inside the envelope, no exterior view hides anything, so
        // scoring is skipped.
        if (index.Holes.Count == 0 &&
            !index.Features.Any(f => f.InsideEnvelope))
        {
            return null;
        }

        SectionPlaneRecommendation best = null;
        // Starting at zero with a strict comparison keeps the first of equally scored candidates,
        // and a zero-score plane is never chosen.
        var bestScore = 0.0;
        foreach (var axis in GeometryAxis.All)
        {
            foreach (var offset in CandidateOffsets(index, envelope, axis))
            {
                var (score, recommendation) = Score(index, envelope, axis, offset);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = recommendation;
                }
            }
        }
        // Nothing worth cutting: the plate of a bracket, or a member with no internal detail.
        return bestScore >= MinimumUsefulScore ? best : null;
    }

    /// <remarks>
    /// The envelope's centre, plus the position of each hole that runs across the axis and the
    /// centroid of each feature inside the envelope, all measured along the axis.
    /// </remarks>
    private static IEnumerable<double> CandidateOffsets(ModelGeometryIndex index, ExtentsMm envelope, int axis)
    {
        var offsets = new List<double> { envelope.CenterAlong(axis) };
        foreach (var hole in index.Holes)
        {
            var position = hole.Position;
            // Only holes whose axis lies across the cut normal appear in a plane normal to it; a
            // hole with no direction is assumed to qualify.
            if (position is not null && IsPerpendicular(hole.Axis, axis))
            {
                offsets.Add(position.Along(axis));
            }
        }
        foreach (var feature in index.Features)
        {
            if (feature.InsideEnvelope)
            {
                var centroid = feature.Centroid;
                if (centroid is not null)
                {
                    offsets.Add(centroid.Along(axis));
                }
            }
        }
        // Distinct removes exact repeats only; nearby positions are each scored, and a tie keeps
        // the earlier one.
        return offsets.Distinct();
    }

    private static (double Score, SectionPlaneRecommendation Recommendation) Score(
        ModelGeometryIndex index,
        ExtentsMm envelope,
        int axis,
        double offsetMm)
    {
        var score = 0.0;
        var punched = 0;
        var reasons = new List<string>();
        var names = new List<string>();

        foreach (var hole in index.Holes)
        {
            var position = hole.Position;
            if (position is null || !IsPerpendicular(hole.Axis, axis))
            {
                continue;
            }
            // The plane crosses the hole when it lies within one radius of the hole's position,
            // for example a 6 mm hole at 20 mm is hit by planes from 17 to 23 mm.
            if (Math.Abs(position.Along(axis) - offsetMm) <= hole.DiameterMm / 2.0)
            {
                punched++;
                score += HoleWeight(hole);
                var holeName = hole.FeatureName;
                if (!string.IsNullOrEmpty(holeName) && !names.Contains(holeName))
                {
                    names.Add(holeName);
                }
            }
        }
        foreach (var feature in index.Features)
        {
            if (!feature.InsideEnvelope)
            {
                continue;
            }
            var extents = feature.Extents;
            if (extents is null || offsetMm < extents.MinAlong(axis) || offsetMm > extents.MaxAlong(axis))
            {
                continue;
            }
            score += InternalFeatureWeight;
            // Feature names are not checked for empty, unlike hole names, so an unnamed feature
            // can enter the list once.
            if (!names.Contains(feature.Name))
            {
                names.Add(feature.Name);
            }
        }

        var centred = Math.Abs(offsetMm - envelope.CenterAlong(axis)) <= CentredToleranceMm;
        if (centred)
        {
            score += CentredPlaneBonus;
        }

        if (punched > 0)
        {
            reasons.Add($"cuts through {punched} hole(s) whose depth and step cannot be read from an exterior view");
        }
        // Names beyond the hole count can only come from internal features, since each punched
        // hole adds at most one name. Because duplicate or unnamed holes add none, this is a count
        // test rather than an exact one.
        if (names.Count > punched)
        {
            reasons.Add("passes through internal geometry that no exterior view shows");
        }
        if (centred)
        {
            reasons.Add("lies on the part centreline, the conventional cut for this profile");
        }

        var recommendation = new SectionPlaneRecommendation(
            NormalAxis: axis,
            OffsetMm: offsetMm,
            OffsetFromCentreMm: offsetMm - envelope.CenterAlong(axis),
            ExposedHoleCount: punched,
            ExposedFeatures: names.Take(MaxNamedFeatures).ToList(),
            Reason: reasons.Count > 0
                ? $"cut plane normal to {GeometryAxis.Name(axis)} at {GeometryAxis.Name(axis)}={offsetMm:0.##} mm — " +
                  string.Join("; ", reasons)
                : $"cut plane normal to {GeometryAxis.Name(axis)} at {GeometryAxis.Name(axis)}={offsetMm:0.##} mm");
        return (score, recommendation);
    }

    /// <summary>
    /// Stepped outranks blind, which outranks tapped, then plain through; a hole gets one weight,
    /// the first that applies.
    /// </summary>
    private static double HoleWeight(IndexedHole hole) =>
        hole.CounterboreDiameterMm is > 0.0 || hole.CountersinkDiameterMm is > 0.0
            ? SteppedHoleWeight
            : !hole.IsThrough ? BlindHoleWeight : hole.Threaded ? TappedHoleWeight : ThroughHoleWeight;

    /// <summary>
    /// A direction counts as across the axis while its component along it is at most 0.25, roughly
    /// 75 degrees or more from the axis for a unit vector.
    /// </summary>
    private static bool IsPerpendicular(DirectionXyz direction, int axis) =>
        direction is null || Math.Abs(direction.Along(axis)) <= PerpendicularDotMax;
}
