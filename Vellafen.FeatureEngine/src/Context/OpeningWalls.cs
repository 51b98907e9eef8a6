using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Reads the opening shape a topology face reports: the swept extent around the axis and the
/// face read back as a <see cref="CylinderFace"/> with its owning feature.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="HoleClassifier"/>, which is a pure function over read-back records.
/// </remarks>
public static class OpeningWalls
{
    // A full turn, with a small allowance for rounding in the bounds.
    private const double FullTurnRadians = 6.284185307179587;

    /// <summary>
    /// The angle a face's UV bounds span, in radians, or null when the bounds are absent or describe an
    /// empty sweep or more than a full turn. A full turn counts.
    /// </summary>
    public static double? SweepOf(double[]? uvBounds)
    {
        // Example: bounds 0 and π give a sweep of π; bounds 1 and 1 give 0, which is rejected as
        // empty.
        return uvBounds is { Length: >= 2 } && uvBounds[1] - uvBounds[0] is var sweep and > 0 and <= FullTurnRadians
            ? sweep
            : null;
    }

    /// <summary>The topology read-back face as a cylindrical opening wall record, with its owning feature.</summary>
    public static CylinderFace Of(FaceTopologyInfo face)
    {
        // Without an axis origin the box centre stands in, so the AxisLine is always built from
        // three coordinates.
        var origin = face.AxisOriginMm is { Length: >= 3 } axisOrigin ? axisOrigin : face.BoxCenterMm;
        // A zero axis stands in when none is reported; later axis comparisons depend on how
        // HoleClassifier treats it.
        var axis = face.AxisNormal is { Length: >= 3 } axisDirection ? axisDirection : new[] { 0.0, 0.0, 0.0 };
        return new CylinderFace(
            face.OwningComponentName ?? "",
            face.RadiusMm ?? 0,
            new AxisLine(origin[0], origin[1], origin[2], axis[0], axis[1], axis[2]),
            face.UvBounds is { Length: >= 4 } uv ? UnitConvert.MetersToMm(Math.Abs(uv[3] - uv[2])) : 0,
            CircularRimCount: 0,
            face.IsBore,
            face.BoxCenterMm,
            FacePid: null,
            FarEndCapped: null,
            OwningFeatureName: face.OwningFeatureName,
            null,
            WallSweepRadians: SweepOf(face.UvBounds));
    }

    /// <summary>
    /// Whether a set of opening wall faces describes an opening, counting the wall the swept one is
    /// split from.
    /// </summary>
    /// <remarks>
    /// A wall that sweeps more than a half turn surrounds an opening, and so does one whose sweep is not
    /// measured. A half round surrounds one only when it ends a slot with another half round of the same
    /// radius.
    /// </remarks>
    public static bool SurroundAnOpening(
        CylinderFace face, IReadOnlyList<CylinderFace> walls, HoleClassifierOptions opts)
    {
        // A wall made by a hole wizard feature always surrounds an opening.
        if (HoleStrategyClassifier.IsHoleWizard(face.OwningFeatureType))
        {
            return true;
        }

        // An unmeasured sweep anywhere in the wall cannot rule the opening out, so it counts as
        // surrounding one.
        if (SweepRound(face, walls, opts) is not { } sweep)
        {
            return true;
        }

        // Example: two split halves of π each total 2π, which passes the half-turn test as one
        // full wall.
        return sweep > Math.PI + opts.HalfTurnToleranceRadians
            || (IsHalfRound(sweep, opts) && walls.Any(other => EndsASlotWith(face, other, walls, opts)));
    }

    /// <summary>
    /// The swept extent of a wall, taken together with the walls it is split from, or null when any of
    /// them has no measure.
    /// </summary>
    private static double? SweepRound(
        CylinderFace face, IReadOnlyList<CylinderFace> walls, HoleClassifierOptions opts)
    {
        double total = 0;
        foreach (var other in walls)
        {
            // The face itself always counts, even if it fails its own same-wall test.
            if (!ReferenceEquals(other, face) && !IsSameWall(face, other, opts))
            {
                continue;
            }

            if (other.WallSweepRadians is not { } sweep)
            {
                return null;
            }

            total += sweep;
        }

        return total;
    }

