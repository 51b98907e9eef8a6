using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Model;

/// <summary>
/// The part of SuggestDerivedViews that turns the model's geometry index into
/// concrete, placeable derived-view targets: one DetailView target for the largest cluster of
/// holes too small to read, and one AuxiliaryView target for the largest face the six principal
/// projections all see at an angle. Callers pass in the sheet scale, parent frame, and scale
/// ladder so this class needs nothing but Model types.
/// </summary>
public static class DerivedViewSolver
{
    /// <summary>
    /// The smallest size, in millimetres on the sheet, at which a hole is still legible.
    /// </summary>
    public const double LegibleFeatureSizeMm = 3.0;

    /// <summary>
    /// The smallest size, in millimetres on the sheet, a detail circle is allowed to enclose.
    /// </summary>
    public const double SmallestDetailCircleOnPaperMm = 2.0;

    /// <summary>
    /// How many times the largest clustered hole's diameter the detail radius is at least; a
    /// detail callout shows the feature in context, not hugging it.
    /// </summary>
    public const double DetailRadiusPaddingFactor = 2.5;

    /// <summary>
    /// An angled face is only worth the AuxiliaryView build when it is at least this fraction of
    /// the model's largest axis-aligned envelope face; a sliver is not enough to justify the
    /// paper.
    /// </summary>
    public const double MinimumAuxiliaryFaceAreaFraction = 0.04;

    /// <summary>
    /// Holes whose centres lie within this many times the largest hole diameter of one another
    /// are treated as the same localized cluster for DetailView purposes.
    /// </summary>
    public const double ClusterMergeRadiusFactor = 3.0;

    /// <summary>
    /// How strongly a hole's axis must align with the parent view's normal (its cosine) for the
    /// hole to be seen end-on rather than edge-on.
    /// </summary>
    private const double EndOnAlignment = 0.99;

    /// <summary>
    /// A detail around the largest cluster of end-on holes too small to read at the working
    /// scale, or <c>null</c> when there is no such cluster or no catalogued scale fits it.
    /// </summary>
    /// <param name="index">The model's geometry index; a missing envelope yields no target.</param>
    /// <param name="sheetScale">
    /// Current working scale, sheet-paper-millimetres per model-millimetre (the same
    /// <c>ViewInput.Scale</c> the six principal views share on one <c>SheetBuild</c>).
    /// </param>
    /// <param name="parent">The frame the parent view projects, from <see cref="AxisResolver.ViewAxesFor"/>.</param>
    /// <param name="scaleLadder">
    /// Catalogued scales, in any order; they are sorted before a rung is chosen.
    /// </param>
    public static DetailViewTarget? SolveDetail(
        ModelGeometryIndex index, double sheetScale, ViewAxisFrame parent, IReadOnlyList<double> scaleLadder)
    {
        // A missing envelope or a non-positive sheet scale yields no target, since the legibility
        // test and the parent's size on paper both need them.
        if (index?.Envelope is null || sheetScale <= 0)
        {
            return null;
        }

        // Only holes with a position and an axis within the end-on tolerance count. For example, a
        // D2 hole at scale 0.5 renders at 1 mm, below 3 mm, so it qualifies.
        var legible = index.Holes
            .Where(h => h.Position is not null && SeenEndOn(h, parent) && h.DiameterMm * sheetScale < LegibleFeatureSizeMm)
            .ToList();
        if (legible.Count == 0)
        {
            return null;
        }

        // The clustering and centroid steps below rely on this filter having dropped holes without
        // a position.
        var cluster = LargestCluster(legible, mergeRadiusMm: LegibleFeatureSizeMm * legible.Max(h => h.DiameterMm), parent);
        var smallestMm = cluster.Min(h => h.DiameterMm);
        var center = Centroid(cluster);

        // The radius is padding around the largest hole or the cluster's in-plane spread plus one
        // largest diameter, whichever is greater, so no hole is cut by the circle.
        var spreadRadius = Math.Max(
            cluster.Max(h => h.DiameterMm) * DetailRadiusPaddingFactor,
            SpreadRadius(cluster, center, parent) + cluster.Max(h => h.DiameterMm));

        // What sheet space the rest of the parent could still afford, so a detail never needs a
        // scale too small to keep it clear of its own parent even when the only scale
        // that keeps its smallest hole legible is that small.
        var enclosed = Math.Max(spreadRadius, SmallestDetailCircleOnPaperMm / sheetScale);
        // This is the parent's larger in-plane envelope extent on paper. For example, 200 x 100 mm
        // at 0.5 gives 100 mm, so an enclosed radius of 5 allows only rungs up to 10.
        var parentOnPaper = Math.Max(
            index.Envelope.Along(parent.HorizontalAxis), index.Envelope.Along(parent.VerticalAxis)) * sheetScale;
        var smallestUsableScale = LegibleScale(
            smallestMm,
            sheetScale,
            scaleLadder,
            rung => 2.0 * enclosed * rung <= parentOnPaper);

        // The candidate rungs are those above the sheet scale whose detail circle stays within the
        // parent's size on paper.
        if (smallestUsableScale is not { } scale)
        {
            // No catalogued scale is both tight enough to keep the cluster legible and wide
            // enough to fit its own parent—suggest nothing rather than a detail that reads as
            // coincident with or overrunning its own view.
            return null;
        }

        return new DetailViewTarget(
            CenterMm: center,
            RadiusMm: enclosed,
            Scale: scale,
            Reason: $"{cluster.Count} hole(s) down to D{smallestMm:0.##} mm render at " +
                    $"{smallestMm * sheetScale:0.##} mm on the sheet, below the {LegibleFeatureSizeMm:0.##} mm " +
                    "a detail callout needs to stay readable");
    }

