using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Places annotation labels in lanes around a drawing view's outline: each
/// label is given a side, each side is packed along its edge in up to three
/// lanes, and what still overlaps afterwards is counted.
///
/// View outline, label boxes and leader ends are in metres, one shared frame.
///
/// Pure geometry - no SolidWorks dependency - so the rules are unit-tested on
/// their own.
/// </summary>
public static class AnnotationLaneSolver
{
    /// <summary>
    /// The first lane's clearance from the view edge, to its inner face.
    /// </summary>
    public const double BaseGapMetres = 0.01;

    /// <summary>Clear space between adjacent lanes.</summary>
    public const double LaneGapMetres = 0.003;

    /// <summary>The number of lanes an edge packs its labels into.</summary>
    public const int MaxLanes = 3;

    /// <summary>The least gap along the edge between two labels in one lane.</summary>
    public const double MinAlongGapMetres = 0.002;

    /// <summary>The most solve passes a caller runs.</summary>
    public const int MaxSolvePasses = 3;

    /// <summary>The lane rank of a callout's label.</summary>
    public const int LaneRankCallout = 0;

    /// <summary>The lane rank of a size dimension's label.</summary>
    public const int LaneRankSize = 1;

    /// <summary>The lane rank of an overall dimension's label.</summary>
    public const int LaneRankOverall = 2;

    /// <summary>How far inside the view outline a text's centre must sit to count as printed over the view.</summary>
    public const double TextOverGeometryMargin = 0.005;

    // Below this a label has not moved.
    private const double MoveEpsilonMetres = 0.0005;

    /// <summary>
    /// The longest a label may travel from where the engine put it before the
    /// move has to earn its place (RevertMovesLongerThanTheyAreWorth).
    /// </summary>
    public const double MaxRelocationMetres = 0.022;

    /// <summary>How many lane steps outwards a label may take to clear a keep-out zone.</summary>
    public const int MaxKeepOutEscalations = 4;

    // The same generic measurement fallback used to reserve a text box, so a
    // label without its own box is measured like the engine reserved it.
    public static readonly double DefaultTextWidthMetres = DimensionTextMetrics.Extent(DimensionTextMetrics.DefaultCharHeightMetres, null).Item1;
    /// <summary>
    /// Both default sizes are measured once, when the type is first used.
    /// </summary>
    public static readonly double DefaultTextHeightMetres = DimensionTextMetrics.Extent(DimensionTextMetrics.DefaultCharHeightMetres, null).Item2;

    private static readonly double[] DefaultTextBox = { 0, 0, DefaultTextWidthMetres, DefaultTextHeightMetres };

    /// <summary>The sheet border margin used when the caller gives none.</summary>
    public static readonly double SheetEdgeMarginMetres = DrawingLayoutConstants.EdgeMarginMetres;

    private static readonly Side[] SidePreference = { Side.Bottom, Side.Top, Side.Left, Side.Right };

    public sealed class Item
    {
        public string Id { get; init; } = "";

        /// <summary>The spot the engine put the label at.</summary>
        public double[] Position { get; init; } = Array.Empty<double>();

        /// <summary>What the engine reserved for it: x0,y0,x1,y1.</summary>
        public double[]? TextBox { get; init; }

        /// <summary>
        /// Where the callout's leader points, when it has one. Without it the
        /// label is measured from where its text sits instead.
        /// </summary>
        public double[]? Anchor { get; init; }

        /// <summary>Whether the label's side must be solved whatever its measurement says.</summary>
        public bool NeedsRelocation { get; init; }

        /// <summary>
        /// The label's generation-time rank (LaneRankCallout, LaneRankSize,
        /// LaneRankOverall): the lane the pack tries first.
        /// </summary>
        public int LaneRank { get; init; }

        /// <summary>
        /// The measured span of a dimension, whose dimension line is packed
        /// along with its text. Null for anything that is not a dimension.
        /// </summary>
        public MeasuredSpan? Span { get; init; }
    }

    /// <summary>A label changed its place.</summary>
    public sealed class Move
    {
        public string Id { get; init; } = "";

        /// <summary>Where the label must end up (the new label position).</summary>
        public double[] NewPosition { get; init; } = Array.Empty<double>();

        /// <summary>Why the label moved, for the facts.</summary>
        public string Reason { get; init; } = "";
    }

    /// <summary>
    /// The solver's verdict: the moves, and the counts measured after them.
    /// </summary>
    public sealed class Solution
    {
        /// <summary>Pairs of final label boxes that still overlap.</summary>
        public int ResidualOverlaps { get; init; }

        /// <summary>Final label boxes that still sit in a keep-out zone.</summary>
        public int ResidualKeepOutHits { get; init; }

        /// <summary>Final label boxes whose text prints over the view.</summary>
        public int ResidualTextsOverTheView { get; init; }

        public List<Move> Moves { get; init; } = new();

        /// <summary>
        /// Sides whose lanes could not hold the labels placed against them,
        /// as tokens: left, right, top, bottom.
        /// </summary>
        public IReadOnlyList<string> OverCapacitySides { get; init; } = Array.Empty<string>();

