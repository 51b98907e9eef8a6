using System;
using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One classified hole: a cylindrical bore wall plus the verdicts the evidence supports.
/// Every verdict that cannot be grounded from geometry stays null.
/// </summary>
/// <param name="ComponentName">Owning component.</param>
/// <param name="DiameterMm">Full hole diameter in millimetres.</param>
/// <param name="NearestStandardMm">The nearest standard size reported by the supplied lookup.</param>
/// <param name="Axis">The hole's axis line.</param>
/// <param name="ThroughHole">
/// False when the far end is capped; true when the far end is not capped and the wall has at least
/// two circular rims; otherwise a single rim reads false and anything else stays null. Never guessed.
/// </param>
/// <param name="Unfilled">True when no convex wall of another component coaxially occupies the bore.</param>
/// <param name="OccupiedBy">The coaxial occupant's component name when a part is present, else null.</param>
/// <param name="SeedMm">One point on the bore wall (millimetres).</param>
public sealed record HoleFinding(
    string ComponentName,
    double DiameterMm,
    double NearestStandardMm,
    AxisLine Axis,
    bool? ThroughHole,
    bool Unfilled,
    string? OccupiedBy,
    double[] SeedMm,
    string FacePid,
    string Concavity,
    string OwningFeatureName = null,
    double DepthMm = 0,
    int CoaxialGroupId = 0);

/// <summary>Geometrically grounded thresholds for <see cref="HoleClassifier"/>.</summary>
public sealed record HoleClassifierOptions
{
    /// <summary>
    /// A smaller inner cylinder is a fillet/round remnant, not a hole.
    /// </summary>
    public double MinHoleRadiusMm { get; init; } = 0.5;

    /// <summary>
    /// A larger inner cylinder is a revolved profile or shell face, not a hole.
    /// </summary>
    public double MaxHoleRadiusMm { get; init; } = 30.0;

    /// <summary>
    /// A face-tag whose bounding radius reaches this and whose points read inner is a whole-body
    /// face, not a drilled hole.
    /// </summary>
    public double FaceTagBoreRadiusCutoffMm { get; init; } = 10.0;

    /// <summary>
    /// Axis colinearity tolerance: two cylinder axes coincide when the separation perpendicular
    /// to the first axis direction is at or below this.
    /// </summary>
    public double CoaxialToleranceMm { get; init; } = 0.6;

    /// <summary>Axis-angle tolerance for the same colinearity test.</summary>
    public double AxisAngleToleranceDeg { get; init; } = 3.0;

    /// <summary>How much larger than the hole's radius an occupant may be.</summary>
    public double OccupantRadialSlackMm { get; init; } = 0.6;

    /// <summary>
    /// "Occupied" means a shaft passes through the hole: an occupant must be at least this
    /// fraction of the hole's radius.
    /// </summary>
    public double OccupantMinRadiusRatio { get; init; } = 0.5;

    /// <summary>
    /// "Occupied" also means the shaft occupant overlaps the hole axially, allowing
    /// this much slack for different wall extents.
    /// </summary>
    public double OccupantAxialSlackMm { get; init; } = 0.6;

    /// <summary>
    /// Concavity estimator body/bore ratio: a local body half-extent comfortably larger than the
    /// radius reads as a bore.
    /// </summary>
    public double ConcavityBoreRadialRatio { get; init; } = 1.3;

    /// <summary>
    /// Concavity estimator body/shaft ratio: a local body half-extent only barely larger than the
    /// radius (below this ratio) reads as a shaft. See <see cref="ConcavityBoreRadialRatio"/>.
    /// </summary>
    public double ConcavityShaftRadialRatio { get; init; } = 1.08;

    /// <summary>The axis must lie along a world axis with at least this unit component.</summary>
    public double ConcavityMinAxisAlignment { get; init; } = 0.9;

    /// <summary>
    /// Angular drift allowed between a bore's two half-cylinder segments (radians).
    /// </summary>
    public double HalfTurnToleranceRadians { get; init; } = 0.005;

    /// <summary>
    /// Radius agreement between a bore's two segments before they count as one bore wall.
    /// </summary>
    public double SameWallRadiusToleranceMm { get; init; } = 0.01;
}

