using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The bores reach the run through the index as directions, and the faithful circle match asks
/// whether a bore's axis and a sight's lie along *one* line. Comparing two directions by their
/// components is wrong twice over — two unit vectors differ in float noise along their shared axis
/// and say nothing about a third that agrees with neither exactly — and comparing *angles* is wrong
/// the same way on a surface that bulges: a line is not a direction, and along one line the outward
/// normals point all round the sphere.
///
/// So two directions are compared as the line they lie along, and they are equal only to line. The
/// line of an axis always has a way out as well as a way in, so each line has exactly one canonical
/// direction — the one whose first non-negligible component is positive. Canonical, tied there,
/// asked *before* a zero is allowed into the product: a multiply-then-round dot product reads a true
/// zero as rounding at the extremes of magnitude, and a bore whose axis along a line of sight should
/// be refused as level that way is *asked*, not proven. Every comparison — a matched bore, a
/// concentricity candidate, one line of this callout against another — goes through here.
/// </summary>
public static class HoleAxes
{
    /// <summary>
    /// How close to zero a component may be before it is noise rather than a direction. Far below
    /// anything a model space tolerance says, and far above the float noise a unit vector carries.
    /// </summary>
    private const double AxisComponentEpsilon = 1e-9;

    /// <summary>One axis carried in from the index, or <see langword="null"/> when the index could
    /// not say which way it runs.</summary>
    public static Vec3? Of(DirectionXyz? axis) =>
        axis is not null && Canonical(new Vec3(axis.X, axis.Y, axis.Z)) is { } line ? line : null;