        /// <summary>True when nothing overlaps, nothing is in a keep-out, no text is over the view and every side fits.</summary>
        public bool Clean => ResidualOverlaps == 0
            && ResidualKeepOutHits == 0
            && ResidualTextsOverTheView == 0
            && OverCapacitySides.Count == 0;
    }

    sealed class Placement
    {
        public Item Item = null!;
        public int Lane;
        public double Along;
        public double[] Box = null!;
        public double[] Final = null!;
    }

    enum Side
    {
        Left,
        Right,
        Top,
        Bottom,
    }

    /// <summary>Whether a text box's centre sits inside the view outline.</summary>
    public static bool PrintsOverTheView(double[] textBox, double[] viewOutline) =>
        RectGeometry.CentreIsInside(textBox, viewOutline, TextOverGeometryMargin);

    /// <summary>
    /// Assigns each label a side, re-solves only the sides that need it and
    /// returns the moves with the counts measured after them.
    /// </summary>
    public static Solution Solve(double[] viewOutline, IReadOnlyList<Item> items, double sheetW = 0, double sheetH = 0, double? borderMarginMetres = null, IReadOnlyList<double[]>? keepOuts = null)
    {
        double borderMargin = borderMarginMetres ?? SheetEdgeMarginMetres;
        var empty = new Solution();
        // An empty solution has every count at zero, so it reports Clean.
        if (viewOutline is null || viewOutline.Length < 4 || items is null || items.Count == 0)
            return empty;

        // Items without at least two position values are dropped. They get no move and do not take
        // part in the residual counts.
        var placed = items.Where(i => i.Position is { Length: >= 2 }).ToList();
        if (placed.Count == 0)
            return empty;

        // This is a mutable map. Rebalance rewrites entries later, so every lookup after Rebalance
        // sees the reassigned side.
        var sides = placed.ToDictionary(i => i, i => NearestUsableSide(viewOutline, i, keepOuts));
        var needsSolving = SidesNeedingSolve(viewOutline, placed, sides, keepOuts);
        foreach (var item in placed)
        {
            if (item.NeedsRelocation)
                needsSolving.Add(sides[item]);
            // When a keep-out pushed the label off the side its origin points at, that side has to
            // be packed even if nothing there overlaps yet.
            if (sides[item] != AssignSide(viewOutline, Origin(item)))
                needsSolving.Add(sides[item]);
            if (LeaderLength(item) > DrawingLayoutConstants.MaxLeaderMetres)
                needsSolving.Add(sides[item]);
        }
        foreach (var side in SidesWithCrossingLeaders(placed, sides))
            needsSolving.Add(side);

        // Rebalance can add sides to needsSolving. It must run before the unsolved boxes are
        // collected below, or a drained side's labels would be counted twice.
        var reassigned = Rebalance(viewOutline, placed, sides, needsSolving);
        var moves = new List<Move>();
        var overCapacitySides = new List<string>();
        var finalBoxes = new List<double[]>();
        // Labels on sides that are not re-solved keep their engine box. They are still added here
        // so the residual counts cover every label, not only the moved ones.
        foreach (var item in placed.Where(i => !needsSolving.Contains(sides[i])))
            finalBoxes.Add(BoxOf(item));

        // Sides are solved in enum order (left, right, top, bottom), so the moves and tokens come
        // out in a stable order.
        foreach (var side in needsSolving.OrderBy(s => s))
        {
            var sideItems = placed.Where(i => sides[i] == side).ToList();
            if (sideItems.Count == 0)
                continue;

            var placements = SolveSide(viewOutline, side, sideItems, sheetW, sheetH, borderMargin, keepOuts, out bool overCapacity);
            if (overCapacity)
                overCapacitySides.Add(SideToken(side));
            UncrossLeaders(placements);
            RevertMovesLongerThanTheyAreWorth(viewOutline, placements, keepOuts, reassigned.ToReadOnlySet());

            foreach (var p in placements)
            {
                // A dimension whose line the move would drag into the view stays put
                if (p.Item.Span?.MovesItsLineInto(viewOutline, BoxCentre(p.Item), RectGeometry.Centre(p.Final)) ?? false)
                {
                    finalBoxes.Add(BoxOf(p.Item));
                    continue;
                }

                finalBoxes.Add(p.Final);
                double offsetX = p.Item.Position[0] - (p.Box[0] + p.Box[2]) / 2;
                double offsetY = p.Item.Position[1] - (p.Box[1] + p.Box[3]) / 2;
                // Keep the label's offset from its own box centre. For example, position (0.100,
                // 0.050) with box centre (0.100, 0.052) gives offset (0, -0.002); a final box
                // centred on (0.120, 0.030) then yields a new position of (0.120, 0.028).
                var newPosition = new[] { (p.Final[0] + p.Final[2]) / 2 + offsetX, (p.Final[1] + p.Final[3]) / 2 + offsetY };
                if (Math.Abs(newPosition[0] - p.Item.Position[0]) > MoveEpsilonMetres
                    || Math.Abs(newPosition[1] - p.Item.Position[1]) > MoveEpsilonMetres)
                {
                    moves.Add(new Move
                    {
                        Id = p.Item.Id,
                        NewPosition = newPosition,
                        Reason = reassigned.Contains(p.Item)
                            ? $"{SideToken(side)} lane {p.Lane + 1}: its own edge was full, so it moved to the adjacent edge"
                            : $"{SideToken(side)} lane {p.Lane + 1}: spaced along the view edge (wide, not far)",
                    });
                }
            }
        }

        return new Solution
        {
            Moves = moves,
            ResidualOverlaps = CountOverlaps(finalBoxes),
            ResidualKeepOutHits = keepOuts is null ? 0 : finalBoxes.Count(b => keepOuts.Any(k => k is { Length: >= 4 } && RectGeometry.Intersect(b, k))),
            ResidualTextsOverTheView = finalBoxes.Count(b => PrintsOverTheView(b, viewOutline)),
            OverCapacitySides = overCapacitySides,
        };
    }

