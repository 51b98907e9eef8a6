using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Context;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// HoleGrouping - merging drilled holes into one dimensioned callout
/// </summary>
public static class HoleGrouping
{
    /// <summary>
    /// Decimals a hole diameter is rounded to before holes are grouped, so diameters within 0.01 mm share a callout.
    /// </summary>
    public const int DiameterRoundingDecimals = 2;
    /// <summary>
    /// Decimals a depth, counterbore or countersink value is rounded to before holes are grouped.
    /// </summary>
    public const int LengthRoundingDecimals = 2;

    /// <summary>
    /// The axis a hole runs along, so the same diameter drilled from different faces merges and the edge drawing shows each one, never a single arbitrary axis.
    /// </summary>
    public static int AxisOf(IndexedHole hole) => hole.Axis?.DominantAxis ?? 2;

    /// <summary>
    /// One entry per drilled hole: a larger step of a stepped wizard hole is dropped when a smaller coaxial bore of the same feature and component is present.
    /// </summary>
    public static IReadOnlyList<IndexedHole> OnePerHole(IReadOnlyList<IndexedHole> holes) => holes
            .Where(hole => !holes.Any(bore => StepOfTheSameWizardHole(hole, bore))).ToList();

    private static bool StepOfTheSameWizardHole(IndexedHole step, IndexedHole bore)
    {
        // Only the larger diameter counts as a step, so the smallest bore of a stepped hole is
        // never dropped; equal diameters never remove each other.
        if (IsSteppedWizardHole(step) && IsSteppedWizardHole(bore) && step.DiameterMm > bore.DiameterMm
            && string.Equals(step.FeatureName, bore.FeatureName, StringComparison.Ordinal)
            && string.Equals(step.ComponentName, bore.ComponentName, StringComparison.Ordinal)
            && AxisLineOf(step) is { } stepAxis && AxisLineOf(bore) is { } boreAxis)
        {
            // A step only drops when its axis line passes through the bore's within the shared
            // coaxial tolerances, so same-feature holes at other positions stay.
            return HoleClassifier.AreCoaxial(stepAxis, boreAxis, Coaxiality.CoaxialToleranceMm,
                Coaxiality.AxisAngleToleranceDeg);
        }

        // A hole without a position or axis can't be shown coaxial, so it is kept.
        return false;
    }

    /// <summary>
    /// A blank feature name never matches, so holes without a feature are never merged as steps.
    /// </summary>
    private static bool IsSteppedWizardHole(IndexedHole hole)
        => !string.IsNullOrWhiteSpace(hole.FeatureName) && DrawingHoleKinds.IsStepped(hole.Kind);

    private static AxisLine? AxisLineOf(IndexedHole hole) => hole != null
        && hole.Position is { } point && hole.Axis is { } axis
            ? new AxisLine(point.X, point.Y, point.Z, axis.X, axis.Y, axis.Z)
            : null;

    /// <summary>
    /// Groups holes into callout specs, ordered by hole count then diameter, largest first.
    /// </summary>
    public static IReadOnlyList<Group> ByCallout(IReadOnlyList<IndexedHole> holes)
    {
        if (holes == null)
        {
            // A null list yields no groups rather than throwing.
            return [];
        }

        // Steps are removed first so a stepped hole counts once, by its bore.
        var members = OnePerHole(holes);
        // Axes are mapped per hole then shared, so index i of axes belongs to members[i]; the
        // order must match the Select below.
        var axes = HoleAxes.Shared(members.Select(hole => HoleAxes.Of(hole.Axis)).ToList());
        return members
            .Select((hole, index) => (Hole: hole, Axis: axes[index]))
            .GroupBy(g => (Diameter: Math.Round(g.Hole.DiameterMm, DiameterRoundingDecimals),
                Kind: g.Hole.Kind,
                IsThrough: g.Hole.IsThrough,
                Threaded: g.Hole.Threaded,
                FastenerSize: g.Hole.Threaded ? Designation(g.Hole.FastenerSize) : null,
                Depth: g.Hole.IsThrough ? null : Measured(g.Hole.DepthMm),
                Counterbore: Measured(g.Hole.CounterboreDiameterMm),
                Countersink: Measured(g.Hole.CountersinkDiameterMm),
                g.Axis))
            .Select(g => new Group(g.Key.Diameter, g.Key.Kind, g.Key.IsThrough, g.Key.Threaded,
                g.Key.FastenerSize, g.Key.Depth, g.Key.Counterbore, g.Key.Countersink, g.Key.Axis, g.Count()))
            .OrderByDescending(g => g.Count)
            .ThenByDescending(g => g.DiameterMm)
            .ToList();
    }

    /// <summary>
    /// True if no other target shares this target's spec diameter.
    /// </summary>
    public static bool SoleOfItsDiameter(IReadOnlyList<Target> targets, Target target)
        => targets.Count(other => other.Spec.DiameterMm.Equals(target.Spec.DiameterMm)) == 1;

    /// <summary>
    /// One callout target per (diameter, axis direction) family, named by the family's most numerous spec and carrying the whole family.
    /// </summary>
    public static IReadOnlyList<Target> BySelectableEdge(IReadOnlyList<Group> groups) => groups
        .GroupBy(g => (g.DiameterMm, g.Axis))
        .Select(family => new Target(family.OrderByDescending(g => g.Count).First(), family.ToList()))
        .OrderByDescending(t => t.Holes)
        .ThenByDescending(t => t.Spec.DiameterMm)
        .ToList();

    // Non-positive means none applies; a positive value is rounded to LengthRoundingDecimals.
    private static double? Measured(double? valueMm)
        => valueMm.HasValue && valueMm.Value > 0 ? Math.Round(valueMm.Value, LengthRoundingDecimals) : null;

    // The fastener size designation, trimmed and uppercased, or null when blank.
    private static string Designation(string fastenerSize)
    {
        // A null size is treated as empty, so null and whitespace both give no designation.
        var designation = (fastenerSize ?? "").Trim();
        return designation.Length > 0 ? designation.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Default classifier options supply the coaxial distance and angle tolerances used above.
    /// </summary>
    private static readonly HoleClassifierOptions Coaxiality = new();

    /// <summary>
    /// A grouping key record: equal field values mean one callout, and Count is how many holes
    /// share them.
    /// </summary>
    public readonly record struct Group(double DiameterMm, string Kind, bool IsThrough, bool Threaded,
        string FastenerSize, double? DepthMm, double? CounterboreDiameterMm, double? CountersinkDiameterMm,
        Vec3? Axis, int Count);

    /// <summary>
    /// One callout target: the spec that names it and every spec of its (diameter, axis direction) family.
    /// </summary>
    public readonly record struct Target(Group Spec, IReadOnlyList<Group> Family)
    {
        /// <summary>
        /// Total holes the callout covers, summed over every spec in the family, so targets rank by
        /// holes rather than by their naming spec's count.
        /// </summary>
        public int Holes => Family.Sum(g => g.Count);

        /// <summary>
        /// True when the family spans more than one spec.
        /// </summary>
        public bool SpecsDiffer => Family.Count > 1;
    }
}
