namespace Vellafen.FeatureEngine.Base;

using System.Globalization;

/// <summary>
/// Reads the placement faults a multibody part can carry.
///
/// <b>An engulfed body</b> is one whose box sits wholly inside a larger body's box.
///
/// <b>A symmetry skew</b> is a body whose centre along an axis sits a little off zero —
/// further than the tolerance, but close enough to its own width that it reads as meant
/// to be centred rather than placed off to one side.
///
/// Pure over <see cref="BodyExtent"/> so SolidWorks stays in the tool wrapper — everything
/// here is testable without it.
/// </summary>
public static class BodyPlacementScan
{
    /// <summary>
    /// Box clearance, in millimetres, that a fault must exceed to be counted.
    /// </summary>
    public const double ClearanceToleranceMm = 0.5;

    /// <summary>
    /// A body counts as engulfed only when its box volume is at most this share of the
    /// box volume of the body it sits in.
    /// </summary>
    private const double EngulfedVolumeShare = 0.5;

    /// <summary>
    /// Share of a body's width along an axis above which a centre offset reads as the body
    /// being off to one side rather than skewed. Deliberately not scale-free: a large body
    /// tolerates a proportionally larger wander.
    /// </summary>
    private const double NearlySymmetricShare = 0.05;

    /// <summary>
    /// Decimal places a box's mm coordinates are keyed at — a hundredth of a millimetre,
    /// keeping <c>47.66</c> and <c>47.67</c> distinct.
    /// </summary>
    const int PlacementKeyDigits = 2;

    /// <summary>Axis names in box order: a box holds min X, min Y, min Z, then max X, max Y, max Z.</summary>
    static readonly string[] AxisNames = ["X", "Y", "Z"];

    /// <summary>The index of <paramref name="axis"/> among X, Y and Z; -1 when it is none of them.</summary>
    public static int AxisIndexOf(string axis) => Array.IndexOf(AxisNames, axis);

    /// <summary>Every placement fault in <paramref name="bodies"/>. A body that reports no
    /// box is left out of the checks rather than counted as empty.</summary>
    public static BodyPlacementReport Analyze(
        IReadOnlyList<BodyExtent> bodies,
        double toleranceMm = ClearanceToleranceMm)
    {
        // A box shorter than six values is dropped here so every later index into BoxMm, up to
        // [5], is in range; a null list reads as no bodies.
        var usable = (bodies ?? Array.Empty<BodyExtent>())
            .Where(b => b.BoxMm is { Length: >= 6 }).ToList();
        // Both checks run over the same filtered list, so a body with no box can never appear as
        // inner, outer or skewed.
        return new BodyPlacementReport(FindEngulfed(usable, toleranceMm), FindSkews(usable, toleranceMm));
    }

    /// <summary>The faults that appeared between <paramref name="before"/> and
    /// <paramref name="after"/>, so a part that already had a fault is not blamed on a
    /// later change.
    ///
    /// A fault is matched by the boxes of the bodies it names, rounded to
    /// <see cref="PlacementKeyDigits"/> places, so a fault whose body moved registers as a
    /// new one rather than hiding behind the one it replaced.</summary>
    public static BodyPlacementReport NewFaults(
        IReadOnlyList<BodyExtent> before,
        IReadOnlyList<BodyExtent> after,
        double toleranceMm = ClearanceToleranceMm)
    {
        var prior = Analyze(before, toleranceMm);
        var current = Analyze(after, toleranceMm);
        var priorBoxes = BoxesByName(before);
        var currentBoxes = BoxesByName(after);
        // Keys are built against each snapshot's own boxes, so an unchanged fault keys identically
        // before and after while a moved body changes its key.
        var seenEngulfed = new HashSet<string>(prior.Engulfed.Select(e => EngulfedKey(e, priorBoxes)), StringComparer.Ordinal);
        var seenSkews = new HashSet<string>(prior.Skews.Select(s => SkewKey(s, priorBoxes)), StringComparer.Ordinal);
        return new BodyPlacementReport(
            current.Engulfed.Where(e => !seenEngulfed.Contains(EngulfedKey(e, currentBoxes))).ToList(),
            current.Skews.Where(s => !seenSkews.Contains(SkewKey(s, currentBoxes))).ToList());
    }

