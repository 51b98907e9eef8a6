using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.ExplodedView;

/// <summary>
/// Chooses the spatial effect of an exploded view: one axis and an ordered sequence of explode
/// steps along it.
///
/// The components are ordered along the axis in the exploded sense. Step i moves every
/// component from the i-th onward by the spacing, so the first component stays where it is and
/// each later one opens one more gap.
/// </summary>
public static class ExplodeLayoutPlanner
{
    /// <summary>The axis X, as a 0-based index for the planner's axis-indexed arithmetic.</summary>
    public const int XAxisIndex = 0;

    /// <summary>The axis Y, as a 0-based index for the planner's axis-indexed arithmetic.</summary>
    public const int YAxisIndex = 1;

    /// <summary>The axis Z, as a 0-based index for the planner's axis-indexed arithmetic.</summary>
    public const int ZAxisIndex = 2;

    /// <summary>
    /// The most components the planner will pull apart in one go.
    /// </summary>
    public const int MaxComponents = 40;

    /// <summary>Narrowest gap the derived spacing will choose, to a point it reads as moved.</summary>
    public const double MinDerivedSpacingMm = 5.0;

    /// <summary>Widest gap the derived spacing will choose, so an odd bounding box cannot fling parts.</summary>
    public const double MaxDerivedSpacingMm = 1000.0;

    /// <summary>How much of the largest part a derived gap opens up.</summary>
    private const double DerivedSpacingOfLargestPart = 0.75;

    /// <summary>
    /// Share of the assembly diagonal that the component centres may spread across and still
    /// count as coincident: below this, the axis is chosen by the bodies' extents instead.
    /// </summary>
    private const double CoincidentSpreadFractionOfDiagonal = 0.02;

    /// <summary>
    /// How far, after normalizing, a direction's component may differ from +1 or -1 while
    /// still being read as that coordinate axis.
    /// </summary>
    private const double AxisAlignmentTolerance = 1e-9;

    /// <summary>
    /// Plans the exploded motion: orders the components along one axis and names the spacing.
    ///
    /// The axis is <paramref name="direction"/>'s axis when it points along one, otherwise the
    /// axis the candidates spread widest across. One step is planned for every component after
    /// the first; fewer than two candidates yield no steps.
    /// </summary>
    public static ExplodeLayout Plan(
        IReadOnlyList<ExplodeCandidate> candidates,
        Vec3? direction,
        double? spacingMeters)
    {
        // Null throws here, but an empty list is allowed: it still gets an axis and a spacing, and
        // yields no steps.
        ArgumentNullException.ThrowIfNull(candidates);

        bool reverse;
        int axisIndex;
        // A direction that is zero or lies off the coordinate axes is treated as if none were
        // given, so the widest axis is chosen and the sign is always positive.
        if (direction is { } exploded && TryAxisIndex(exploded, out int requestedAxis, out bool requestedReverse))
        {
            axisIndex = requestedAxis;
            reverse = requestedReverse;
        }
        else
        {
            axisIndex = WidestAxis(candidates);
            reverse = false;
        }

        // An explicit spacing is used as given, with no clamping; only the derived spacing is
        // bounded to 5 to 1000 mm.
        double spacing = spacingMeters ?? DerivedSpacingMeters(candidates, axisIndex);
        if (candidates.Count < 2)
            return new ExplodeLayout(axisIndex, reverse, spacing, spacingMeters == null, []);

        // The components are ordered along the axis in the exploded sense, ties broken by name.
        // The first one is never moved.
        double sign = reverse ? -1.0 : 1.0;
        // Multiplying by the sign sorts in the exploded sense: with -X, the component with the
        // largest X comes first and stays in place. Ordinal name order makes ties repeatable.
        List<string> ordered =
        [
            .. candidates
                .OrderBy(c => sign * Component(c.CenterMeters, axisIndex))
                .ThenBy(c => c.Name, StringComparer.Ordinal)
                .Select(c => c.Name),
        ];

        // Step i carries every component from the i-th onward, so each later component is moved
        // once more than the one before it.
        int stepCount = Math.Max(0, ordered.Count - 1);
        // With the order A, B, C, D this gives the steps [B,C,D], [C,D] and [D], each using the
        // same spacing. D ends up three gaps away from A and B one gap away.
        List<ExplodeStepPlan> steps = [..
            Enumerable.Range(1, stepCount)
                .Select(i => new ExplodeStepPlan(ordered.Skip(i).ToList(), spacing))];

        // SpacingDerived is true exactly when no spacing was passed in, even if the derived value
        // was then clamped.
        return new ExplodeLayout(axisIndex, reverse, spacing, spacingMeters == null, steps);
    }