    private static bool IsHalfRound(double sweep, HoleClassifierOptions opts)
    {
        return Math.Abs(sweep - Math.PI) <= opts.HalfTurnToleranceRadians;
    }

    /// <summary>
    /// One wall, as the split faces SolidWorks stores it: the same radius on the same axis, in the
    /// same component, overlapping along the axis.
    /// </summary>
    private static bool IsSameWall(CylinderFace face, CylinderFace other, HoleClassifierOptions opts)
    {
        return HasSameRadius(face, other, opts)
               && HoleClassifier.AreCoaxial(face.Axis, other.Axis, opts.CoaxialToleranceMm, opts.AxisAngleToleranceDeg)
               && HoleClassifier.AxiallyOverlaps(face, other, opts.CoaxialToleranceMm);
    }

    private static bool HasSameRadius(CylinderFace face, CylinderFace other, HoleClassifierOptions opts)
    {
        return string.Equals(other.ComponentName, face.ComponentName, StringComparison.OrdinalIgnoreCase)
               && Math.Abs(other.RadiusMm - face.RadiusMm) <= opts.SameWallRadiusToleranceMm;
    }

    /// <summary>
    /// Whether <paramref name="other"/> is the other half round end of a slot this wall ends: the same
    /// radius, an axis in the same direction but off this one's line, overlapping along it, and
    /// sweeping a half turn itself.
    /// </summary>
    private static bool EndsASlotWith(
        CylinderFace face, CylinderFace other, IReadOnlyList<CylinderFace> walls, HoleClassifierOptions opts)
    {
        if (ReferenceEquals(face, other) || !HasSameRadius(face, other, opts))
        {
            return false;
        }

        // Parallel axes that are not the same line, overlapping along the shared direction.
        if (!HoleClassifier.AreCoaxial(face.Axis, other.Axis, double.PositiveInfinity, opts.AxisAngleToleranceDeg)
            || HoleClassifier.AreCoaxial(face.Axis, other.Axis, opts.CoaxialToleranceMm, opts.AxisAngleToleranceDeg)
            || !HoleClassifier.AxiallyOverlaps(face, other, opts.CoaxialToleranceMm)
            || SweepRound(other, walls, opts) is not { } otherSweep
            || !IsHalfRound(otherSweep, opts))
        {
            return false;
        }

        // Both ends must bulge outward, away from each other; two halves facing inward do not form
        // a slot's ends.
        return BulgesAwayFrom(face, other, opts) && BulgesAwayFrom(other, face, opts);
    }

    /// <summary>
    /// Whether this wall's seed sits off its axis away from <paramref name="other"/>'s axis, rather than
    /// toward it.
    /// </summary>
    /// <remarks>
    /// Both offsets are measured as their parts perpendicular to this wall's axis.
    /// </remarks>
    private static bool BulgesAwayFrom(CylinderFace face, CylinderFace other, HoleClassifierOptions opts)
    {
        var axis = face.Axis.Unit;
        var toSeed = new Vec3(face.SeedMm[0] - face.Axis.Point.X, face.SeedMm[1] - face.Axis.Point.Y,
            face.SeedMm[2] - face.Axis.Point.Z);

        var across = Across(new Vec3(other.Axis.Point.X - face.Axis.Point.X,
            other.Axis.Point.Y - face.Axis.Point.Y, other.Axis.Point.Z - face.Axis.Point.Z), axis).Normalized();

        // The seed must lie beyond the radius tolerance on the far side; a seed near the axis line
        // does not count.
        return Across(toSeed, axis).Dot(across) < -opts.SameWallRadiusToleranceMm;
    }

    private static Vec3 Across(Vec3 offset, Vec3 along)
    {
        return offset - along * offset.Dot(along);
    }
}
