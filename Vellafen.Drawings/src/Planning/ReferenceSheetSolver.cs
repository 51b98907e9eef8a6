using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Planning;

// Lays a reference drawing's views out on our sheet. A base view and its
// projections are kept together as one cluster. Views that float free are
// placed near where the reference drew them, without crossing anything already
// placed. The result is each view's seat on the sheet.
internal static class ReferenceSheetSolver
{
    private const int GridCellsAcrossTheLongSide = 120;
    private const int ClusterGridCoarsening = 4;
    private const int ClusterPositionsTried = 80;
    private const double SmallestGridStepMm = 2.5;

    // How far a free view may move from where the reference drew it, as a
    // share of the sheet's long side.
    internal const double ZoneReachOfLongSide = 0.2;

    private static readonly FreePass AsTheReferenceDrawsIt = new(MayShrink: false, Anywhere: false);

    private static readonly FreePass[] FreePasses =
    [
        AsTheReferenceDrawsIt,
        new(MayShrink: true, Anywhere: false),
        new(MayShrink: false, Anywhere: true),
        new(MayShrink: true, Anywhere: true),
    ];

    // The passes that keep each free view near where the reference drew it.
    private static readonly FreePass[] PassesKeepingEachRole = [.. FreePasses.Where(pass => !pass.Anywhere)];

    public static IReadOnlyDictionary<string, ReferenceSeat> Solve(ReferenceSheetTask task) =>
        Solve(task, FreePasses);

    // The same solution, tried only with the passes that keep each free view
    // within reach of where the reference drew it.
    public static IReadOnlyDictionary<string, ReferenceSeat>? SolveKeepingEachRole(ReferenceSheetTask task) =>
        Solve(task, PassesKeepingEachRole);

    // Whether the views fit as the reference draws them: no shrinking and no
    // moving beyond the zone around each view's reference position.
    public static bool HoldsAsTheReferenceDrawsIt(ReferenceSheetTask task) =>
        Solve(task, [AsTheReferenceDrawsIt]) is not null;

    private static IReadOnlyDictionary<string, ReferenceSeat>? Solve(
        ReferenceSheetTask task,
        IReadOnlyList<FreePass> passes)
    {
        var sized = SizedSlots(task);
        // Any slot the estimator gave no footprint makes the whole layout unsolvable rather than
        // placing the rest without it; an empty task also yields null.
        if (sized.Count != task.Slots.Count || sized.Count == 0)
            return null;

        var (width, height) = SheetGeometry.ResolveMm(task.SizeToken);
        var sheet = new Sheet(width, height,
            new SeatingArea(
                RectGeometry.Inset(DrawableAreaResolver.GenerationDrawableRectMm(task.SizeToken), DrawingLayoutConstants.MinViewGapMm),
                task.KeepOutsNormalized.Select(box => new[] { box[0] * width, box[1] * height, box[2] * width, box[3] * height }).ToList(),
                Math.Max(SmallestGridStepMm, Math.Max(width, height) / GridCellsAcrossTheLongSide),
                DrawingLayoutConstants.MinViewGapMm));

        // The anchor is a base view with projections of its own, else any base
        // view; it and its projections move together as one cluster.
        var anchor = sized.FirstOrDefault(item =>
            item.Slot.Seen.Role == ReferenceViewRole.Base && sized.Any(child => child.Slot.Spec.ParentViewId == item.Id)) ??
            sized.FirstOrDefault(item => item.Slot.Seen.Role == ReferenceViewRole.Base);
        // With no base view there is no cluster, so every view is placed as a free view and the
        // cluster offsets reduce to a single zero offset.
        var cluster = anchor is null
            ? new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
            : Cluster(anchor, sized, task.Seen, sheet);
        var free = sized.Where(item => !cluster.ContainsKey(item.Id)).ToList();
        var offsets = ClusterOffsets(cluster, anchor, sheet).ToList();

        // Passes run from strictest to loosest, and for each pass every cluster position is tried
        // before loosening, so the first success is the strictest layout found.
        foreach (var pass in passes)
        {
            foreach (var offset in offsets)
            {
                // Each try starts from fresh copies, so a failed placement of free views leaves
                // nothing behind for the next offset.
                var placed = cluster.ToDictionary(
                    pair => pair.Key, pair => Translate(pair.Value, offset),
                    StringComparer.OrdinalIgnoreCase);
                var scales = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                // Unless the pass places views anywhere, a free view stays on
                // the side of the base view the reference drew it on.
                var sides = pass.Anywhere || anchor is null ? null : new SidesOfTheBase(anchor, placed[anchor.Id], sheet);
                if (PlaceFree(free, placed, scales, sheet,
                        task.SmallerScale / task.Scale, pass, sides))
                    return Seats(placed, scales, task.Scale, sheet, sized);
            }
        }

        return null;
    }