    /// <summary>
    /// The axis, and whether it is the negative end, behind a direction — or false when the
    /// direction does not point along a coordinate axis.
    /// </summary>
    public static bool TryAxisIndex(Vec3 direction, out int axisIndex, out bool reversed)
    {
        axisIndex = XAxisIndex;
        reversed = false;

        // The tolerance below is checked against the normalized vector, so (0, 0, -3) reads as -Z
        // but (1, 0, 1e-3) does not count as X.
        var unit = direction.Normalized();
        // A zero vector normalizes to length 0 and is rejected here; the out values keep +X as
        // their defaults.
        if (unit.Length < 1e-12)
            return false;

        for (int axis = XAxisIndex; axis <= ZAxisIndex; axis++)
        {
            double component = Component(unit, axis);
            if (Math.Abs(Math.Abs(component) - 1.0) > AxisAlignmentTolerance)
                continue;

            axisIndex = axis;
            reversed = component < 0.0;
            return true;
        }

        return false;
    }

    /// <summary>The axis as the agent names it: "+X" or "-Z", with Y between.</summary>
    public static string AxisName(int axisIndex, bool reversed)
    {
        string sign = reversed ? "-" : "+";
        // Any index other than 0 or 1 is named Z, which matches how Component reads it.
        string letter = axisIndex switch
        {
            XAxisIndex => "X",
            YAxisIndex => "Y",
            _ => "Z",
        };
        return sign + letter;
    }

    /// <summary>
    /// The axis the layout moves along: the one the component centres spread widest across,
    /// with ties going to the axis whose bounding-box extents spread wider.
    /// <para>
    /// When the centres barely spread at all, the spread is read off the bodies' bounding-box
    /// extents instead.
    /// </para>
    /// </summary>
    private static int WidestAxis(IReadOnlyList<ExplodeCandidate> candidates)
    {
        // Handled before the Max and Min calls below, because those throw on an empty sequence.
        if (candidates.Count == 0) return ZAxisIndex;

        double[] centreSpread = new double[3];
        double[] extentSpread = new double[3];
        for (int axis = XAxisIndex; axis <= ZAxisIndex; axis++)
        {
            var centres = candidates.Select(c => Component(c.CenterMeters, axis)).ToList();
            centreSpread[axis] = centres.Max() - centres.Min();

            // Sizes are halved around each centre, so a size is taken to be the full width of the
            // bounding box along that axis.
            var lows = candidates.Select(c => Component(c.CenterMeters, axis) - Component(c.SizeMeters, axis) / 2.0);
            var highs = candidates.Select(c => Component(c.CenterMeters, axis) + Component(c.SizeMeters, axis) / 2.0);
            extentSpread[axis] = highs.Max() - lows.Min();
        }

        // Judged relative to the assembly's diagonal rather than against an absolute threshold,
        // so the test scales with the size of the model.
        double assemblyDiagonal = Math.Sqrt(extentSpread.Sum(e => e * e));
        // If the centres spread no more than 2% of the diagonal, for example 2 mm within a 100 mm
        // assembly, the parts sit on top of each other. The extents then decide the axis, and no
        // tie-break applies.
        return centreSpread.Max() <= assemblyDiagonal * CoincidentSpreadFractionOfDiagonal
            ? Widest(extentSpread)
            : Widest(centreSpread, extentSpread);
    }

    private static int Widest(double[] primary, double[]? tieBreak = null)
    {
        int widest = XAxisIndex;
        for (int axis = YAxisIndex; axis <= ZAxisIndex; axis++)
        {
            // The 1e-12 margin means that a near-equal later axis never beats an earlier one on
            // the primary value alone. Among equal values X wins, then Y, unless the tie-break
            // decides otherwise.
            if (primary[axis] > primary[widest] + 1e-12)
            {
                widest = axis;
                continue;
            }

            if (tieBreak != null
                && Math.Abs(primary[axis] - primary[widest]) <= 1e-12
                && tieBreak[axis] > tieBreak[widest])
                widest = axis;
        }

        return widest;
    }

    /// <summary>
    /// A gap worth seeing, derived from the parts themselves: 75% of the largest part's extent
    /// along the axis, clamped so an odd bounding box cannot produce a sub-millimetre or
    /// kilometre displacement.
    /// </summary>
    private static double DerivedSpacingMeters(IReadOnlyList<ExplodeCandidate> candidates, int axisIndex)
    {
        // Abs guards against negative sizes. For example, a largest part of 40 mm gives 30 mm, a 2
        // mm part is raised to 5 mm, and a 2 m part is capped at 1000 mm.
        double largestExtentMm = candidates.Count == 0
            ? 0
            : candidates.Max(c => UnitConvert.MetersToMm(Math.Abs(Component(c.SizeMeters, axisIndex))));
        return UnitConvert.MmToMeters(double.Clamp(
            largestExtentMm * DerivedSpacingOfLargestPart,
            MinDerivedSpacingMm,
            MaxDerivedSpacingMm));
    }

    private static double Component(Vec3 v, int axisIndex) => axisIndex switch
    {
        XAxisIndex => v.X,
        YAxisIndex => v.Y,
        _ => v.Z,
    };
}