/// <summary>
/// Classifies hole findings from the cylinder band of a census: inner cylinder walls within the
/// radius band that are not rounding remnants and that surround an opening are bore walls; bore
/// walls of one component on a shared axis form a coaxial group; and a coaxial convex wall of
/// another component overlapping the bore marks it as occupied.
/// </summary>
public static class HoleClassifier
{
    /// <summary>
    /// Classifies findings from the cylinder band of one orchestrated census.
    /// </summary>
    public static IReadOnlyList<HoleFinding> Classify(
        IReadOnlyList<CylinderFace> cylinders,
        Func<double, double> nearestStandardMm,
        HoleClassifierOptions? options = null)
    {
        var opts = options ?? new HoleClassifierOptions();
        var findings = new List<HoleFinding>();
        if (cylinders is null || cylinders.Count == 0)
        {
            return findings;
        }

        // Bore walls are inner (or undetermined) cylinders of hole size that are not produced by
        // a rounding feature.
        var boreWalls = new List<CylinderFace>();
        foreach (var cylinder in cylinders)
        {
            // The band is inclusive at both ends. With the defaults, radii from 0.5 to 30 mm pass,
            // so diameters from 1 to 60 mm.
            if (cylinder.RadiusMm < opts.MinHoleRadiusMm || cylinder.RadiusMm > opts.MaxHoleRadiusMm)
            {
                continue;
            }
            // Concave == null passes as well as true, because an undetermined wall may still be a
            // bore. A wall read as convex is always dropped here.
            if (cylinder.Concave != false && !RoundingFeatures.IsRounding(cylinder.OwningFeatureType))
            {
                boreWalls.Add(cylinder);
            }
        }

        // The opening test sees the whole pre-filtered set, not just one wall. That lets the two
        // half-cylinder segments of one bore vouch for each other before either is accepted.
        var accepted = boreWalls.FindAll(wall => OpeningWalls.SurroundAnOpening(wall, boreWalls, opts));

        // Group before occupancy so every wall of one bore carries the same group id.
        var coaxialGroup = AssignCoaxialGroups(accepted, opts);

        // Occupancy is tested only against accepted bore walls, but the candidate pool is the full
        // cylinder list. Shafts outside the hole radius band can still fill a hole.
        for (var index = 0; index < accepted.Count; index++)
        {
            var hole = accepted[index];
            CylinderFace occupant = null;
            foreach (var candidate in cylinders)
            {
                // A candidate must belong to another component and be known convex, so an
                // undetermined wall never counts as an occupant. Its radius must lie between half
                // the hole's radius and the hole's radius plus 0.6 mm. With the defaults, a 4 mm
                // hole accepts occupants from 2 to 4.6 mm radius.
                if (ReferenceEquals(candidate, hole)
                    || string.Equals(candidate.ComponentName, hole.ComponentName, StringComparison.OrdinalIgnoreCase)
                    || candidate.Concave != false
                    || candidate.RadiusMm > hole.RadiusMm + opts.OccupantRadialSlackMm
                    || candidate.RadiusMm < hole.RadiusMm * opts.OccupantMinRadiusRatio
                    || !AreCoaxial(hole.Axis, candidate.Axis, opts.CoaxialToleranceMm, opts.AxisAngleToleranceDeg)
                    || !AxiallyOverlaps(hole, candidate, opts.OccupantAxialSlackMm))
                {
                    continue;
                }

                // The first matching candidate in census order wins, so OccupiedBy names only one
                // component even if several qualify.
                occupant = candidate;
                break;
            }

            var concavity = hole.Concave switch
            {
                true => "concave",
                false => "convex",
                _ => "unknown",
            };

            findings.Add(new HoleFinding(
                ComponentName: hole.ComponentName,
                DiameterMm: Math.Round(hole.RadiusMm * 2, 3),
                NearestStandardMm: nearestStandardMm(hole.RadiusMm * 2),
                Axis: hole.Axis,
                ThroughHole: InferThrough(hole),
                Unfilled: occupant is null,
                OccupiedBy: occupant?.ComponentName,
                SeedMm: hole.SeedMm,
                FacePid: hole.FacePid,
                Concavity: concavity,
                OwningFeatureName: hole.OwningFeatureName,
                DepthMm: Math.Round(Math.Max(0, hole.AxialLengthMm), 3),
                CoaxialGroupId: coaxialGroup[index]));
        }

        return findings;
    }

