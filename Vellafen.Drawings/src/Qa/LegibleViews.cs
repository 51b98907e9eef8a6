/*
 * Decides whether the views on a sheet may be drawn at a larger scale when they cover too little
 * of it, and checks single proposed layout edits against the same rules. Both public entry points
 * refuse drawings that replay their reference exactly, then measure the sheet into seats (one per
 * named view with an outline), a room inside the border with regions to avoid, the current scale
 * and a normalised gap. Plan walks candidate scales from largest down, spreads or packs the grown
 * views, shifts them into free room, and turns the first fit into a sheet-scale edit followed by
 * one move per view. Weigh sends one edit to a checker for sheet scale, view scale or a move.
 * Boxes are [left, bottom, right, top] as fractions of the sheet, turned into metres only where
 * the isometric is seated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// Keeps the views legible.
/// </summary>
public static class LegibleViews
{
    /// <summary>
    /// Anchors this close, as a fraction of the sheet, share a lane in Lanes. Each anchor is
    /// compared with the first anchor of the open lane, so a run of anchors that are each slightly
    /// apart cannot chain a lane wider than this.
    /// </summary>
    private const double AlignedWithin = 0.002;
    /// <summary>
    /// Number of halvings in Spread's bisection; each one halves the interval, so 24 steps narrow
    /// it to about growth divided by 16.7 million.
    /// </summary>
    private const int SpreadSearchSteps = 24;

    /// <summary>
    /// The tool names Weigh has a checker for, matched without regard to case.
    /// </summary>
    public static readonly IReadOnlySet<string> WeighedTools = new HashSet<string>(["set_sheet_scale", "set_drawing_view_scale", "move_drawing_view"], StringComparer.OrdinalIgnoreCase).ToReadOnlySet();

    /// <summary>True unless this drawing recreates its reference exactly, keeping its layout as drawn.</summary>
    public static bool MayRelayout(DrawingPlan? plan)
    {
        // The null-conditional chain makes a missing plan, program or replay all count as not
        // exact, so relayout is then allowed.
        Contracts.Program.ReferenceReplay? replay = plan?.Program?.Replay;
        return !(replay is { Exact: true });
    }

    /// <summary>The repairs that lift the views from too small a share of the sheet; empty when the sheet needs none, you may not have them, or no arrangement that keeps the repair data-safe can be drawn.</summary>
    public static IReadOnlyList<ReadabilityRepair> Plan(DrawingLayoutSnapshot sheet, DrawingPlan? plan)
    {
        if (!MayRelayout(plan))
        {
            return [];
        }
        Measurement? measured = Measured(sheet, plan);
        // Nothing is proposed when the sheet cannot be measured, when the views already cover
        // enough of it, or when any view carries a section cut, because a sheet rescale touches
        // every view and would re-cut that section.
        if (measured is null || ViewCoverage.IsLegible(ViewCoverage.ShareOfSheet(sheet)) || measured.Seats.Any(seat => seat.CutsASection))
        {
            return [];
        }
        // Rungs come largest first, so the first rung whose grown views can be arranged wins.
        // Growth is rung over current scale: drawn at 0.5 and tried at 1 gives growth 2. When no
        // rung arranges, the result is empty.
        return SheetRungs(sheet, plan, measured.DrawnAt)
            .Select(rung => Arranged(measured, rung / measured.DrawnAt) is { } anchors
                ? Requests(measured.Seats, anchors, measured.DrawnAt, rung)
                : null)
            .FirstOrDefault(repairs => repairs is not null) ?? [];
    }

    /// <summary>Whether a proposed edit is a layout change the rule above can check, and against what it would leave.</summary>
    public static WeighedLayout Weigh(DrawingLayoutSnapshot sheet, DrawingPlan? plan, DrawingEditRequest proposal)
    {
        if (!MayRelayout(plan))
        {
            return WeighedLayout.Refused("this drawing recreates its reference, whose layout it keeps as drawn");
        }
        Measurement? measured = Measured(sheet, plan);
        if (measured is null)
        {
            return WeighedLayout.Refused("the sheet's views, border or scale could not be measured, so no layout change can be checked");
        }
        // The section check runs before dispatch on the tool, so even a plain move of a sectioned
        // view is refused.
        Seat? recut = Recut(measured, proposal);
        if (recut is not null)
        {
            return WeighedLayout.Refused(
                $"view '{recut.View.Name}' carries a section cut: rescaling or moving it re-cuts the section and re-imports its dimensions, which would change the sheet's content");
        }
        // The tool is lower-cased before matching, and any other tool is refused with its own name
        // in the reason.
        return proposal.Tool.ToLowerInvariant() switch
        {
            "set_sheet_scale" => WeighSheetScale(sheet, plan, measured, proposal),
            "set_drawing_view_scale" => WeighViewScale(sheet, plan, measured, proposal),
            "move_drawing_view" => WeighMove(measured, proposal),
            _ => WeighedLayout.Refused($"{proposal.Tool} is not a layout change this pass weighs"),
        };
    }

    /// <summary>What the pass reads off the sheet as it stands.</summary>
    private static Measurement? Measured(DrawingLayoutSnapshot sheet, DrawingPlan? plan)
    {
        SheetLayoutInfo? raw_sheet = sheet.Sheet;
        // The sheet's width and height later divide the gap, and the scale divides every rung, so
        // missing or non-positive values stop the measurement.
        if (raw_sheet is null || raw_sheet.WidthMetres <= 0 || raw_sheet.HeightMetres <= 0 ||
            raw_sheet.ScaleDecimal is not { } drawn_at || drawn_at <= 0)
        {
            return null;
        }
        // Views without a name or with fewer than four outline numbers are dropped. The order of
        // this list fixes every index used later: anchors, the pictorial's index and the requests.
        var seats = sheet.Views
            .Where(view => !string.IsNullOrWhiteSpace(view.Name) && view.Outline is { Length: >= 4 })
            .Select(SeatOf)
            .ToList();
        // When no view follows the sheet scale, a sheet rescale would grow nothing, so nothing is
        // measured.
        if (seats.Count == 0 || seats.All(seat => !seat.FollowsTheSheet))
        {
            return null;
        }
        DrawableAreaResolver.Result drawable = DrawableAreaResolver.Resolve(sheet, plan);
        if (LayoutIssueDetector.BorderOf(drawable) is not { } border_zone)
        {
            return null;
        }
        // The geometry's clearance, as a fraction of the sheet.
        double[] gap = [DrawingLayoutConstants.MinViewGapMetres / raw_sheet.WidthMetres, DrawingLayoutConstants.MinViewGapMetres / raw_sheet.HeightMetres];
        // The isometric is seated by the arrangement only when the plan has one and exactly one
        // seat is a planned isometric; with none or several, Placed centres the whole group in
        // free room instead.
        DefaultViewArrangement? space = DefaultViewArrangement.Of(plan);
        return new Measurement(
            seats,
            new Room(border_zone, Taken(sheet, drawable.FormatRegions, plan!).ToList()),
            drawn_at,
            gap,
            space is null
                ? null
                : PictorialsOf(seats, plan!) is [var at]
                    ? new CorneredPictorial(at, space, raw_sheet.WidthMetres, raw_sheet.HeightMetres)
                    : null);
    }

    /// <summary>The seats of the sheet's isometrics: the planned views that ask one, worked out from the plan rather than read off the drawing.</summary>
    private static List<int> PictorialsOf(IReadOnlyList<Seat> seats, DrawingPlan plan)
    {
        // Isometric ids come from every planned sheet, not only the one matched to this snapshot,
        // and are matched case-insensitively against each seat's planned id.
        HashSet<string> pictorial_ids = (plan?.Sheets ?? [])
            .SelectMany(planned => planned.Views)
            .Where(view => view.Id is not null && DrawingViewKinds.Is(view.Kind, "isometric"))
            .Select(view => view.Id!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Returns positions in the seat list, not view ids.
        return seats
            .Select((seat, index) => (seat, index))
            .Where(entry => entry.seat.View.PlannedId is { } planned && pictorial_ids.Contains(planned))
            .Select(entry => entry.index)
            .ToList();
    }

    // --- Weighed layout changes ---

    private static WeighedLayout WeighSheetScale(DrawingLayoutSnapshot sheet, DrawingPlan? plan, Measurement measured, DrawingEditRequest proposal)
    {
        // Only the scales Plan itself would try are accepted: above the current one, capped by the
        // ceiling and by any view already drawn larger.
        List<double> rungs = [.. SheetRungs(sheet, plan, measured.DrawnAt)];
        if (proposal.Scale is { } asked && rungs.Any(rung => SheetGeometry.SameScale(rung, asked)))
        {
            // The ladder's own value is used rather than the asked one, so the edit carries the
            // exact rung that SameScale matched.
            double scale = rungs.First(candidate => SheetGeometry.SameScale(candidate, asked));
            return Arranged(measured, scale / measured.DrawnAt) is { } anchors
                ? new WeighedLayout(Requests(measured.Seats, anchors, measured.DrawnAt, scale), null)
                : WeighedLayout.Refused($"at {PlanScaleDisplay(scale)} the views do not fit inside the border clear of the title block, " +
                    $"the tables and each other, so the sheet stays at {PlanScaleDisplay(measured.DrawnAt)}");
        }
        // Reasons are tried in order: a user-requested scale, then no rung at all, then the list
        // of rungs that would be accepted.
        string why = plan?.Meta.RequestedScale is { } requested
            ? $"the user asked for {PlanScaleDisplay(requested)}, so the scale stays"
            : rungs.Count == 0
                ? $"the sheet is already at {PlanScaleDisplay(measured.DrawnAt)}, the largest scale this standard draws it at"
                : $"only a larger scale on the standard's ladder is weighed here: {string.Join(", ", rungs.Select(PlanScaleDisplay))}";
        return WeighedLayout.Refused(why);
    }

    private static WeighedLayout WeighViewScale(DrawingLayoutSnapshot sheet, DrawingPlan? plan, Measurement measured, DrawingEditRequest proposal)
    {
        // A scale the user asked for locks every view's scale as well as the sheet's.
        if (plan?.Meta.RequestedScale is { } asked)
        {
            return WeighedLayout.Refused($"the user asked for {PlanScaleDisplay(asked)}, so the views keep their scales");
        }
        Seat? seat = Named(measured, proposal.ViewName);
        if (seat is null)
        {
            return WeighedLayout.Refused($"no view named '{proposal.ViewName}' is on the sheet");
        }
        // A view without its own positive scale is treated as drawn at the sheet's scale.
        double drawn_at = seat.View.ScaleDecimal is > 0 ? seat.View.ScaleDecimal.Value : measured.DrawnAt;
        // Rungs with zero as the current scale yields every ladder rung up to the ceiling, so its
        // maximum is the largest sheet scale allowed; with none it falls back to the view's own
        // scale, which then refuses every proposal.
        double sheet_scale = Rungs(sheet, plan, 0).DefaultIfEmpty(drawn_at).Max();
        // The 1.001 factors give a 0.1% tolerance: drawn at 0.5, a proposal of 0.5004 is not
        // larger and is refused. The ladder check uses the full ladder, with the ceiling applied
        // separately.
        if (proposal.Scale is not { } scale || scale <= drawn_at * 1.001 || scale > sheet_scale * 1.001 || !Ladder(sheet, plan).Any(rung => SheetGeometry.SameScale(rung, scale)))
        {
            return WeighedLayout.Refused($"a view is only enlarged here, to a scale on the standard's ladder above {PlanScaleDisplay(drawn_at)} and no larger than {PlanScaleDisplay(sheet_scale)}");
        }
        // Only its own scale changes: it grows about its anchor.
        (_, double[] box) = Resized(seat with { FollowsTheSheet = true }, seat.Anchor, scale / drawn_at);
        // Forcing FollowsTheSheet makes Resized grow even a view with its own scale; Clear then
        // tests the grown box against the border, the taken regions and the other views where they
        // stand now.
        return Clear(measured, seat, box)
            ? new WeighedLayout(new[] { new ReadabilityRepair(proposal, $"view '{seat.View.Name}' drawn larger") }, null)
            : WeighedLayout.Refused($"at {PlanScaleDisplay(scale)} view '{seat.View.Name}' would leave the border or land on the title " +
                "block, a table or another view where it stands; move it to room first");
    }

    private static WeighedLayout WeighMove(Measurement measured, DrawingEditRequest proposal)
    {
        Seat? seat = Named(measured, proposal.ViewName);
        if (seat is null)
        {
            return WeighedLayout.Refused($"no view named '{proposal.ViewName}' is on the sheet");
        }
        double[]? centre = proposal.Center;
        if (centre is not { Length: >= 2 })
        {
            return WeighedLayout.Refused("move_drawing_view needs a center [x, y]");
        }
        // The box moves by the anchor's displacement, so it keeps its offset from the anchor:
        // anchor [0.3, 0.4] and centre [0.5, 0.4] shift the box by 0.2 in x.
        double[] annotated = RectGeometry.Translate(seat.Annotated, centre[0] - seat.Anchor[0], centre[1] - seat.Anchor[1]);
        return Clear(measured, seat, annotated)
            ? new WeighedLayout(new[] { new ReadabilityRepair(proposal, $"view '{seat.View.Name}' moved") }, null)
            : WeighedLayout.Refused($"centred at [{centre[0]:0.###}, {centre[1]:0.###}] view '{seat.View.Name}' would leave the border " +
                "or land on the title block, a table or another view");
    }

    /// <summary>The view carrying a section cut that the proposal would change, if any.</summary>
    private static Seat? Recut(Measurement measured, DrawingEditRequest proposal) => proposal.Tool?.ToLowerInvariant() switch
    {
        // Rescaling the sheet touches every view.
        "set_sheet_scale" => measured.Seats.FirstOrDefault(seat => seat.CutsASection),
        _ => Named(measured, proposal.ViewName) is { CutsASection: true } seat ? seat : null,
    };

    /// <summary>
    /// Every seat has a non-blank name, so a null or blank name finds no seat; with duplicate names
    /// the first seat in sheet order wins.
    /// </summary>
    private static Seat? Named(Measurement measured, string? name) =>
        measured.Seats.FirstOrDefault(seat => string.Equals(seat.View.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a view, with the box it would occupy, stays in the border and off everything already there.</summary>
    private static bool Clear(Measurement measured, Seat moving, double[] box) =>
        measured.Room.Holds(new[] { box }) && measured.Seats.Where(other => !ReferenceEquals(other, moving)).All(other => !RectGeometry.Intersect(box, other.Annotated));

    // --- The measurements --

    private sealed record Seat(ViewLayoutInfo View, double[] Anchor, double[] Outline, double[] Annotated, bool FollowsTheSheet)
    {
        /// <summary>
        /// A null or empty list of section lines counts as no cut.
        /// </summary>
        public bool CutsASection => View.SectionLines is { Count: > 0 };
    }

    /// <summary>Where the sheet's views may stand: its border, with the drawing's own exclusion zones already cleared away.</summary>
    private sealed record Room(SheetFormatCatalog.Zone Border, IReadOnlyList<double[]> Taken)
    {
        /// <summary>
        /// Boxes may touch the border edges; every box must lie inside the border and clear of
        /// every taken region.
        /// </summary>
        public bool Holds(IReadOnlyList<double[]> boxes) =>
            boxes.All(box => box[0] >= Border.Left && box[2] <= Border.Right && box[1] >= Border.Bottom && box[3] <= Border.Top) &&
            boxes.All(box => Taken.All(taken => !RectGeometry.Intersect(box, taken)));
    }

    /// <param name="DrawnAt">The scale the sheet is drawn at.</param>
    /// <param name="Gap">The normalised clearance the algorithm keeps between views.</param>
    private sealed record Measurement(IReadOnlyList<Seat> Seats, Room Room, double DrawnAt, double[] Gap, CorneredPictorial? Pictorial);

    /// <summary>The single isometric the drawing carries, seated by the arrangement: its seat, and the sheet's size in metres.</summary>
    private sealed record CorneredPictorial(int Index, DefaultViewArrangement Arrangement, double WidthMetres, double HeightMetres);

    // --- Arranging the views ---

    private static Seat SeatOf(ViewLayoutInfo view)
    {
        double[] outline = view.Outline;
        // The view's reported centre is the anchor when present, otherwise the centre of its
        // outline; every later resize and move is taken about this point.
        double[] anchor = view.Center is { Length: >= 2 } centre ? new[] { centre[0], centre[1] } : Centre(outline);
        // The annotated box combines the annotation outline with the view outline; Resized keeps
        // the margins between the two unscaled.
        double[] annotated = view.AnnotatedOutline is { Length: >= 4 } notes ? RectGeometry.Union(notes, outline) : outline;
        // A null UseSheetScale counts as following the sheet, so only an explicit false leaves a
        // view at its own scale.
        return new Seat(view, anchor, outline, annotated, view.UseSheetScale != false);
    }

    private static DrawingSheetPlan? PlannedSheet(DrawingLayoutSnapshot sheet, DrawingPlan? plan)
    {
        if (plan is null)
        {
            return null;
        }
        // Null when the snapshot cannot be matched to one of the plan's sheets, which in turn
        // leaves Rungs empty.
        PlanSheetScope scope = PlanSheetScoping.ForSnapshot(plan, sheet);
        return scope.Identified ? plan.Sheets[scope.SheetIndex] : null;
    }

    /// <summary>
    /// The plan's ladder for the matched sheet when there is one, otherwise the ladder of the
    /// snapshot's drafting standard.
    /// </summary>
    private static IReadOnlyList<double> Ladder(DrawingLayoutSnapshot sheet, DrawingPlan? plan) =>
        plan is not null && PlannedSheet(sheet, plan) is { } planned
            ? StandardScaleLadder.ForSheet(plan, planned)
            : StandardScaleLadder.ForStandard(sheet.DraftingStandard);

    /// <summary>The rungs the sheet may grow to, capped below any view already drawn larger at its own scale.</summary>
    private static IEnumerable<double> SheetRungs(DrawingLayoutSnapshot sheet, DrawingPlan? plan, double drawnAt)
    {
        // The smallest own scale among views drawn larger than the sheet caps the sheet's growth;
        // a missing own scale reads as 0 and drops out. With no such view the cap is infinite.
        // Drawn at 0.5 with one view at 2 and rungs 5, 2, 1, rung 5 is dropped and 2 is kept.
        double magnified = sheet.Views
            .Where(view => view.UseSheetScale == false)
            .Select(view => view.ScaleDecimal.GetValueOrDefault())
            .Where(own => own > drawnAt * 1.001)
            .DefaultIfEmpty(double.PositiveInfinity)
            .Min();
        return Rungs(sheet, plan, drawnAt).Where(rung => rung <= magnified * 1.001);
    }

    /// <summary>The ladder's scales above the one drawn, up to the sheet's ceiling, largest first; none when the user asked for a scale.</summary>
    private static IEnumerable<double> Rungs(DrawingLayoutSnapshot sheet, DrawingPlan? plan, double drawnAt)
    {
        // Empty when the user asked for a scale or the sheet matches no planned sheet.
        if (plan?.Meta.RequestedScale is not null || PlannedSheet(sheet, plan) is not { } planned)
        {
            return [];
        }
        IReadOnlyList<double> ladder = Ladder(sheet, plan);
        double ceiling = planned.MaximumScale ?? ladder.Max();
        // Ladder 0.5, 1, 2, drawn at 0.5 with ceiling 1 gives only 1: 0.5 is not above 0.5005, and
        // 2 is over 1.001.
        return ladder
            .Where(rung => rung > drawnAt * 1.001 && rung <= ceiling * 1.001)
            .OrderByDescending(rung => rung);
    }

    /// <summary>The views' new anchors at the given growth, or null when no arrangement fits.</summary>
    private static IReadOnlyList<double[]>? Arranged(Measurement measured, double growth) =>
        new[] { Spread(measured.Seats, growth, measured.Gap), Packed(measured.Seats, growth, measured.Gap) }
            .OfType<List<double[]>>()
            .Select(anchors => Placed(measured, anchors, growth))
            .FirstOrDefault(placed => placed is not null);

    /// <summary>The views spread about their common centre, by the least factor that keeps them apart.</summary>
    private static List<double[]>? Spread(IReadOnlyList<Seat> seats, double growth, double[] gap)
    {
        // The pivot is the centre of the box around every annotated box at its current place.
        double[] pivot = Centre(Bounds(seats.Select(seat => seat.Annotated)));

        // Each anchor's offset from the pivot is scaled by the spread: 1 keeps the layout, and the
        // growth scales positions as much as the outlines.
        List<double[]> AnchorsAt(double spread) =>
            seats.Select(seat => new[] { pivot[0] + (seat.Anchor[0] - pivot[0]) * spread, pivot[1] + (seat.Anchor[1] - pivot[1]) * spread }).ToList();

        // Boxes are inflated by half the gap per side, so boxes that do not meet stand at least a
        // full gap apart.
        bool Apart(double spread) =>
            !Overlapping(BoxesAt(seats, AnchorsAt(spread), growth).Select(box => Inflated(box, gap)).ToList());

        // Spreading by the growth keeps the outlines in proportion but not the annotations or the
        // gap, so it can still overlap; then there is no fitting upper bound to search from.
        if (!Apart(growth))
        {
            return null;
        }
        // The bisection keeps the smallest spread that still fits, between 0 and the growth, so
        // the views stay as close as the clearance allows; with growth 2 the first trial is 1.
        double fits = growth;
        double overlaps = 0;
        for (int step = 0; step < SpreadSearchSteps; step++)
        {
            double middle = (fits + overlaps) / 2;
            if (Apart(middle))
            {
                fits = middle;
            }
            else
            {
                overlaps = middle;
            }
        }
        return AnchorsAt(fits);
    }

    /// <summary>The views packed into rows and columns by their aligned anchors.</summary>
    private static List<double[]>? Packed(IReadOnlyList<Seat> seats, double growth, double[] gap)
    {
        // Grown boxes at the current anchors give each view's reach on each side of its anchor.
        List<double[]> grown = seats.Select(seat => Resized(seat, seat.Anchor, growth).Annotated).ToList();
        double[] xs = Lanes(seats.Select(seat => seat.Anchor[0]).ToList(), grown, box => box[0], box => box[2], index => seats[index].Anchor[0], gap[0]);
        double[] ys = Lanes(seats.Select(seat => seat.Anchor[1]).ToList(), grown, box => box[1], box => box[3], index => seats[index].Anchor[1], gap[1]);
        List<double[]> anchors = seats.Select((_, index) => new[] { xs[index], ys[index] }).ToList();
        // The lanes start from zero, so these anchors are only relative; Placed shifts them into
        // the room. The final check rejects packings whose inflated boxes still meet.
        return Overlapping(BoxesAt(seats, anchors, growth).Select(box => Inflated(box, gap)).ToList()) ? null : anchors;
    }

    /// <summary>One coordinate per view: views whose anchors line up share a lane, and lanes follow one another with the gap between.</summary>
    private static double[] Lanes(IReadOnlyList<double> anchors, IReadOnlyList<double[]> grown, Func<double[], double> low, Func<double[], double> high, Func<int, double> anchorOf, double gap)
    {
        List<List<int>> lanes = anchors
            .Select((at, index) => (at, index))
            .OrderBy(entry => entry.at)
            .Aggregate(new List<List<int>>(), (found, entry) =>
            {
                // Sorted anchors 0.300, 0.301 and 0.303 give one lane for the first two, since
                // 0.001 is within 0.002 of the lane's first, and a new lane for the third.
                if (found.Count > 0 && entry.at - anchors[found[^1][0]] <= AlignedWithin)
                {
                    found[^1].Add(entry.index);
                }
                else
                {
                    found.Add([entry.index]);
                }
                return found;
            });
        double[] placed = new double[anchors.Count];
        double cursor = 0;
        foreach (List<int> lane in lanes)
        {
            // Each lane takes the largest reach below and above among its members, so the widest
            // member sets the lane's size.
            double below = lane.Max(index => anchorOf(index) - low(grown[index]));
            double above = lane.Max(index => high(grown[index]) - anchorOf(index));
            foreach (int index in lane)
            {
                // Anchors sit at the cursor plus the lane's reach below, so the lane's lowest edge
                // lands on the cursor.
                placed[index] = cursor + below;
            }
            // A lane reaching 0.1 below and 0.15 above with gap 0.02 moves the cursor on by 0.27.
            cursor += below + above + gap;
        }
        return placed;
    }

    /// <summary>
    /// Annotated boxes at the given anchors, in seat order.
    /// </summary>
    private static List<double[]> BoxesAt(IReadOnlyList<Seat> seats, IReadOnlyList<double[]> anchors, double growth) =>
        seats.Select((seat, index) => Resized(seat, anchors[index], growth).Annotated).ToList();

    /// <summary>The anchors shifted so the arrangement lands in free room, or null when it lands nowhere.</summary>
    private static IReadOnlyList<double[]>? Placed(Measurement measured, IReadOnlyList<double[]> anchors, double growth)
    {
        List<double[]> boxes = BoxesAt(measured.Seats, anchors, growth);
        // A seated isometric is tried first; when it finds no seat, the group is centred in free
        // room like any other.
        if (measured.Pictorial is { } pictorial && InItsCorner(boxes, anchors, measured.Room, pictorial) is { } cornered)
        {
            return cornered;
        }
        double[] whole = Bounds(boxes);
        foreach (double[] free in FreeRects(measured.Room))
        {
            // A free rectangle smaller than the whole arrangement in either direction cannot hold
            // it.
            if (RectGeometry.Width(whole) > RectGeometry.Width(free) || RectGeometry.Height(whole) > RectGeometry.Height(free))
            {
                continue;
            }
            double dx = RectGeometry.CentreX(free) - RectGeometry.CentreX(whole);
            double dy = RectGeometry.CentreY(free) - RectGeometry.CentreY(whole);
            // Each free rectangle cuts away only one taken region, so the centred boxes are still
            // checked against the whole room.
            if (measured.Room.Holds(boxes.Select(box => RectGeometry.Translate(box, dx, dy)).ToList()))
            {
                // Every anchor moves by the same shift, keeping the arrangement's shape.
                return anchors.Select(anchor => new[] { anchor[0] + dx, anchor[1] + dy }).ToList();
            }
        }
        return null;
    }

    /// <summary>The anchors with the isometric seated beside the other views by the arrangement, worked in metres.</summary>
    private static IReadOnlyList<double[]>? InItsCorner(IReadOnlyList<double[]> boxes, IReadOnlyList<double[]> anchors, Room room, CorneredPictorial pictorial)
    {
        // The arrangement works in metres with the clearance in metres, so boxes are converted
        // from sheet fractions and back.
        double[] InMetres(double[] box) =>
            [box[0] * pictorial.WidthMetres, box[1] * pictorial.HeightMetres, box[2] * pictorial.WidthMetres, box[3] * pictorial.HeightMetres];

        double[] OnTheSheet(double[] box) =>
            [box[0] / pictorial.WidthMetres, box[1] / pictorial.HeightMetres, box[2] / pictorial.WidthMetres, box[3] / pictorial.HeightMetres];

        // The pictorial's index is a seat index, and boxes are in seat order, so it picks out the
        // isometric's box.
        List<double[]> others = boxes.Where((_, index) => index != pictorial.Index).Select(InMetres).ToList();
        double[] isometric = InMetres(boxes[pictorial.Index]);
        foreach (double[] free in FreeRects(room))
        {
            // Given the other views, the isometric's size and a free rectangle in metres, a
            // returned placement shifts the other views by its Dx and Dy and gives the isometric
            // its Pictorial box.
            if (pictorial.Arrangement.SeatBesideThePictorial(others, RectGeometry.Width(isometric), RectGeometry.Height(isometric), InMetres(free),
                    DrawingLayoutConstants.MinViewGapMetres, DrawingLayoutConstants.MinViewGapMetres) is not { } seated)
            {
                continue;
            }
            List<double[]> moved = boxes
                .Select((box, index) => index == pictorial.Index
                    ? OnTheSheet(seated.Pictorial)
                    : RectGeometry.Translate(box, seated.Dx / pictorial.WidthMetres, seated.Dy / pictorial.HeightMetres))
                .ToList();
            // The seated layout is checked in sheet fractions against the border and every taken
            // region.
            if (room.Holds(moved))
            {
                // Anchors move as far as their box centres moved, so an anchor off its box's
                // centre keeps its offset.
                return anchors
                    .Select((anchor, index) => new[]
                    {
                        anchor[0] + RectGeometry.CentreX(moved[index]) - RectGeometry.CentreX(boxes[index]),
                        anchor[1] + RectGeometry.CentreY(moved[index]) - RectGeometry.CentreY(boxes[index]),
                    })
                    .ToList();
            }
        }
        return null;
    }

    /// <summary>
    /// A gap of [0.02, 0.03] widens each side by 0.01 across and 0.015 up and down.
    /// </summary>
    private static double[] Inflated(double[] box, double[] gap) =>
        [box[0] - gap[0] / 2, box[1] - gap[1] / 2, box[2] + gap[0] / 2, box[3] + gap[1] / 2];

    /// <summary>A view's outline and annotated box at a new anchor; only a view following the sheet grows, and its annotations keep their size.</summary>
    private static (double[] Outline, double[] Annotated) Resized(Seat seat, double[] anchor, double growth)
    {
        // A view at its own scale keeps its size and only moves.
        double factor = seat.FollowsTheSheet ? growth : 1;

        // Corners are scaled about the old anchor and set about the new one: old anchor [0.5,
        // 0.5], left edge 0.4, growth 2 and new anchor [0.3, 0.3] give left edge 0.1.
        double[] Around(double[] box) =>
        [
            anchor[0] + (box[0] - seat.Anchor[0]) * factor,
            anchor[1] + (box[1] - seat.Anchor[1]) * factor,
            anchor[0] + (box[2] - seat.Anchor[0]) * factor,
            anchor[1] + (box[3] - seat.Anchor[1]) * factor,
        ];

        double[] outline = Around(seat.Outline);
        // The annotation margins are added back at their old size, so notes and dimensions do not
        // grow with the view.
        double[] annotated =
        [
            outline[0] - (seat.Outline[0] - seat.Annotated[0]),
            outline[1] - (seat.Outline[1] - seat.Annotated[1]),
            outline[2] + (seat.Annotated[2] - seat.Outline[2]),
            outline[3] + (seat.Annotated[3] - seat.Outline[3]),
        ];
        return (outline, annotated);
    }

    /// <summary>The whole border, then for each taken region the parts of the border above, below, left and right of it.</summary>
    private static IEnumerable<double[]> FreeRects(Room room)
    {
        double[] border = [room.Border.Left, room.Border.Bottom, room.Border.Right, room.Border.Top];
        // The whole border comes first, then for each taken region the strips above, below, left
        // and right of it, each spanning the border the other way.
        yield return border;
        foreach (double[] taken in room.Taken)
        {
            yield return new[] { border[0], Math.Max(border[1], taken[3]), border[2], border[3] };
            yield return new[] { border[0], border[1], border[2], Math.Min(border[3], taken[1]) };
            yield return new[] { border[0], border[1], Math.Min(border[2], taken[0]), border[3] };
            yield return new[] { Math.Max(border[0], taken[2]), border[1], border[2], border[3] };
        }
    }

    /// <summary>What a geometry change repairs.</summary>
    private static IReadOnlyList<ReadabilityRepair> Requests(IReadOnlyList<Seat> seats, IReadOnlyList<double[]> centres, double drawnAt, double rung)
    {
        string from = PlanScaleDisplay(drawnAt);
        string to = PlanScaleDisplay(rung);
        // The sheet-scale edit comes first, so the moves that follow are made with the views
        // already at the new rung.
        var repairs = new List<ReadabilityRepair>
        {
            new(new DrawingEditRequest
            {
                Tool = "set_sheet_scale",
                Mode = "auto_refine",
                Scale = rung,
                Reason = $"draw the views at {to}, not {from}, so they can be read",
            }, $"the views cover under {0.06:P0} of the sheet at {from}"),
        };
        // The centres are paired with seats by index before reordering, and OrderBy is stable, so
        // each group keeps sheet order and every view keeps its own centre.
        repairs.AddRange(seats
            .Select((seat, index) => (seat, centre: centres[index]))
            // Views with a base view are moved after the views they hang off.
            .OrderBy(entry => entry.seat.View.BaseViewName is null ? 0 : 1)
            .Select(entry => new ReadabilityRepair(new DrawingEditRequest
            {
                Tool = "move_drawing_view",
                Mode = "auto_refine",
                ViewName = entry.seat.View.Name,
                Center = entry.centre,
                Reason = $"keep the arrangement at {to} inside the border, clear of the title block and tables",
            }, $"the views grow from {from} to {to}")));
        return repairs;
    }

    private static string PlanScaleDisplay(double scale) => PlanScaleResolver.ScaleDisplay(scale);

    /// <summary>Regions a view may not stand over: tables, free notes, the drawing's own exclusion zones other than the title block, and the format's regions.</summary>
    private static IEnumerable<double[]> Taken(DrawingLayoutSnapshot sheet, IReadOnlyList<double[]> formatRegions, DrawingPlan plan) =>
        sheet.Tables.Select(table => table.Extent)
            .Concat(sheet.Notes.Where(note => note.IsSheetFormatNote != true && string.IsNullOrWhiteSpace(note.OwnerView)).Select(note => note.Extent))
            .Concat((plan?.KeepOuts ?? []).Where(zone => !string.Equals(zone.Kind, "title_block", StringComparison.OrdinalIgnoreCase)).Select(zone => zone.NormalizedBbox))
            .Concat(formatRegions)
            .OfType<double[]>()
            .Where(box => box.Length >= 4);

    /// <summary>
    /// True when any pair of boxes meets; each box is compared with every later one.
    /// </summary>
    private static bool Overlapping(IReadOnlyList<double[]> boxes) =>
        boxes.Where((box, index) => boxes.Skip(index + 1).Any(other => RectGeometry.Intersect(box, other))).Any();

    private static double[] Bounds(IEnumerable<double[]> boxes)
    {
        List<double[]> all = [.. boxes];
        // Callers pass the non-empty seat list Measured checks for.
        return [all.Min(b => b[0]), all.Min(b => b[1]), all.Max(b => b[2]), all.Max(b => b[3])];
    }

    /// <summary>
    /// The centre as an [x, y] pair, the same shape as an anchor.
    /// </summary>
    private static double[] Centre(double[] box) => [RectGeometry.CentreX(box), RectGeometry.CentreY(box)];
}
