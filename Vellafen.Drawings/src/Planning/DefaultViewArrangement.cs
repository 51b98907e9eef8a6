using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Families;
using static Vellafen.Drawings.Contracts.ProjectionFrames;
using static Vellafen.Drawings.Execution.RectGeometry;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// How to draw a set of views when the user did not say how.
///
/// A profile's family table holds the named arrangement as ordinary data: whether it draws a
/// pictorial view, which side of the front view a side view sits on, which corner the pictorial
/// view takes, the display mode it is shown in, and the gaps between the views.
/// </summary>
/// <param name="DrawsAPictorial">Whether leaving viewOf unsaid also draws a pictorial (isometric) view of the model.</param>
/// <param name="SideViewSide">The side of the front view a side view is placed on -- "right" or "left". Fixing it fixes the whole frame.</param>
/// <param name="PictorialCorner">The sheet corner the pictorial view sits in when leaving the placement unsaid.</param>
/// <param name="PictorialDisplayMode">The display mode the pictorial view is shown in when leaving its display mode unsaid, such as "hlv" (hidden lines visible) or "shaded". Must name a display mode <see cref="ViewDisplayModes"/> can achieve; checked when the arrangement is read.</param>
/// <param name="SideGapOfDrawableWidth">The gap between the front view and a side view when final spacing starts closing, as a share of the drawable area's width. Zero means flush.</param>
/// <param name="PlanGapOfDrawableHeight">The gap between the front view and a plan view as a share of the drawable area's height, by the same rule.</param>
public sealed record DefaultViewArrangement(
    bool DrawsAPictorial,
    ViewPlacement SideViewSide,
    SheetCorner PictorialCorner,
    string PictorialDisplayMode,
    double SideGapOfDrawableWidth,
    double PlanGapOfDrawableHeight)
{
    /// <summary>
    /// The number of discrete steps from the asked-for gaps back to flush: each closing pass
    /// simply reduces the gaps one step, and those passes are counted.
    /// </summary>
    private const int ClosingSteps = 3;

    /// <summary>No clearance: the pictorial view sits flush with the border.</summary>
    private const double FlushWithTheBorder = 0.0;

    /// <summary>
    /// Applies when the standard has learned nothing and no reference sheet shows how its views
    /// are laid out.
    /// </summary>
    public static bool Applies(CompanyDrawingStandard standard, ReferenceSheet? reference) =>
        standard.LearnedNothing && reference is null;

    /// <summary>
    /// The family table's named arrangement for a drafting-standard id, or an error saying what
    /// is missing -- the table is the one place the arrangement's values live.
    /// </summary>
    public static DefaultViewArrangement For(string draftingStandard)
    {
        var family = FamilyTables.ForDraftingStandard(draftingStandard);
        var drawsAPictorial = family.Flag(FamilyClauses.ArrangementDrawsAPictorial);
        var sideViewSide = PlacedBy(family.Text(FamilyClauses.ArrangementSideViewSide));
        // The side must be right or left. Any other placement, or text PlacedBy cannot read, is
        // rejected here so a bad table fails on reading rather than on drawing.
        if (sideViewSide is not (ViewPlacement.Right or ViewPlacement.Left))
        {
            throw new InvalidOperationException($"{FamilyClauses.ArrangementSideViewSide.Name} in {family.ResourceName} must name the side of the front a side view sits on: right or left.");
        }

        // A corner that cannot be parsed gives null and stops the read. The pattern also binds the
        // non-null corner used below.
        var pictorialCorner = SheetCorner.Parse(family.Text(FamilyClauses.ArrangementPictorialCorner));
        if (pictorialCorner is not { } corner)
        {
            throw new InvalidOperationException($"{FamilyClauses.ArrangementPictorialCorner.Name} in {family.ResourceName} must name a sheet corner, such as top_right.");
        }

        // The mode text is stored as written, not as the resolved mode, so views carry the family
        // table's own spelling.
        var pictorialDisplayMode = family.Text(FamilyClauses.ArrangementPictorialDisplayMode);
        // The display mode is checked once here, so ShowingThePictorial can copy it onto views
        // without resolving it again.
        if (!ViewDisplayModes.TryResolve(pictorialDisplayMode, out _, out _))
        {
            throw new InvalidOperationException($"{FamilyClauses.ArrangementPictorialDisplayMode.Name} in {family.ResourceName} must name a display mode: wireframe, hlv (hidden lines visible), hlr (hidden lines removed), shaded, shaded_edges.");
        }

        // The gaps are not range-checked here. Zero gives flush spacing from the first closing
        // pass onward.
        var sideGap = family.Number(FamilyClauses.ArrangementSideGapOfDrawableWidth);
        var planGap = family.Number(FamilyClauses.ArrangementPlanGapOfDrawableHeight);

        // sideViewSide.Value cannot fail here because the check above proved it is right or left.
        return new DefaultViewArrangement(drawsAPictorial, sideViewSide.Value, corner, pictorialDisplayMode, sideGap, planGap);
    }

    /// <summary>
    /// Shows every isometric view in the arrangement's display mode, when the user left the
    /// pictorial view's display mode unsaid.
    ///
    /// Only when no isometric view in the request names a display mode of its own: the user's own
    /// choice stays theirs.
    /// </summary>
    public List<DrawingViewSpec> ShowingThePictorial(List<DrawingViewSpec> views, DrawingRequest? request) =>
        SaysHowThePictorialIsShown(request)
            ? views
            : views
                .Select(view => DrawingViewKinds.Is(view.Kind, "isometric")
                    ? view with { DisplayMode = PictorialDisplayMode }
                    : view)
                .ToList();

    /// <summary>
    /// A null request, or one with no isometric view naming a resolvable mode, counts as unsaid,
    /// and the arrangement's mode is then applied. An isometric view whose mode does not resolve
    /// does not count as the user's choice.
    /// </summary>
    private static bool SaysHowThePictorialIsShown(DrawingRequest? request) =>
        request?.WithOnlyTheViewsTheUserSaid().Views?
            .Any(view => DrawingViewKinds.Is(view.Kind, "isometric")
                && ViewDisplayModes.TryResolve(view.DisplayMode, out _, out _))
            == true;

    /// <summary>The sheet corner the plan's pictorial view would be seated in, when the plan was arranged by the server's defaults; otherwise none.</summary>
    public static SheetCorner? PictorialCornerOf(DrawingPlan plan) =>
        plan.Meta.ArrangedByDefaults ? For(plan.Meta.Standard).PictorialCorner : null;

    /// <summary>
    /// The arrangement the plan says it was drawn with -- the named arrangement for the plan's
    /// standard, arranged over its views only when the plan was arranged by defaults (the flag in
    /// <see cref="DrawingMeta"/>); otherwise none.
    /// </summary>
    public static DefaultViewArrangement? Of(DrawingPlan plan) =>
        plan is { Meta.ArrangedByDefaults: true }
            ? For(plan.Meta.Standard).Arranging(plan.Sheets.SelectMany(sheet => sheet.Views))
            : null;

    /// <summary>
    /// The arrangement at work among these views, or none when they hold no orthographic view.
    /// </summary>
    public DefaultViewArrangement? Arranging(IEnumerable<DrawingViewSpec> views) =>
        views.Any(view => DrawingViewKinds.IsOrthographic(view.Kind)) ? this : null;

    /// <summary>
    /// The placement kind of a side view on the arrangement's side of the front view, in the
    /// given projection frame.
    /// </summary>
    public string SideView(bool firstAngle) => PlacementKind(SideViewSide, firstAngle);

    /// <summary>
    /// The gap between the front view and each other view while final spacing closes, from the
    /// arrangement's gaps down to none at all.
    /// </summary>
    public IEnumerable<ViewSpacing> ClosingUp(double drawableWidth, double drawableHeight) =>
        Enumerable.Range(0, ClosingSteps + 1)
            .Select(step => (ClosingSteps - step) / (double)ClosingSteps)
            .Select(share => new ViewSpacing(
                drawableWidth * SideGapOfDrawableWidth * share,
                drawableHeight * PlanGapOfDrawableHeight * share));

    /// <summary>
    /// The views' whole group seated beside the pictorial view in the arrangement's corner --
    /// first with the pictorial view kept the border clearance off the border, then flush with
    /// it -- or none when no placement of the pictorial view leaves a room that holds the group.
    /// </summary>
    public SeatedBesideThePictorial? SeatBesideThePictorial(
        IReadOnlyList<double[]> views,
        double pictorialWidth,
        double pictorialHeight,
        double[] room,
        double borderClearance,
        double gap)
    {
        // The clearance placement is tried before the flush one. The first placement that seats
        // the group wins, and null means neither does.
        return InItsCorner(room, pictorialWidth, pictorialHeight, borderClearance)
                .Select(pictorial => SeatBesideThePictorial(views, pictorial, room, gap))
                .FirstOrDefault(seated => seated is not null);
    }

    /// <summary>
    /// The first placement of the pictorial view in the arrangement's corner -- the border
    /// clearance off the border, then flush with it -- that <paramref name="settles"/> accepts,
    /// or none.
    /// </summary>
    public double[]? PictorialInItsCorner(
        double[] room,
        double pictorialWidth,
        double pictorialHeight,
        double borderClearance,
        Func<double[], bool> settles) =>
        InItsCorner(room, pictorialWidth, pictorialHeight, borderClearance).FirstOrDefault(settles);

    /// <summary>The pictorial view's box in the arrangement's corner, kept the border clearance off the border and then flush with it.</summary>
    private IEnumerable<double[]> InItsCorner(double[] room, double pictorialWidth, double pictorialHeight, double borderClearance) =>
        new[] { borderClearance, FlushWithTheBorder }
            .Select(clearance => PictorialCorner.Box(room, pictorialWidth, pictorialHeight, clearance));

    /// <summary>
    /// The offset, as [dx, dy], that brings the views' whole group toward the drawable area's
    /// horizontal midline: no sideways move, or a sideways move off a keep-out above it that
    /// leaves every view standing clear, each with the farthest drop that still settles. A
    /// candidate replaces the one kept only when it comes more than a step closer to the midline.
    /// </summary>
    /// <param name="settles">
    /// Whether a view moved from its box to the other box still settles -- asked view by view as
    /// the group drops.
    /// </param>
    public static double[] TowardTheSheetsMiddle(
        IReadOnlyList<double[]> group,
        double[] drawable,
        IReadOnlyList<double[]> keepOuts,
        double gap,
        Func<double[], bool> standsClear,
        Func<double[], double[], bool> settles,
        double step)
    {
        // LINQ's Aggregate without a seed throws on an empty sequence, so the group must hold at
        // least one view.
        var union = group.Aggregate(Union);
        // The unmoved offset 0 is prepended so it is the first candidate and the one kept on ties.
        // A sideways move replaces it only when it ends more than one step closer to the midline,
        // which keeps small gains from shifting the group. Sideways candidates where any view
        // fails standsClear are dropped before their drop is worked out.
        return SidewaysOffWhatHoldsItUp(union, keepOuts, gap)
            .Where(dx => group.All(box => standsClear(Translate(box, dx, 0))))
            .Prepend(0.0)
            .Select(dx => new[]
            {
                dx,
                DownTowardTheSheetsMiddle(group.Select(box => Translate(box, dx, 0)).ToList(), drawable, settles, step),
            })
            .Aggregate((nearest, next) =>
                OffTheMiddle(union, next, drawable) < OffTheMiddle(union, nearest, drawable) - step ? next : nearest);
    }

    /// <summary>
    /// The horizontal moves that take the group clear, by the gap, of each keep-out lying below
    /// its bottom edge and overlapping it sideways -- smallest move first.
    /// </summary>
    private static IEnumerable<double> SidewaysOffWhatHoldsItUp(double[] group, IReadOnlyList<double[]> keepOuts, double gap) =>
        keepOuts
            .Where(zone => zone[3] <= group[1]
                && zone[0] < group[2] + gap
                && zone[2] > group[0] - gap)
            .SelectMany(zone => new[] { zone[0] - gap - group[2], zone[2] + gap - group[0] })
            .OrderBy(Math.Abs);

    /// <summary>The distance from the drawable area's horizontal midline to the group's midline moved by the offset's vertical part.</summary>
    private static double OffTheMiddle(double[] group, double[] offset, double[] drawable) =>
        Math.Abs(CentreY(group) + offset[1] - CentreY(drawable));

    /// <summary>
    /// How far straight down <paramref name="group"/> comes toward the drawable area's horizontal
    /// midline while every view still settles (<paramref name="settles"/>): 0 when the group's
    /// midline is not above the drawable area's, otherwise the largest drop of the down-going
    /// sequence before the first one that does not settle, as a negative offset.
    /// </summary>
    private static double DownTowardTheSheetsMiddle(
        IReadOnlyList<double[]> group,
        double[] drawable,
        Func<double[], double[], bool> settles,
        double step)
    {
        // A negative value means the group's centre sits above the drawable area's centre. For
        // example, a drawable centre at 100 and a group centre at 130 give -30, so drops are tried
        // up to 30.
        var overshoot = CentreY(drawable) - CentreY(group.Aggregate(Union));
        // A group centred on or below the midline is never moved, since this only brings groups
        // down.
        if (overshoot >= 0)
        {
            return 0;
        }

        var drop = 0.0;
        foreach (var candidate in Drops(-overshoot, step))
        {
            // The first drop where any view fails to settle ends the search. Larger drops are
            // never tried after it, even if they would settle again.
            if (!group.All(box => settles(box, Translate(box, 0, -candidate))))
            {
                break;
            }

            // The drop is kept as a negative y offset because moving down lowers y.
            drop = -candidate;
        }

        return drop;
    }

    /// <summary>Every down-going drop back as far as <paramref name="furthest"/>, ending at <paramref name="furthest"/> itself.</summary>
    private static IEnumerable<double> Drops(double furthest, double step)
    {
        // This yields step, 2·step, and so on while below furthest, then furthest itself, so the
        // drop never passes the midline. For example, furthest 2.5 and step 1 give 1, 2, 2.5. When
        // furthest is no more than step, only furthest is tried.
        for (var drop = step; drop < furthest; drop += step)
        {
            yield return drop;
        }

        yield return furthest;
    }

    /// <summary>
    /// Seats the views' whole group centred in the largest room beside this pictorial view, kept
    /// the gap off it, that holds the group -- or none when the pictorial view does not fit the
    /// room or no room holds the group.
    /// </summary>
    private SeatedBesideThePictorial? SeatBesideThePictorial(
        IReadOnlyList<double[]> views,
        double[] pictorial,
        double[] room,
        double gap)
    {
        // A pictorial box that spills out of the room rules out this placement, and the caller
        // then tries the flush one.
        if (!Contains(room, pictorial))
        {
            return null;
        }

        // The group is handled as one union box, so it keeps its internal layout and only moves as
        // a whole.
        var group = views.Aggregate(Union);
        // A negative inset grows the pictorial box by the gap on every side, so a room beside it
        // keeps that gap. Larger rooms are tried first. The group is centred in each room and kept
        // only if its moved box lies wholly inside.
        return RoomsBeside(room, Inset(pictorial, -gap))
            .OrderByDescending(beside => Width(beside) * Height(beside))
            .Select(beside => (
                beside,
                seat: new SeatedBesideThePictorial(
                    CentreX(beside) - CentreX(group),
                    CentreY(beside) - CentreY(group),
                    pictorial)))
            .Where(seat => Contains(seat.beside, Translate(group, seat.seat.Dx, seat.seat.Dy)))
            .Select(seat => seat.seat)
            .FirstOrDefault();
    }

    /// <summary>
    /// The two rooms beside <paramref name="reserved"/>: the room's part on the far side of it
    /// from the corner horizontally, then vertically.
    /// </summary>
    private IEnumerable<double[]> RoomsBeside(double[] room, double[] reserved)
    {
        // Boxes are [left, bottom, right, top] with y growing upward. A right-hand corner leaves
        // its free room to the left of the reserved box, and a top corner leaves it below. Each
        // room spans the whole room in the other direction, so the two rooms overlap.
        yield return PictorialCorner.Right
            ? new[] { room[0], room[1], reserved[0], room[3] }
            : new[] { reserved[2], room[1], room[2], room[3] };
        // The vertical room comes second, so when two rooms have equal area the horizontal one
        // wins the stable descending sort.
        yield return PictorialCorner.Top
            ? new[] { room[0], room[1], room[2], reserved[1] }
            : new[] { room[0], reserved[3], room[2], room[3] };
    }
}