    /// <summary>How many pairs of line segments properly cross (interior intersection).</summary>
    public static int CrossingPairs(IReadOnlyList<(double[] A, double[] B)> leaders)
    {
        int n = 0;
        for (int i = 0; i < leaders.Count; i++)
        {
            for (int j = i + 1; j < leaders.Count; j++)
            {
                if (SegmentsCross(leaders[i].A, leaders[i].B, leaders[j].A, leaders[j].B))
                    n++;
            }
        }
        return n;
    }

    static IEnumerable<Side> SidesWithCrossingLeaders(List<Item> placed, Dictionary<Item, Side> sides)
    {
        var leaders = placed.Where(b => b.Anchor?.Length >= 2 && b.Position?.Length >= 2).ToList();
        for (int i = 0; i < leaders.Count; i++)
        {
            for (int j = i + 1; j < leaders.Count; j++)
            {
                if (sides[leaders[i]] == sides[leaders[j]]
                    && SegmentsCross(leaders[i].Anchor!, leaders[i].Position, leaders[j].Anchor!, leaders[j].Position))
                {
                    // The same side can be yielded once per crossing pair. The caller adds the
                    // sides to a set, so duplicates are harmless.
                    yield return sides[leaders[i]];
                }
            }
        }
    }

    static void UncrossLeaders(List<Placement> placements)
    {
        var leaders = placements.Where(p => p.Item.Anchor?.Length >= 2).ToList();
        // Each pass swaps at most one pair and then restarts the scan. The pass count is bounded
        // by the number of leaders, so repeated swaps cannot loop forever.
        for (int iteration = 0; iteration < leaders.Count; iteration++)
        {
            bool changed = false;
            for (int i = 0; i < leaders.Count && !changed; i++)
            {
                for (int j = i + 1; j < leaders.Count && !changed; j++)
                {
                    var a = leaders[i];
                    var b = leaders[j];
                    if (!SegmentsCross(a.Item.Anchor!, Centre(a.Final), b.Item.Anchor!, Centre(b.Final)))
                        continue;
                    // The two labels trade centres but keep their own sizes. The swap is rejected
                    // if the moved boxes would hit each other or any other label on the side.
                    var movedA = BoxCenteredOn(a.Final, Centre(b.Final));
                    var movedB = BoxCenteredOn(b.Final, Centre(a.Final));
                    if (RectGeometry.Intersect(movedA, movedB)
                        || placements.Any(p => p != a && p != b && (RectGeometry.Intersect(movedA, p.Final) || RectGeometry.Intersect(movedB, p.Final))))
                        continue;
                    a.Final = movedA;
                    b.Final = movedB;
                    changed = true;
                }
            }
            if (!changed)
                break;
        }
    }

    static double[] Centre(double[] box) => new[] { (box[0] + box[2]) / 2, (box[1] + box[3]) / 2 };

    static double[] BoxCenteredOn(double[] box, double[] centre)
    {
        var halfw = (box[2] - box[0]) / 2;
        var halfh = (box[3] - box[1]) / 2;
        return new[] { centre[0] - halfw, centre[1] - halfh, centre[0] + halfw, centre[1] + halfh };
    }

    static bool SegmentsCross(double[] p1, double[] p2, double[] p3, double[] p4)
    {
        // Proper (interior) crossing only; touching at an endpoint is not a crossing
        static double Cross(double[] o, double[] e, double[] f) =>
            (e[0] - o[0]) * (f[1] - o[1]) - (e[1] - o[1]) * (f[0] - o[0]);

        // The signs must be strictly opposite on both segments. Collinear or touching endpoints
        // give a zero product and so never count as a crossing.
        double c1 = Cross(p3, p4, p1);
        double c2 = Cross(p3, p4, p2);
        double c3 = Cross(p1, p2, p3);
        double c4 = Cross(p1, p2, p4);

        return ((c1 > 0 && c2 < 0) || (c1 < 0 && c2 > 0))
            && ((c3 > 0 && c4 < 0) || (c3 < 0 && c4 > 0));
    }