    private sealed record Sheet(double W, double H, SeatingArea Area)
    {
        public double ZoneReach => Math.Max(W, H) * ZoneReachOfLongSide;
    }

    private sealed record Sized(ReferenceSlot Slot, double W, double H, SheetFitEstimator.ViewFootprint Lanes, double Scale)
    {
        public string Id => Slot.Id;
        public bool IsPictorial => Slot.Seen.Role == ReferenceViewRole.Pictorial;
    }

    private static List<Sized> SizedSlots(ReferenceSheetTask task)
    {
        var footprints = SheetFitEstimator.ViewFootprints(task.Slots.Select(slot => slot.Spec).ToList(),
                task.BboxMm, task.Scale, true)
            .ToDictionary(footprint => footprint.Id, StringComparer.OrdinalIgnoreCase);
        return task.Slots
            .Where(slot => footprints.ContainsKey(slot.Id))
            .Select(slot => (slot, footprint: footprints[slot.Id]))
            .Select(pair => new Sized(
                pair.slot, pair.footprint.WidthMm, pair.footprint.HeightMm, pair.footprint,
                pair.slot.Spec.Scale ?? task.Scale))
            .Select(item => item.Slot.Seen.Role == ReferenceViewRole.FlatPattern ? AsItsFlatPattern(item, task) : item)
            // Every view but a pictorial takes a little room around it, so
            // views placed side by side keep clearance between them.
            .Select(item => item.IsPictorial ? item : Padded(item))
            .ToList();
    }

    /// <summary>
    /// Adds 8 mm across each dimension, 4 mm on every side of the view.
    /// </summary>
    private static Sized Padded(Sized item) =>
        item with { W = item.W + 8, H = item.H + 8 };

    // A flat pattern's footprint comes from the part's box: the longest side
    // one way, the other two laid end to end the other way, turned as the
    // reference drew it.
    private static Sized AsItsFlatPattern(Sized flat, ReferenceSheetTask task)
    {
        if (task.BboxMm is null || task.BboxMm.Length < 3)
            return flat;
        // Sides are taken by absolute value and sorted, so a negative or unordered box still gives
        // the longest side first.
        var span = task.BboxMm.Take(3).Select(Math.Abs).OrderByDescending(span => span).ToArray();
        var across = span[0] * task.Scale;
        var along = (span[1] + span[2]) * task.Scale;
        var box = flat.Slot.Seen.Box;
        // The reference box is normalized, so each side is scaled by its sheet's width or height
        // before comparing; a tie counts as taller.
        var taller = RectGeometry.Height(box) * task.Seen.HeightMm >= RectGeometry.Width(box) * task.Seen.WidthMm;
        return flat with { W = taller ? along : across, H = taller ? across : along };
    }

    private static Dictionary<string, double[]> Cluster(
        Sized anchor,
        IReadOnlyList<Sized> sized,
        ReferenceLayoutSheet seen,
        Sheet sheet)
    {
        var boxes = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
        {
            [anchor.Id] = Centred(0, 0, anchor),
        };
        var pending = new Queue<Sized>();
        pending.Enqueue(anchor);
        while (pending.Count > 0)
        {
            var parent = pending.Dequeue();
            // Only projected views join, reached breadth first from the anchor; the ContainsKey
            // check keeps a view from being placed twice when ids repeat or parents loop.
            foreach (var child in sized.Where(item =>
                item.Slot.Seen.Role == ReferenceViewRole.Projected && item.Slot.Spec.ParentViewId == parent.Id && !boxes.ContainsKey(item.Id)))
            {
                // The new box is kept clear of every box placed so far, not only its parent.
                boxes[child.Id] = Beside(boxes[parent.Id], child, child.Slot.Spec.SectionDirection,
                    GapBetween(parent, child, seen, sheet), boxes.Values);
                pending.Enqueue(child);
            }
        }
        return boxes;
    }