    /// <summary>
    /// Groups coaxial, axially overlapping walls of the same component. Grouping is transitive:
    /// a wall that shares a bore with two existing groups merges them. Returns a 1-based group id
    /// per input wall.
    /// </summary>
    internal static int[] AssignCoaxialGroups(
        IReadOnlyList<CylinderFace> holes,
        HoleClassifierOptions opts)
    {
        var groupOf = new int[holes.Count];
        var groups = new List<List<CylinderFace>>();
        for (var index = 0; index < holes.Count; index++)
        {
            var hole = holes[index];
            var group = -1;
            for (var probe = 0; probe < groups.Count; probe++)
            {
                if (!SharesBoreWith(groups[probe], hole, opts))
                {
                    continue;
                }

                // The first matching group takes the wall. Any later group that also matches is
                // merged into that first group.
                if (group < 0)
                {
                    group = probe;
                    groups[probe].Add(hole);
                    continue;
                }

                // Transitive grouping: a bridging wall merges two groups into one.
                groups[group].AddRange(groups[probe]);
                // Removing the group shifts later indices down by one. The probe step-back below
                // keeps the loop from skipping the group that slid into this slot.
                groups.RemoveAt(probe);
                // Only walls before the current index have ids yet. The current wall receives its
                // id after the probe loop.
                Renumber(groupOf, index, probe, group);
                probe -= 1;
            }

            if (group < 0)
            {
                group = groups.Count;
                groups.Add(new List<CylinderFace> { hole });
            }

            // Ids are 1-based, so a zero in the array would mean an unassigned wall.
            groupOf[index] = group + 1;
        }
        return groupOf;
    }

    /// <summary>
    /// After a merge, moves every already assigned wall of the removed group into the merged
    /// group and shifts the ids of later groups down by one.
    /// </summary>
    private static void Renumber(int[] groupOf, int assignedCount, int removedGroup, int mergedInto)
    {
        for (var index = 0; index < assignedCount; index++)
        {
            // Example: if group 3 (index 2) merges into group 1, walls tagged 3 become 1, and
            // walls tagged 4 or more drop by one.
            if (groupOf[index] == removedGroup + 1)
            {
                groupOf[index] = mergedInto + 1;
            }
            else if (groupOf[index] > removedGroup + 1)
            {
                groupOf[index]--;
            }
        }
    }