    /// <summary>
    /// Puts a label back where the engine had it when its move went further
    /// than MaxRelocationMetres without bringing it closer to its anchor (or,
    /// without an anchor, closer to the view), provided the old place is clear
    /// of the keep-out zones and of the other labels. Labels moved to another
    /// edge, and labels whose old place prints over the view, keep their move.
    /// </summary>
    static void RevertMovesLongerThanTheyAreWorth(double[] o, List<Placement> placements, IReadOnlyList<double[]>? keepOuts, IReadOnlySet<Item> reassignedToAnotherEdge)
    {
        foreach (var p in placements)
        {
            // Labels moved to another edge never revert; their old place is on the wrong side.
            if (reassignedToAnotherEdge.Contains(p.Item))
                continue;

            double[] stay = BoxOf(p.Item);
            if (PrintsOverTheView(stay, o))
                continue;

            double[] was = BoxCentre(p.Item);
            double[] now = new[] { (p.Final[0] + p.Final[2]) / 2, (p.Final[1] + p.Final[3]) / 2 };
            if (Math.Sqrt(Square(now[0] - was[0]) + Square(now[1] - was[1])) <= MaxRelocationMetres)
                continue;

            double[]? anchor = p.Item.Anchor;
            // Without an anchor, "closer" means the final centre is nearer the view rectangle than
            // the old box centre.
            bool closer = anchor is { Length: >= 2 }
                ? Math.Sqrt(Square(now[0] - anchor[0]) + Square(now[1] - anchor[1]))
                    < Math.Sqrt(Square(was[0] - anchor[0]) + Square(was[1] - anchor[1]))
                : DistanceOutsideOutline(o, p.Final) < DistanceOutsideOutline(o, stay);
            if (closer)
                continue;

            if (keepOuts is not null && keepOuts.Any(k => k is { Length: >= 4 } && RectGeometry.Intersect(stay, k)))
                continue;
            // Reverting is skipped if the old box would hit any other label's current final box on
            // this side.
            if (placements.Any(other => !ReferenceEquals(other, p) && RectGeometry.Intersect(stay, other.Final)))
                continue;

            p.Final = stay;
        }
    }