    /// <summary>
    /// The axis need not be unit length, because it is compared against 0.99 of its own length.
    /// Either sign of the axis counts, and a hole with no axis is never end-on.
    /// </summary>
    public static bool SeenEndOn(IndexedHole hole, ViewAxisFrame parent)
    {
        var axis = hole.Axis;
        if (axis is null)
        {
            return false;
        }

        return Math.Abs(axis.Along(parent.NormalAxis)) >= EndOnAlignment * Length(axis);
    }

    private static double? LegibleScale(
        double smallestMm, double sheetScale, IReadOnlyList<double> scaleLadder, Func<double, bool> smallerThanItsParent)
    {
        // Only rungs larger than the sheet scale enlarge anything. The ladder may arrive in any
        // order, so it is sorted ascending here.
        var sortedScales = scaleLadder.Where(rung => rung > sheetScale && smallerThanItsParent(rung)).OrderBy(rung => rung).ToList();
        if (sortedScales.Count == 0)
        {
            return null;
        }

        // The smallest rung that keeps the smallest hole legible, else the largest rung that
        // still qualifies.
        var legibleScale = sortedScales.FirstOrDefault(rung => smallestMm * rung >= LegibleFeatureSizeMm);
        // FirstOrDefault gives 0 when no rung reaches legibility. Every candidate exceeds a
        // positive sheet scale, so 0 can only mean none was found. For example, a smallest hole of
        // 2 mm needs a rung of at least 1.5.
        return legibleScale > 0 ? legibleScale : sortedScales[^1];
    }

    /// <summary>
    /// The largest angled face is worth an AuxiliaryView; returns <c>null</c> when it does not
    /// clear <see cref="MinimumAuxiliaryFaceAreaFraction"/> of the envelope's largest face.
    /// </summary>
    public static AuxiliaryViewTarget? SolveAuxiliary(ModelGeometryIndex index)
    {
        var envelope = index?.Envelope;
        if (envelope is null || index!.AngledFaces.Count == 0)
        {
            return null;
        }

        var largestFaceArea = index.AngledFaces.Max(f => f.AreaMm2);
        // If any envelope length is zero, this area is zero and no target is suggested.
        var envelopeFaceArea = LargestEnvelopeFaceAreaMm2(envelope);
        if (envelopeFaceArea <= 0 || largestFaceArea < envelopeFaceArea * MinimumAuxiliaryFaceAreaFraction)
        {
            return null;
        }

        // The maximum was taken from these same areas, so some face always matches it. On a tie,
        // the first such face wins.
        var winner = index.AngledFaces.First(f => Math.Abs(f.AreaMm2 - largestFaceArea) < double.Epsilon);
        // A face without a normal or centre cannot be placed, so no target is produced.
        if (winner.Normal is not { } normal || winner.Center is not { } center)
        {
            return null;
        }

        return new AuxiliaryViewTarget(
            FaceNormal: normal,
            CenterMm: center,
            AreaMm2: winner.AreaMm2,
            Reason: $"a {winner.AreaMm2:0.#} mm2 face lies at an angle to every principal plane, so no orthographic " +
                    "view shows it true-size");
    }

    private static double LargestEnvelopeFaceAreaMm2(ExtentsMm envelope)
    {
        var alongX = envelope.LengthX * envelope.LengthY;
        var alongY = envelope.LengthX * envelope.LengthZ;
        var alongZ = envelope.LengthY * envelope.LengthZ;
        return Math.Max(alongX, Math.Max(alongY, alongZ));
    }

    /// <summary>
    /// For each hole, the holes within <paramref name="mergeRadiusMm"/> of it on the parent
    /// view's two in-plane axes; the largest such group wins.
    /// </summary>
    private static List<IndexedHole> LargestCluster(IReadOnlyList<IndexedHole> holes, double mergeRadiusMm, ViewAxisFrame parent)
    {
        // Each seed includes itself, so a non-empty input always yields a non-empty cluster. On
        // equal counts, the earlier seed's cluster is kept because the comparison is strict. The
        // work is quadratic in the hole count.
        var best = new List<IndexedHole>();
        foreach (var seed in holes)
        {
            var cluster = holes
                .Where(h => InPlaneDistance(h.Position!, seed.Position!, parent) <= mergeRadiusMm)
                .ToList();
            if (cluster.Count > best.Count)
            {
                best = cluster;
            }
        }

        return best;
    }

    private static PointMm Centroid(IReadOnlyList<IndexedHole> holes) => new()
    {
        X = holes.Average(h => h.Position!.X),
        Y = holes.Average(h => h.Position!.Y),
        Z = holes.Average(h => h.Position!.Z),
    };

    private static double SpreadRadius(IReadOnlyList<IndexedHole> holes, PointMm center, ViewAxisFrame parent)
        => holes.Max(h => InPlaneDistance(h.Position!, center, parent));

    /// <summary>
    /// Distance is measured only in the view plane, so holes at different depths along the normal
    /// still cluster.
    /// </summary>
    private static double InPlaneDistance(PointMm a, PointMm b, ViewAxisFrame parent)
    {
        var dx = a.Along(parent.HorizontalAxis) - b.Along(parent.HorizontalAxis);
        var dy = a.Along(parent.VerticalAxis) - b.Along(parent.VerticalAxis);
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    private static double Length(DirectionXyz axis)
        => Math.Sqrt((axis.X * axis.X) + (axis.Y * axis.Y) + (axis.Z * axis.Z));
}