    private static bool SharesBoreWith(
        IReadOnlyList<CylinderFace> group, CylinderFace hole, HoleClassifierOptions opts)
    {
        foreach (var member in group)
        {
            // Groups hold a single component, so the first member decides the component test for
            // the whole group.
            if (!string.Equals(member.ComponentName, hole.ComponentName, StringComparison.OrdinalIgnoreCase))
            {
                // Walls of different components never share a group.
                return false;
            }

            if (AreCoaxial(member.Axis, hole.Axis, opts.CoaxialToleranceMm, opts.AxisAngleToleranceDeg)
                && AxiallyOverlaps(member, hole, opts.CoaxialToleranceMm))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when two axis lines are colinear within a positional and angular tolerance.
    /// The angular test runs first: axes more than the tolerance apart are not coaxial at any
    /// offset. The positional test is the component of the vector between the two axis points
    /// perpendicular to the first axis direction.
    /// </summary>
    public static bool AreCoaxial(
        AxisLine holeAxis, AxisLine candidateAxis, double distTolMm, double angleTolDeg)
    {
        var u = holeAxis.Unit;
        var v = candidateAxis.Unit;
        if (u.Length < 1e-9 || v.Length < 1e-9)
        {
            return false;
        }

        // The absolute value makes opposite-pointing axes count as parallel. The clamp keeps Acos
        // defined when rounding pushes the dot product slightly past 1.
        var cos = Math.Clamp(Math.Abs(u.Dot(v)), 0.0, 1.0);
        if (Base.UnitConvert.RadiansToDegrees(Math.Acos(cos)) > angleTolDeg)
        {
            return false;
        }

        // Only the offset perpendicular to the hole's own axis is measured, so the test is not
        // symmetric in its two arguments. Two points 10 mm apart along a shared axis still give
        // zero offset.
        var pq = new Vec3(candidateAxis.Px - holeAxis.Px, candidateAxis.Py - holeAxis.Py, candidateAxis.Pz - holeAxis.Pz);
        var along = pq.Dot(u);
        var offset = new Vec3(pq.X - along * u.X, pq.Y - along * u.Y, pq.Z - along * u.Z);
        return offset.Length <= distTolMm;
    }

    /// <summary>
    /// Through-hole verdict: a capped far end reads blind; an uncapped far end with at least two
    /// circular rims reads through; with no cap evidence a single rim reads blind. Anything else
    /// stays null.
    /// </summary>
    private static bool? InferThrough(CylinderFace hole)
    {
        if (hole.FarEndCapped == true)
        {
            return false;
        }

        if (hole.FarEndCapped == false)
        {
            // No cap with fewer than two rims gives no verdict, rather than a guess.
            return hole.CircularRimCount >= 2 ? true : (bool?)null;
        }

        // With unknown cap state, exactly one rim reads blind. Zero rims, or two or more, stay
        // null.
        return hole.CircularRimCount == 1 ? false : (bool?)null;
    }

    /// <summary>
    /// True when two cylinder walls overlap along the hole's axis: the axial distance between their
    /// representative centres stays within the combined half-extent plus slack.
    /// </summary>
    internal static bool AxiallyOverlaps(CylinderFace hole, CylinderFace occupant, double slackMm)
    {
        var unit = hole.Axis.Unit;
        if (unit.Length < 1e-9)
        {
            // A degenerate axis cannot measure overlap, so it counts as overlapping and does not
            // veto the match.
            return true;
        }

        var origin = CenterOf(hole);
        var candidate = CenterOf(occupant);
        var axial = Math.Abs((candidate.X - origin.X) * unit.X + (candidate.Y - origin.Y) * unit.Y + (candidate.Z - origin.Z) * unit.Z);
        // Example: walls 10 mm and 6 mm long with 0.6 mm slack overlap when their centres are at
        // most 5 + 3 + 0.6 = 8.6 mm apart along the axis.
        var limit = Math.Max(0, hole.AxialLengthMm) / 2
            + Math.Max(0, occupant.AxialLengthMm) / 2
            + slackMm;
        return axial <= limit;
    }

    private static Vec3 CenterOf(CylinderFace c)
    {
        // The seed point, when present, stands in as the wall's centre. Otherwise the axis point
        // is used.
        return c.SeedMm is null || c.SeedMm.Length < 3
            ? c.Axis.Point
            : new Vec3(c.SeedMm[0], c.SeedMm[1], c.SeedMm[2]);
    }

    /// <summary>
    /// Estimates whether a bore goes IN or goes OUT from the body's half-extents across the axis:
    /// a bore whose local body is much larger than the bore is recessed INTO the body (concave);
    /// a bore whose local body is only barely larger than the bore is a boss surrounded by air
    /// (convex). Axes not aligned with a world axis, and the uninformative middle band, read null
    /// rather than guessing.
    /// </summary>
    public static bool? EstimateConcavity(
        double[] bodyHalfExtentsMm, Vec3 axisUnit, double radiusMm, HoleClassifierOptions options = null)
    {
        if (bodyHalfExtentsMm is null || bodyHalfExtentsMm.Length < 3 || radiusMm <= 0)
        {
            return null;
        }

        var opts = options ?? new HoleClassifierOptions();
        var unit = axisUnit.Normalized();
        if (unit.Length < 1e-9)
        {
            return null;
        }

        double[] components = { Math.Abs(unit.X), Math.Abs(unit.Y), Math.Abs(unit.Z) };
        var alongIndex = 0;
        if (components[1] > components[alongIndex])
        {
            alongIndex = 1;
        }

        if (components[2] > components[alongIndex])
        {
            alongIndex = 2;
        }

        // An axis with a largest component below 0.9 is too oblique for the world-aligned extents
        // to describe the body across it.
        if (components[alongIndex] < opts.ConcavityMinAxisAlignment)
        {
            return null;
        }

        // Only the two extents across the axis are used, and the smaller one limits how much
        // material surrounds the bore.
        var minOtherSide = double.MaxValue;
        for (var index = 0; index < 3; index++)
        {
            if (index == alongIndex)
            {
                continue;
            }
            minOtherSide = Math.Min(minOtherSide, bodyHalfExtentsMm[index]);
        }

        // With exactly three extents this cannot trigger, because two of them are always read.
        if (minOtherSide == double.MaxValue)
        {
            return null;
        }

        // Example: for radius 5 mm, a half-extent above 6.5 mm reads concave and one below 5.4 mm
        // reads convex. Anything from 5.4 to 6.5 mm returns null.
        if (minOtherSide > radiusMm * opts.ConcavityBoreRadialRatio)
        {
            return true;
        }

        if (minOtherSide < radiusMm * opts.ConcavityShaftRadialRatio)
        {
            return false;
        }

        return null;
    }
}