    /// <summary>
    /// How far outside the view rectangle a box's centre sits - 0 inside it.
    /// </summary>
    static double DistanceOutsideOutline(double[] o, double[] box)
    {
        double cx = (box[0] + box[2]) / 2, cy = (box[1] + box[3]) / 2;
        double dx = Math.Max(0, Math.Max(o[0] - cx, cx - o[2]));
        double dy = Math.Max(0, Math.Max(o[1] - cy, cy - o[3]));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// The side the label's origin points at, unless its lane-0 landing there
    /// sits in a keep-out; then the unblocked side whose lane-0 landing is
    /// nearest the label's centre.
    /// </summary>
    static Side NearestUsableSide(double[] o, Item item, IReadOnlyList<double[]>? keepOuts)
    {
        var assigned = AssignSide(o, Origin(item));
        if (!LandingIsBlocked(o, assigned, item, keepOuts))
            return assigned;

        // When every side's landing is blocked, the label keeps the side its origin points at.
        var best = assigned;
        var bestDist = double.MaxValue;
        // The comparison is strict, so on equal distances the earlier side in SidePreference wins.
        foreach (Side candidate in SidePreference)
        {
            if (LandingIsBlocked(o, candidate, item, keepOuts))
                continue;

            double[] landing = LaneZeroCentre(o, candidate, item);
            // Distance is measured from the engine box centre, not from the anchor.
            double distance = Math.Sqrt(Square(landing[0] - (BoxOf(item)[0] + BoxOf(item)[2]) / 2)
                                        + Square(landing[1] - (BoxOf(item)[1] + BoxOf(item)[3]) / 2));
            if (distance < bestDist)
            {
                bestDist = distance;
                best = candidate;
            }
        }
        return best;
    }

    static double Square(double value) => value * value;

    /// <summary>
    /// Whether a proposed side's lane-0 landing sits inside a keep-out
    /// </summary>
    static bool LandingIsBlocked(double[] o, Side side, Item item, IReadOnlyList<double[]>? keepOuts)
    {
        if (keepOuts is not { Count: > 0 })
            return false;

        var box = BoxOf(item);
        double[] landing = LaneZeroCentre(o, side, item);
        double halfw = (box[2] - box[0]) / 2;
        double halfh = (box[3] - box[1]) / 2;
        var landingBox = new[] { landing[0] - halfw, landing[1] - halfh, landing[0] + halfw, landing[1] + halfh };
        return keepOuts.Any(k => k is { Length: >= 4 } && RectGeometry.Intersect(landingBox, k));
    }

    static double[] LaneZeroCentre(double[] o, Side side, Item item)
    {
        var box = BoxOf(item);
        var o2 = Origin(item);
        bool beside = side is Side.Left or Side.Right;
        double across = BaseGapMetres + (beside ? box[2] - box[0] : box[3] - box[1]) / 2;
        return side switch
        {
            Side.Left => new[] { o[0] - across, o2[1] },
            Side.Right => new[] { o[2] + across, o2[1] },
            Side.Bottom => new[] { o2[0], o[1] - across },
            _ => new[] { o2[0], o[3] + across },
        };
    }

    /// <summary>
    /// Which side of the view a point is on, by the dominant axis of its offset
    /// from the view's centre, scaled by the view's half extents. A tie
    /// resolves to the x axis.
    /// </summary>
    static Side AssignSide(double[] o, double[] pos)
    {
        double ox = (o[0] + o[2]) / 2, oy = (o[1] + o[3]) / 2;
        // The tiny floor keeps a zero-width or zero-height outline from dividing by zero.
        double hw = Math.Max(0.000000001, (o[2] - o[0]) / 2);
        double hh = Math.Max(0.000000001, (o[3] - o[1]) / 2);
        double dx = (pos[0] - ox) / hw;
        double dy = (pos[1] - oy) / hh;
        // For example, a view from (-0.1,-0.05) to (0.1,0.05) and a point at (0.1,0.05) give dx =
        // 1 and dy = 1. The tie goes to the x axis, so the point is on the Right side.
        return Math.Abs(dx) >= Math.Abs(dy) ? (dx >= 0 ? Side.Right : Side.Left) : (dy >= 0 ? Side.Top : Side.Bottom);
    }

    /// <summary>
    /// The sides whose labels are not where they may stay: in a keep-out,
    /// inside the view or too far out from it, past the ends of the edge, or
    /// overlapping another label (or its dimension line).
    /// </summary>
    static HashSet<Side> SidesNeedingSolve(double[] o, List<Item> items, Dictionary<Item, Side> sides, IReadOnlyList<double[]>? keepOuts)
    {
        var result = new HashSet<Side>();
        if (keepOuts is { Count: > 0 })
        {
            foreach (var item in items)
            {
                var box = BoxOf(item);
                if (keepOuts.Any(k => k is { Length: >= 4 } && RectGeometry.Intersect(box, k)))
                    result.Add(sides[item]);
            }
        }

        foreach (var item in items)
        {
            var side = sides[item];
            var box = BoxOf(item);
            double offAxis = OffAxisDistance(o, side, box);
            // Labels with an anchor are exempt from the too-far-out test. A leader lets them sit
            // further from the view.
            bool tooFarOut = item.Anchor is not { Length: >= 2 }
                && offAxis > MaxOffAxisMetres(side, items.Where(i => sides[i] == side));
            // A negative off-axis distance means the box reaches over the view edge on its own
            // side.
            if (offAxis < 0 || tooFarOut || PrintsOverTheView(box, o))
            {
                result.Add(side);
                continue;
            }

            bool vertical = side is Side.Left or Side.Right;
            var (min, max) = AlongRange(o, side, items.Where(i => sides[i] == side));
            double half = vertical ? (box[3] - box[1]) / 2 : (box[2] - box[0]) / 2;
            double along = Along(Origin(item), vertical);
            if (along - half < min || along + half > max)
                result.Add(side);
        }

        for (int i = 0; i < items.Count; i++)
        {
            var box = BoxOf(items[i]);
            for (int j = i + 1; j < items.Count; j++)
            {
                if (RectGeometry.Intersect(box, BoxOf(items[j])) || DimensionLinesRunAlongEachOther(items[i], items[j]))
                {
                    result.Add(sides[items[i]]);
                    result.Add(sides[items[j]]);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Moves labels off full edges to an adjacent edge that can take them,
    /// the cheapest move first, and returns the labels it moved.
    /// </summary>
    static HashSet<Item> Rebalance(double[] o, List<Item> placed, Dictionary<Item, Side> sides, HashSet<Side> needsSolving)
    {
        var reassigned = new HashSet<Item>();
        // Each step moves exactly one label. The step count is bounded by the number of labels,
        // and the loop also stops as soon as no edge is full or no label fits anywhere.
        for (int step = 0; step < placed.Count; step++)
        {
            var overCapacity = Enum.GetValues<Side>()
                .Where(side => EdgeIsFull(o, placed, sides, side))
                .OrderBy(side => Slack(o, placed, sides, side))
                .ToList();
            if (overCapacity.Count == 0)
                break;

            var from = overCapacity[0];
            // Only the two edges adjacent to the full one are tried. A candidate must fit in the
            // target's slack and must not push that target over capacity.
            var move = placed.Where(item => sides[item] == from)
                .SelectMany(item => RebalanceTargets(from).Select(target => (item, target)))
                .Select(a => (a.item, a.target, extent: AlongExtent(a.item, a.target)))
                .Where(a => Slack(o, placed, sides, a.target) >= a.extent)
                .Where(a => !WouldOverfill(o, placed, sides, a.target, a.item))
                .Select(a => (a.item, a.target, cost: Distance(BoxCentre(a.item), LaneZeroCentre(o, a.target, a.item))))
                .OrderBy(a => a.cost)
                .Select(a => (a.item, a.target))
                .FirstOrDefault();
            if (move.item is null)
                break;

            // Both the drained edge and the receiving edge must be re-packed.
            needsSolving.Add(from);
            needsSolving.Add(move.target);
            sides[move.item] = move.target;
            reassigned.Add(move.item);
        }
        return reassigned;
    }

    static double Slack(double[] o, List<Item> placed, Dictionary<Item, Side> sides, Side side)
    {
        var sideItems = placed.Where(item => sides[item] == side).ToList();
        bool vertical = side is Side.Left or Side.Right;
        return AnnotationLaneCapacity.Slack(vertical ? o[3] - o[1] : o[2] - o[0], sideItems.Select(item => AlongExtent(item, side)), MinAlongGapMetres);
    }

    static double AlongExtent(Item item, Side side)
    {
        var box = BoxOf(item);
        return side is Side.Left or Side.Right ? box[3] - box[1] : box[2] - box[0];
    }

    static Side[] RebalanceTargets(Side side) =>
        side is Side.Left or Side.Right ? new[] { Side.Bottom, Side.Top } : new[] { Side.Left, Side.Right };

    static double Distance(double[] a, double[] b) => Math.Sqrt(Square(a[0] - b[0]) + Square(a[1] - b[1]));

    /// <summary>
    /// A side's whole band depth for its thickest text: the base gap, then
    /// every lane with the gap between them.
    /// </summary>
    public static double BandDepthMetres(double thickestTextMetres) =>
        LaneStackMetres(thickestTextMetres > 0 ? thickestTextMetres : DefaultTextWidthMetres);

    /// <summary>
    /// This is the depth of three lanes: the base gap, two lanes each with a lane gap after it, and
    /// the outermost lane. With a 0.005 extent: 0.01 + 2 × (0.005 + 0.003) + 0.005 = 0.031.
    /// </summary>
    static double LaneStackMetres(double acrossMetres) => BaseGapMetres + 2 * (acrossMetres + LaneGapMetres) + acrossMetres;

    /// <summary>
    /// A label box's extent ACROSS an edge: beside edges take its width,
    /// top and bottom edges its height
    /// </summary>
    static double AcrossEdgeExtent(double[] box, Side side) =>
        side is Side.Left or Side.Right ? box[2] - box[0] : box[3] - box[1];

    /// <summary>
    /// How far out from the view a label on this edge may sit: the lane stack
    /// for the edge's thickest text, or for the generic text box when the
    /// edge has none.
    /// </summary>
    static double MaxOffAxisMetres(Side side, IEnumerable<Item> sideItems) =>
        LaneStackMetres(sideItems.Select(item => AcrossEdgeExtent(BoxOf(item), side))
            .Where(extent => extent > 0).DefaultIfEmpty(AcrossEdgeExtent(DefaultTextBox, side)).Max());

    static double OffAxisDistance(double[] o, Side side, double[] box) => side switch
    {
        Side.Left => o[0] - box[2],
        Side.Right => box[0] - o[2],
        Side.Bottom => o[1] - box[3],
        _ => box[1] - o[3],
    };

    /// <summary>
    /// Packs a side's labels along its edge, in the order of their origins:
    /// each goes into the first lane from its own rank outwards (then the
    /// inner ones) where it clears the lane's last label, a dimension's line
    /// included. With no such lane it is pushed along the least filled lane,
    /// and the edge is over capacity when that pushes it past the edge's end.
    /// </summary>
    static List<Placement> PackAlongEdge(double[] o, Side side, IReadOnlyList<Item> items, out bool overCapacity)
    {
        overCapacity = false;
        bool vertical = side is Side.Left or Side.Right;
        var (lo, hi) = AlongRange(o, side, items);
        var placed = new List<Placement>();

        // The far end of what each lane holds so far
        var seat = new[] { double.MinValue, double.MinValue, double.MinValue };

        foreach (var item in items.OrderBy(i => Along(Origin(i), vertical)))
        {
            var box = BoxOf(item);
            double half = vertical ? (box[3] - box[1]) / 2 : (box[2] - box[0]) / 2;
            double along = Clamp(Along(Origin(item), vertical), lo + half, hi - half);
            var lineRun = DimensionLineAlong(item, vertical);
            // The start reaches back to the dimension line's low end. This way the line, not just
            // the text, clears the previous label in the lane.
            double start = Math.Min(along - half, lineRun?.Low ?? double.PositiveInfinity);

            int lane = -1;
            // Out-of-range ranks are clamped to lanes 0 through 2.
            int preferred = Math.Max(0, Math.Min(item.LaneRank, MaxLanes - 1));
            for (int candidate = preferred; candidate < MaxLanes && lane < 0; candidate++)
            {
                if (start >= seat[candidate] + MinAlongGapMetres)
                    lane = candidate;
            }
            for (int candidate = 0; candidate < preferred && lane < 0; candidate++)
            {
                if (start >= seat[candidate] + MinAlongGapMetres)
                    lane = candidate;
            }

            // No lane is free, so the label is pushed along the emptiest lane. It keeps that lane
            // even when it is over capacity.
            if (lane < 0)
            {
                lane = 0;
                for (int candidate = 1; candidate < MaxLanes; candidate++)
                {
                    if (seat[candidate] < seat[lane])
                        lane = candidate;
                }
                along = Math.Max(along, seat[lane] + MinAlongGapMetres + half);
                // The edge is also over capacity when the pushed label's dimension line still
                // starts before the lane's seat.
                if (along > hi - half + MoveEpsilonMetres || lineRun?.Low < seat[lane] + MinAlongGapMetres)
                    overCapacity = true;
            }

            // The seat covers the dimension line's far end, so the next label in the lane clears
            // the line too.
            seat[lane] = Math.Max(along + half, lineRun?.High ?? double.NegativeInfinity);
            placed.Add(new Placement { Item = item, Lane = lane, Along = along, Box = box });
        }
        return placed;
    }

    /// <summary>
    /// Whether two dimensions' lines run along the same line and overlap
    /// along it.
    /// </summary>
    static bool DimensionLinesRunAlongEachOther(Item one, Item other)
    {
        if (one.Span is not { } first || other.Span is not { } second)
            return false;

        var across = AnnotationBandSlots.AcrossItsLine(first);
        if (across == default || AnnotationBandSlots.AcrossItsLine(second) != across)
            return false;

        bool beside = across == AnnotationBandSlots.Sides.Beside;
        // Tips must lie within one lane gap of each other across the line to count as the same
        // line.
        if (Math.Abs(Along(first.First.Tip, !beside) - Along(second.First.Tip, !beside)) >= LaneGapMetres)
            return false;

        var firstRun = DimensionLineAlong(one, beside);
        var secondRun = DimensionLineAlong(other, beside);
        // The overlap test is strict, so runs that only touch at an end do not count.
        return firstRun is { } a && secondRun is { } b && a.Low < b.High && b.Low < a.High;
    }

    /// <summary>
    /// A dimension's line extent along the edge: the span of its dimension
    /// line pieces' endpoints and both tips, or null when the item is not a
    /// measured span whose line runs along this edge.
    /// </summary>
    static (double Low, double High)? DimensionLineAlong(Item item, bool vertical)
    {
        var span = item.Span;
        if (span is null || AnnotationBandSlots.AcrossItsLine(span) != (vertical ? AnnotationBandSlots.Sides.Beside : AnnotationBandSlots.Sides.AboveOrBelow))
            return null;

        double low = double.PositiveInfinity, high = double.NegativeInfinity;
        foreach (double[] point in span.DimensionLine.SelectMany(piece => new[] { piece.Start, piece.End })
            .Append(span.First.Tip).Append(span.Second.Tip))
        {
            double along = Along(point, vertical);
            low = Math.Min(low, along);
            high = Math.Max(high, along);
        }
        return (low, high);
    }

    static bool WouldOverfill(double[] o, List<Item> placed, Dictionary<Item, Side> sides, Side target, Item incoming)
    {
        var sideItems = placed.Where(item => sides[item] == target).Append(incoming).ToList();
        // Every check re-packs the whole target side. Cost grows with the number of labels per
        // side.
        PackAlongEdge(o, target, sideItems, out bool overCapacity);
        return overCapacity;
    }

    static bool EdgeIsFull(double[] o, List<Item> placed, Dictionary<Item, Side> sides, Side side)
    {
        var sideItems = placed.Where(item => sides[item] == side).ToList();
        if (sideItems.Count == 0)
            return false;
        PackAlongEdge(o, side, sideItems, out bool overCapacity);
        return overCapacity;
    }

    /// <summary>
    /// Packs a side's labels along the edge, then sets each one in its lane,
    /// stepping it outwards by whole lanes (within the band) while it still
    /// sits in a keep-out zone, and keeping the place with the least
    /// intrusion.
    /// </summary>
    static List<Placement> SolveSide(double[] o, Side side, List<Item> items, double sheetW, double sheetH, double borderMarginMetres, IReadOnlyList<double[]>? keepOuts, out bool overCapacity)
    {
        bool vertical = side is Side.Left or Side.Right;
        var placed = PackAlongEdge(o, side, items, out overCapacity);

        // Each lane's thickest label across the edge sets where the next lane starts
        var laneExtent = new double[MaxLanes];
        foreach (var p in placed)
        {
            double tall = vertical ? p.Box[2] - p.Box[0] : p.Box[3] - p.Box[1];
            if (tall > laneExtent[p.Lane])
                laneExtent[p.Lane] = tall;
        }
        double origin = BaseGapMetres;
        var laneOrigin = new double[MaxLanes];
        for (int lane = 0; lane < MaxLanes; lane++)
        {
            laneOrigin[lane] = origin;
            // Empty lanes take up no depth, so a used outer lane moves inward to sit next to the
            // last used one.
            if (placed.Any(p => p.Lane == lane))
                origin += laneExtent[lane] + LaneGapMetres;
        }
        // When every lane extent is zero, BandDepthMetres falls back to the default text width.
        double band = BandDepthMetres(laneExtent.DefaultIfEmpty(0).Max());

        foreach (var p in placed)
        {
            double acrossHalf = (vertical ? p.Box[2] - p.Box[0] : p.Box[3] - p.Box[1]) / 2;
            double alongHalf = (vertical ? p.Box[3] - p.Box[1] : p.Box[2] - p.Box[0]) / 2;
            double halfX = vertical ? acrossHalf : alongHalf;
            double halfY = vertical ? alongHalf : acrossHalf;
            double laneStep = 2 * acrossHalf + LaneGapMetres;

            double[]? best = null;
            double bestCost = double.MaxValue;
            for (int expand = 0; expand <= MaxKeepOutEscalations; expand++)
            {
                double offAxis = laneOrigin[p.Lane] + acrossHalf + expand * laneStep;
                // The base lane placement (expand 0) is always tried, even when it lies beyond the
                // band. Only the escalations are cut off at the band.
                if (expand > 0 && offAxis + acrossHalf > band + MoveEpsilonMetres)
                    break;
                double[] pos = side switch
                {
                    Side.Left => new[] { o[0] - offAxis, p.Along },
                    Side.Right => new[] { o[2] + offAxis, p.Along },
                    Side.Bottom => new[] { p.Along, o[1] - offAxis },
                    _ => new[] { p.Along, o[3] + offAxis },
                };
                // The centre stays on the sheet, inside its border margin
                if (sheetW > 0 && sheetH > 0)
                {
                    pos[0] = ClampOnSheet(pos[0], halfX, sheetW, borderMarginMetres);
                    pos[1] = ClampOnSheet(pos[1], halfY, sheetH, borderMarginMetres);
                }
                var final = new[] { pos[0] - halfX, pos[1] - halfY, pos[0] + halfX, pos[1] + halfY };
                double cost = IntrusionArea(final, keepOuts);
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = final;
                }
                // The first placement clear of all keep-outs is kept; later lanes are not looked
                // at.
                if (cost <= 0)
                    break;
            }
            // The first try always sets best when its cost is finite, because any finite cost is
            // below MaxValue.
            p.Final = best!;
        }
        return placed;
    }

    /// <summary>
    /// Total area by which a candidate box overlaps the keep-out zones; 0 when
    /// it is clear of all of them.
    /// </summary>
    internal static double IntrusionArea(double[] box, IReadOnlyList<double[]>? keepOuts)
    {
        if (keepOuts is null)
            return 0;
        double score = 0;
        foreach (var k in keepOuts)
        {
            if (k is null || k.Length < 4)
                continue;
            // For example, box (0,0,2,2) and keep-out (1,1,3,3) give ix = 1 and iy = 1, adding 1
            // to the score. Touching boxes give zero and add nothing.
            double ix = Math.Min(box[2], k[2]) - Math.Max(box[0], k[0]);
            double iy = Math.Min(box[3], k[3]) - Math.Max(box[1], k[1]);
            if (ix > 0 && iy > 0)
                score += ix * iy;
        }
        return score;
    }

    static int CountOverlaps(List<double[]> boxes)
    {
        int n = 0;
        for (int i = 0; i < boxes.Count; i++)
            for (int j = i + 1; j < boxes.Count; j++)
                if (RectGeometry.Intersect(boxes[i], boxes[j]))
                    n++;
        return n;
    }

    static double Along(double[] pos, bool vertical) => vertical ? pos[1] : pos[0];

    /// <summary>
    /// How far along the edge its labels may reach: the view's own span,
    /// widened on each end by the longest label on the edge.
    /// </summary>
    static (double min, double max) AlongRange(double[] o, Side side, IEnumerable<Item> sideItems)
    {
        bool vertical = side is Side.Left or Side.Right;
        double min = vertical ? o[1] : o[0], max = vertical ? o[3] : o[2];

        // The along range is widened by the longest label on the side, so labels may overhang the
        // view's ends by that much.
        double maxLabel = sideItems.Select(item => vertical ? BoxOf(item)[3] - BoxOf(item)[1] : BoxOf(item)[2] - BoxOf(item)[0]).DefaultIfEmpty(0).Max();
        return (min - maxLabel, max + maxLabel);
    }

    /// <summary>
    /// When the range is inverted (the label is longer than the room), the midpoint is returned
    /// instead of either bound.
    /// </summary>
    static double Clamp(double value, double lo, double hi) => lo > hi ? (lo + hi) / 2 : Math.Max(lo, Math.Min(hi, value));

    static double ClampOnSheet(double value, double halfBox, double extent, double margin)
    {
        double lo = margin + halfBox, hi = extent - margin - halfBox;
        // When the box is wider than the sheet minus its margins, the centre goes to the middle of
        // the sheet.
        return lo > hi ? (lo + hi) / 2 : Math.Max(lo, Math.Min(hi, value));
    }

    static double[] Origin(Item item) => item.Anchor is { Length: >= 2 } a ? new[] { a[0], a[1] } : BoxCentre(item);

    static double LeaderLength(Item item)
    {
        if (item.Anchor is not { Length: >= 2 })
            return 0;
        var c = BoxCentre(item);
        return Math.Sqrt(Square(c[0] - item.Anchor[0]) + Square(c[1] - item.Anchor[1]));
    }

    static double[] BoxCentre(Item item) => RectGeometry.Centre(BoxOf(item));

    static double[] BoxOf(Item item) =>
        item.TextBox is { Length: >= 4 } t ? t :
        // A label with no reserved box gets the generic text box around its position
        new[] { item.Position[0] - DefaultTextWidthMetres / 2, item.Position[1] - DefaultTextHeightMetres / 2,
            item.Position[0] + DefaultTextWidthMetres / 2, item.Position[1] + DefaultTextHeightMetres / 2 };

    static string SideToken(Side side) => side switch
    {
        Side.Left => "left",
        Side.Right => "right",
        Side.Top => "top",
        _ => "bottom",
    };
}