    // The gap between two views: the one the engine requires, or the
    // reference's own gap where that is smaller, but never below the minimum
    // view gap.
    private static double GapBetween(Sized parent, Sized child, ReferenceLayoutSheet seen, Sheet sheet)
    {
        var verticalCut = ViewProjectionDirections.ImpliesVerticalCut(child.Slot.Spec.SectionDirection);
        var required = DrawingLayoutConstants.RequiredViewGapMm(
            UnitConvert.MmToMeters(sheet.W), UnitConvert.MmToMeters(sheet.H),
            parent.Lanes.Beside(verticalCut), child.Lanes.Beside(verticalCut));
        var reference = ReferenceGapMm(parent.Slot.Seen.Box, child.Slot.Seen.Box, child.Slot.Spec.SectionDirection, seen);
        // Worked case: engine wants 20 mm, reference shows 12 mm, minimum is 10 mm, giving 12; a
        // reference gap of 3 mm or a negative one gives 10.
        return Math.Max(DrawingLayoutConstants.MinViewGapMm, Math.Min(required, reference ?? required));
    }

    /// <summary>
    /// Uses the child's normalized box edges against the parent's, so a child that overlaps its
    /// parent in the reference yields a negative gap.
    /// </summary>
    private static double? ReferenceGapMm(double[] parent, double[] child, string side, ReferenceLayoutSheet seen) => side switch
    {
        "right_of" => (child[0] - parent[2]) * seen.WidthMm,
        "left_of" => (parent[0] - child[2]) * seen.WidthMm,
        "above" => (child[1] - parent[3]) * seen.HeightMm,
        "below" => (parent[1] - child[3]) * seen.HeightMm,
        _ => null,
    };

    private static double[] Beside(double[] parent, Sized child, string side, double gap, IEnumerable<double[]> taken)
    {
        double[] box = side switch
        {
            "right_of" => Centred(parent[2] + gap + child.W / 2, RectGeometry.CentreY(parent), child),
            "left_of" => Centred(parent[0] - gap - child.W / 2, RectGeometry.CentreY(parent), child),
            "below" => Centred(RectGeometry.CentreX(parent), parent[1] - gap - child.H / 2, child),
            _ => Centred(RectGeometry.CentreX(parent), parent[3] + gap + child.H / 2, child),
        };
        // Two drawn views never cross, whatever the reference made of the page.
        var others = taken.ToList();
        // One pass per other box is enough: each step pushes the box past one crossing box along
        // the same direction, so after as many steps as there are boxes it is either clear or left
        // crossing.
        for (var step = 0; step <= others.Count; step++)
        {
            var cross = others.FirstOrDefault(other => RectGeometry.Intersect(other, box));
            if (cross is null)
                break;
            box = side switch
            {
                "right_of" => RectGeometry.Translate(box, cross[2] + gap - box[0], 0),
                "left_of" => RectGeometry.Translate(box, cross[0] - gap - box[2], 0),
                "below" => RectGeometry.Translate(box, 0, cross[1] - gap - box[3]),
                _ => RectGeometry.Translate(box, 0, cross[3] + gap - box[1]),
            };
        }
        return box;
    }

    private static IEnumerable<double[]> ClusterOffsets(IReadOnlyDictionary<string, double[]> cluster, Sized? anchor, Sheet sheet)
    {
        if (cluster.Count == 0 || anchor is null)
            return [new double[] { 0, 0 }];
        // The offsets move the whole cluster as one rigid block, judged by the box that spans all
        // its views.
        var extent = cluster.Values.Aggregate((left, right) => RectGeometry.Union(left, right));
        var centreMm = new[] { anchor.Slot.Seen.Centre[0] * sheet.W, anchor.Slot.Seen.Centre[1] * sheet.H };
        // The cluster is tried at positions on a coarse grid around where the
        // reference drew its anchor, each nudged to the nearest clear spot.
        return SheetSeating.OffsetsKeeping(extent, centreMm, sheet.Area, sheet.Area.Step * ClusterGridCoarsening)
            .Take(ClusterPositionsTried)
            .Select(offset => ClearOffsetAround(cluster.Values, extent, offset, sheet.Area))
            .Where(offset => offset is not null)
            .Select(offset => offset!)
            .DistinctBy(offset => (offset[0], offset[1]));
    }

    /// <summary>
    /// Each coarse offset is refined on the fine step within three steps; an offset with no clear
    /// spot there is dropped rather than tried as is.
    /// </summary>
    private static double[]? ClearOffsetAround(IEnumerable<double[]> cluster, double[] extent, double[] offset, SeatingArea area) =>
        SheetSeating.OffsetsKeeping(extent, offset, area, area.Step, area.Step * 3)
            .FirstOrDefault(candidate => cluster.All(box => SheetSeating.Clear(Translate(box, candidate), area, Array.Empty<double[]>())));