    /// <summary>Name to box for every named body that measured one.</summary>
    static Dictionary<string, double[]> BoxesByName(IReadOnlyList<BodyExtent> bodies)
    {
        // Names are matched case-insensitively, and a later body with the same name replaces an
        // earlier one, so duplicate names share one box in the keys.
        var boxes = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in bodies ?? [])
            if (b.BoxMm is { Length: >= 6 } box && !string.IsNullOrEmpty(b.Name))
                boxes[b.Name] = box;
        return boxes;
    }

    /// <summary>
    /// Rounding to two places then formatting with "0.##" and the invariant culture keeps the key
    /// stable across locales; for example 47.664 keys as 47.66 and 12.0 as 12.
    /// </summary>
    static string BoxKey(string name, IReadOnlyDictionary<string, double[]> boxes) =>
        boxes.TryGetValue(name, out var box)
            ? string.Join(",", box.Take(6).Select(v => Math.Round(v, PlacementKeyDigits).ToString("0.##", CultureInfo.InvariantCulture)))
            // No box of its own to compare — the name stands in for the box, so it
            // matches no measured one.
            : "name:" + name;

    /// <summary>A fault is the engulfed body's box and the box it is inside — a change
    /// that moves either of them has changed the fault, not repeated it.</summary>
    static string EngulfedKey(EngulfedBody fault, IReadOnlyDictionary<string, double[]> boxes) =>
        BoxKey(fault.Inner, boxes) + "|" + BoxKey(fault.Outer, boxes);

    /// <summary>
    /// The axis is part of the key, so the same body skewed on X and on Z counts as two faults.
    /// </summary>
    static string SkewKey(SymmetrySkew fault, IReadOnlyDictionary<string, double[]> boxes) =>
        BoxKey(fault.BodyName, boxes) + "|" + fault.Axis;

    static List<EngulfedBody> FindEngulfed(List<BodyExtent> boxes, double toleranceMm)
    {
        var found = new List<EngulfedBody>();
        foreach (var inner in boxes)
        foreach (var outer in boxes)
        {
            // Bodies are compared by Index, not by name, so two bodies sharing a name still test
            // against each other.
            if (inner.Index == outer.Index) continue;
            // "Engulfed" needs the outer body to be the bigger one.
            if (Volume(inner) > Volume(outer) * EngulfedVolumeShare) continue;
            var clearance = SmallestClearance(inner.BoxMm, outer.BoxMm);
            // A clearance equal to the tolerance does not count; with 0.5 mm, an inner box 0.5 mm
            // from one wall is skipped.
            if (clearance <= toleranceMm) continue;
            // Every qualifying pair is added, so a body nested inside two larger bodies is
            // reported once per outer body.
            found.Add(new EngulfedBody(Name(inner), Name(outer), Math.Round(clearance, 3)));
        }
        return found;
    }

    /// <summary>
    /// Only an axis the body spans at all, whose centre sits off zero by more than the
    /// tolerance but by no more than <see cref="NearlySymmetricShare"/> of the body's width
    /// along it: a body further off is placed to one side, not skewed.
    /// </summary>
    static List<SymmetrySkew> FindSkews(List<BodyExtent> boxes, double toleranceMm)
    {
        var found = new List<SymmetrySkew>();
        foreach (var body in boxes)
        for (var axis = 0; axis < 3; axis++)
        {
            // Boxes hold min values at 0 to 2 and max values at 3 to 5, so axis and axis + 3 are
            // the two ends along the same axis.
            var width = body.BoxMm[axis + 3] - body.BoxMm[axis];
            // A flat or inverted extent is skipped, which also keeps the share test below from
            // accepting a zero width.
            if (width <= 0) continue;
            var offset = Math.Abs((body.BoxMm[axis] + body.BoxMm[axis + 3]) / 2);
            if (offset <= toleranceMm) continue;           // centred enough
            // Example: a body from -49 to 51 has a width of 100 and an offset of 1, which lies
            // between 0.5 and 5, so it is a skew; from 0 to 100 the offset is 50 and it is
            // skipped.
            if (offset > width * NearlySymmetricShare) continue; // off to one side, not skewed
            found.Add(new SymmetrySkew(
                Name(body), AxisNames[axis],
                Math.Round(offset, 3), Math.Round(width, 3),
                Math.Round(body.BoxMm[axis], 3), Math.Round(body.BoxMm[axis + 3], 3)));
        }
        return found;
    }

    /// <summary>
    /// The smallest clearance of <paramref name="inner"/>'s box from any wall of
    /// <paramref name="outer"/>'s box, over all three axes. Positive means the inner box
    /// sits inside the outer one with at least that much room on every side; zero or
    /// negative means it touches or pokes past a wall.
    /// </summary>
    static double SmallestClearance(IReadOnlyList<double> inner, IReadOnlyList<double> outer)
    {
        // Starting at positive infinity lets the first axis always set the minimum.
        var worst = double.PositiveInfinity;
        for (var axis = 0; axis < 3; axis++)
        {
            // Example: inner min 2 with outer min 0 gives 2; inner max 9 with outer max 10 gives
            // 1, so the smaller value, 1, is that axis's clearance.
            var low = inner[axis] - outer[axis];            // positive = clear of the low wall
            var high = outer[axis + 3] - inner[axis + 3];   // positive = clear of the high wall
            worst = Math.Min(worst, Math.Min(low, high));
        }
        return worst;
    }

    /// <summary>
    /// Negative extents are clamped to zero, so an inverted box has zero volume and always passes
    /// the share test as an inner body.
    /// </summary>
    static double Volume(BodyExtent body) =>
        Math.Max(0, body.BoxMm[3] - body.BoxMm[0])
        * Math.Max(0, body.BoxMm[4] - body.BoxMm[1])
        * Math.Max(0, body.BoxMm[5] - body.BoxMm[2]);

    /// <summary>
    /// The fallback name is one-based, so Index 0 shows as Body1.
    /// </summary>
    static string Name(BodyExtent body) =>
        string.IsNullOrWhiteSpace(body.Name) ? $"Body{body.Index + 1}" : body.Name;
}