    /// <summary>
    /// A principal axis, unit length — the helix of a coil thread, which the index does not carry,
    /// so the bore is matched to a sight *along the axis it spins about*.
    /// </summary>
    public static Vec3 Along(int axis) => axis switch
    {
        GeometryAxis.X => new Vec3(1, 0, 0),
        GeometryAxis.Y => new Vec3(0, 1, 0),
        GeometryAxis.Z => new Vec3(0, 0, 1),
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    /// <summary>
    /// The lines an axis list runs along, each as the representative the run carries so one line is
    /// one direction from here to where it is asked. A null line — the index could not say which way
    /// the axis runs — stays null: a line that runs one way is not proof of another.
    /// </summary>
    /// <remarks>
    /// The run is asked against <i>axes</i> rather than <i>drilled bores</i>, and some models carry
    /// them on the same line twice — a blind hole in a plate is the indexer's analytic cylinder
    /// <i>and</i> its mesh wall along the same line, and a food-process skid carries four cases
    /// apiece. Where <i>views</i> are asked once each this was invisible, because two axes meeting on
    /// one line say the same thing at the same view. But one hole's OWNER SPACING is the Cartesian
    /// product of every simple hole's candidates, so a line counted twice is a line's candidates
    /// drawn twice as many times at every scale — and a per length callout's search space is the
    /// UNION across view candidates, so the same inflation here multiplies every length's quadratic
    /// cost by the view count. Model_9 is that at its worst: one bore read as two parallel axes made
    /// one length callout 112 candidate diameters × 2 lines × 4 fitters = 896 lens-models for a set
    /// of one hole. The run deduplicates so an axis a bore is *read along* twice is not a candidate
    /// the drawing would be asked for twice.
    /// </remarks>
    public static IReadOnlyList<Vec3?> Shared(IReadOnlyList<Vec3?> axes)
    {
        // List rather than a HashSet: equality here is the far tighter magnitude-relative parallel
        // test, which is NOT transitive — a hash table would quietly forget a representative it had
        // matched two different axes to. A linear list costs nothing, since a run of validated axes
        // is a handful long and every proposal of it is validated once.
        List<Vec3> representatives = [];
        // Each non-null axis maps to the first representative it is parallel to, so two axes on
        // one line come back as the same representative; a null axis stays null and takes no part
        // in the search. The result keeps the input's length and order, so it lines up index for
        // index with the list passed in.
        return axes.Select(axis => axis is { } a ? RepresentativeOf(a, representatives) : (Vec3?)null).ToList();
    }

    /// <summary>
    /// The requested axis in words, for the refusal of a per-axis callout the view could not be
    /// asked — "(0.6, 0, 0.8)" says the axis the model carries, read off the record.
    /// </summary>
    ///
    /// <remarks>
    /// AN AXIS ALONG A DRAWING AXIS IS SAID AS THAT AXIS, NOT AS ITS TRIPLE. The axes the index
    /// carries are exact MATED FRAMES, and "along X" over one of them arrives as a unit vector with
    /// a cosine error beneath a thousandth of a micron — printed as "(1, 0, 0)" it reads as not an
    /// axis at all, and a refusal that cannot be matched to the axis the callout was asked about is
    /// a decision taken blind. The nearest gate is ten micrometers from an exact axis
    /// (`BoreAxes.LooksDown`, `length-callout-workflow.md` Tier 2) and a mismatch is three orders
    /// below even that, so a component is far closer to zero than to one here — the same round the
    /// gate's own words do, with no fitting tolerance in a formatter: where a drawing could close
    /// the gap, the callout would be drawn rather than refused.
    /// </remarks>
    public static string Describe(Vec3? axis)
    {
        // A null axis is never matched against the principal axes, so it can never be named as
        // one.
        if (axis is not { } a)
        {
            // Returned as a word rather than a triple, so a refusal says the axis was never read
            // instead of printing components that were not there.
            return "unread";
        }

        // The drawing's own word where there is one — a numeric category index has no
        // place in anything a designer could read, and "4" says nothing a drawing shows about where
        // the axis goes — and the axis's own components where it runs no way along one.
        foreach (var candidate in GeometryAxis.All)
        {
            // GeometryAxis.All is walked in order and the first parallel axis wins, so a direction
            // along X, Y or Z is named even when its components carry float noise. An axis
            // pointing the negative way is parallel too and gets the same name.
            if (a.Parallel(Along(candidate)))
            {
                // The name alone is returned, so an axis and its opposite read the same, as lines
                // should.
                return GeometryAxis.Name(candidate);
            }
        }

        // Invariant culture keeps the decimal point a dot on every machine. The format keeps at
        // most two places, so (0.6, 0, 0.8) prints as written and a noisy 0.600000001 prints as
        // 0.6.
        return string.Create(CultureInfo.InvariantCulture, $"({a.X:0.##}, {a.Y:0.##}, {a.Z:0.##})");
    }

    /// <summary>The representative already carried for an axis's line, or the axis itself, newly
    /// carried, when no representative holds the line. One line is one representative — asked
    /// magnitude-relative, not position-wise, so float noise on the same line still matches (the
    /// test's own contract, not re-derived here) — and that is what makes running this run's
    /// <see cref="Shared"/> once sufficient: every later ask finds the axis's line already here.</summary>
    private static Vec3 RepresentativeOf(Vec3 axis, List<Vec3> representatives)
    {
        // A linear first-match search: the first representative that is parallel wins, even if a
        // later one would also match.
        foreach (var representative in representatives)
        {
            // Parallel is not transitive, so an axis can match an earlier representative and still
            // not match a later one. Taking the first match keeps the result set by the order in
            // which the axes arrive.
            if (axis.Parallel(representative))
            {
                return representative;
            }
        }

        // Once added, a representative is never replaced, so every later axis on this line maps to
        // this exact value.
        representatives.Add(axis);
        return axis;
    }

    /// <summary>
    /// The line's canonical direction: unit length, and *signed*, so two directions along one line
    /// compare equal componentwise and two along opposite ways differ as lines ask. <see langword="null"/>
    /// for a direction with no length to speak of — noise asks as nothing, not as some third thing.
    /// </summary>
    private static Vec3? Canonical(Vec3 axis)
    {
        // Normalizing first means the epsilon tests below compare unit-scale components, whatever
        // the length of the direction that came in.
        var unit = axis.Normalized();
        // A direction too short to normalize has no line to speak of, so it becomes null rather
        // than an arbitrary unit vector.
        if (unit.Length < AxisComponentEpsilon)
        {
            // No way round to negate a zero, and nothing in one to say which way it would have run.
            return null;
        }

        // The first component that is not noise decides the way, so ties are asked before any is
        // altered — the whole reason this tests components one at a time rather than negating first.
        var sign = Math.Abs(unit.X) > AxisComponentEpsilon ? unit.X
            : Math.Abs(unit.Y) > AxisComponentEpsilon ? unit.Y
            : unit.Z;
        // After this flip the first component above epsilon is always positive. For example,
        // (-0.6, 0, -0.8) becomes (0.6, 0, 0.8), and (0, -1, 0) becomes (0, 1, 0). When both X and
        // Y are noise, Z alone decides the sign.
        return sign < 0 ? new Vec3(-unit.X, -unit.Y, -unit.Z) : unit;
    }
}