    private static bool PlaceFree(
        IReadOnlyList<Sized> free,
        Dictionary<string, double[]> placed,
        Dictionary<string, double> scales,
        Sheet sheet,
        double smallerRatio,
        FreePass pass,
        SidesOfTheBase? sides)
    {
        // A pass with no limit places a view wherever its size holds.
        var reach = pass.Anywhere ? double.MaxValue : sheet.ZoneReach;
        foreach (var item in free)
        {
            // The shrunk copy carries the ratio into its scale too; with a sheet scale of 1:2 and
            // a smaller scale of 1:4 the ratio is 0.5, so a 100 by 60 mm view is tried at 50 by 30
            // mm.
            var smaller = item with { W = item.W * smallerRatio, H = item.H * smallerRatio, Scale = item.Scale * smallerRatio };
            // Only pictorial views shrink, and only when the smaller scale really is smaller; the
            // view is first tried at full size.
            var shrinkable = pass.MayShrink && item.IsPictorial && smallerRatio < 1;
            // Free views are placed in slot order and each one blocks those after it, so an early
            // view can take the room a later one needed; any view with no seat fails the whole
            // pass.
            var seat = Nearest(item, placed, sheet, reach, sides)
                ?? (shrinkable ? Nearest(smaller, placed, sheet, reach, sides) : null);
            if (seat is null)
                return false;
            // A seat that came from the shrunk copy records the shrunk scale here.
            placed[item.Id] = seat.Value.Item1;
            scales[item.Id] = seat.Value.Item2.Scale;
        }
        return true;
    }

    private static (double[], Sized)? Nearest(Sized item, Dictionary<string, double[]> placed, Sheet sheet, double reach, SidesOfTheBase? sides)
    {
        var box = SheetSeating.NearestClear(item.W, item.H, MmOf(item.Slot.Seen.Centre, sheet), reach, sheet.Area, placed.Values,
            box => sides?.Keeps(item, box) ?? true);
        return box is null ? null : (box, item);
    }

    private sealed record FreePass(bool MayShrink, bool Anywhere);

    // Keeps a free view on the side of the base view the reference drew it on,
    // along each axis where the reference put its centre outside the base's box.
    private sealed record SidesOfTheBase(Sized Base, double[] Placed, Sheet Sheet)
    {
        private static readonly int[] Axes = [0, 1];

        public bool Keeps(Sized item, double[] box)
        {
            var seen = MmOf(item.Slot.Seen.Centre, Sheet);
            var seenBase = BoxMmOf(Base.Slot.Seen.Box, Sheet);
            // An axis where the reference centre lies within the base's span places no limit on
            // that axis.
            return Axes.All(axis =>
                SideOf(seen[axis], seenBase, axis) is not { } side || new HeldSide(axis, side).HeldBy(box, Placed));
        }

        /// <summary>
        /// Axis 0 compares against the box's left and right edges, axis 1 against its lower and
        /// upper edges.
        /// </summary>
        private static int? SideOf(double centre, double[] box, int axis) =>
            centre > box[axis + 2] ? 1 :
            centre < box[axis] ? -1 : null;
    }

    private static double[] MmOf(double[] normalized, Sheet sheet) =>
        [normalized[0] * sheet.W, normalized[1] * sheet.H];

    private static double[] BoxMmOf(double[] normalized, Sheet sheet) =>
        [normalized[0] * sheet.W, normalized[1] * sheet.H, normalized[2] * sheet.W, normalized[3] * sheet.H];

    private static double[] Centred(double x, double y, Sized item) =>
        [x - item.W / 2, y - item.H / 2, x + item.W / 2, y + item.H / 2];

    private static double[] Translate(double[] box, double[] offset) =>
        RectGeometry.Translate(box, offset[0], offset[1]);

    private static IReadOnlyDictionary<string, ReferenceSeat> Seats(
        IReadOnlyDictionary<string, double[]> placed,
        IReadOnlyDictionary<string, double> scales,
        double sheetScale,
        Sheet sheet,
        IReadOnlyList<Sized> sized) =>
        sized.ToDictionary(item => item.Id, item =>
            new ReferenceSeat(
                [RectGeometry.CentreX(placed[item.Id]) / sheet.W, RectGeometry.CentreY(placed[item.Id]) / sheet.H],
                OwnScale(scales.TryGetValue(item.Id, out var scale) ? scale : item.Scale, sheetScale)),
            StringComparer.OrdinalIgnoreCase);

    private static double? OwnScale(double scale, double sheetScale) =>
        Math.Abs(scale - sheetScale) > 0.001 ? scale : null;
}
