using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Base;
using Vellafen.Drawings.Model;


namespace Vellafen.Drawings.Planning;

/// <summary>The parent-aware projection layout: ortho views in their standard places
/// around the front view, section views beside the view they cut along their cut, and
/// every other view beside the anchor on its learned side or stacked beside the cluster.
///
/// Views that hold a learned place keep it (slid into the drawable area when they fall
/// outside it), sections of held views are seated beside their parents, and the rest of
/// the drawing is packed around them into the roomiest free band of the sheet.</summary>
public static class ViewLayoutSolver
{
    /// <summary>Why a learned view is moved when the views are laid back out: its learned
    /// place is replaced by the arranged one.</summary>
    public const string RespacedLearnedReason =
        "the learned layout places this view where it overlaps another at this part's size, "
        + "so it was re-spaced along the side the reference drawing put it on";

    /// <summary>The <see cref="KeepOutZone"/> kind under which a held view's box is
    /// reserved, so the arrangement packs the other views around it.</summary>
    public const string StaysWhereTheReferenceDrawingPutItKind = "learned_view";

    /// <summary>Learned offsets under this many millimetres along both axes name no side:
    /// the view sits over its anchor.</summary>
    private const double LearnedSideDeadbandMm = 1;

    /// <summary>The extents of every arrangement the cluster may take — per cut choice and
    /// per placement of the extra views — at the standard spacing, in millimetres.</summary>
    public static IEnumerable<(double Width, double Height)> ClusterFootprintsMm(
        IReadOnlyList<DrawingViewSpec> views, double[] bboxMm, double scale, string sizeToken,
        bool reservesAnnotationLane)
    {
        // A non-positive sheet size is not checked here, unlike in Seat, so the extents are
        // computed against whatever ResolveMm returns.
        var sheet = SheetGeometry.ResolveMm(sizeToken);
        foreach (var laid in CutChoices(views))
        {
            // The footprints are measured per cut choice, because the section's vertical flag can
            // change its box and lanes.
            var footprints = SheetFitEstimator.ViewFootprints(laid, bboxMm, scale, reservesAnnotationLane)
                .ById(footprint => footprint.Id);
            // Views with no id, or with no measurable footprint, are left out of the arrangement
            // entirely.
            var placeable = laid.Where(view => view.Id != null && footprints.ContainsKey(view.Id)).ToList();
            if (placeable.Count == 0)
                continue;
            foreach (var extrasBeside in ExtrasBesideFirst)
            {
                // The projection is fixed to third angle and the spacing to standard, so these
                // extents do not depend on the caller's projection or on any arrangement's closer
                // spacings.
                var slots = Arrange(placeable, footprints, sheet, "third_angle", extrasBeside, ViewSpacing.Standard);
                // An empty arrangement yields nothing; a cut choice with no placeable view
                // contributes no footprint at all.
                if (slots.Count > 0)
                    yield return Extent(slots, footprints);
            }
        }
    }

    /// <summary>The views as laid out for each cut choice: unchanged when no section leaves
    /// its cut open (<see cref="LeavesItsCutOpen"/>), otherwise once with every open cut
    /// vertical and once with every open cut horizontal.</summary>
    private static IReadOnlyList<List<DrawingViewSpec>> CutChoices(IReadOnlyList<DrawingViewSpec> views)
    {
        // When no section leaves its cut open there is exactly one choice, so Solve seats only
        // once.
        if (!views.Any(LeavesItsCutOpen))
            return [views.ToList()];
        // The vertical choice comes first because VerticalCutFirst starts with true, and Solve
        // stops at the first choice that fits.
        return VerticalCutFirst.Select(vertical => views
            .Select(view => LeavesItsCutOpen(view)
                ? view with { SectionVertical = vertical }
                : view)
            .ToList()).ToList();
    }

    /// <summary>Whether a movable section declares neither a vertical flag nor a direction
    /// that fixes its cut axis, so either cut may be drawn.</summary>
    private static bool LeavesItsCutOpen(DrawingViewSpec view)
        => IsSection(view) && !HoldsTheStandardsPlace(view) && view.SectionVertical is null
            && !ViewProjectionDirections.FixesCutAxis(view.SectionDirection);

    /// <summary>The cluster's width and height, each slot grown by the lanes its footprint
    /// reserves.</summary>
    private static (double Width, double Height) Extent(IReadOnlyList<Slot> slots,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints)
    {
        // A slot with no footprint gets no lane, so it counts only its bare box.
        double Flanking(Slot slot) => footprints.TryGetValue(slot.Id, out var footprint) ? footprint.LaneFlankingMm : 0;
        double Stacked(Slot slot) => footprints.TryGetValue(slot.Id, out var footprint) ? footprint.LaneStackedMm : 0;

        // Each axis spans from the lowest lane edge to the highest. For example, a single slot at
        // X = 0 with W = 100 and a flanking lane of 5 spans -55 to 55, a width of 110.
        return (slots.Max(s => s.X + s.W / 2 + Flanking(s)) - slots.Min(s => s.X - s.W / 2 - Flanking(s)),
            slots.Max(s => s.Y + s.H / 2 + Stacked(s)) - slots.Min(s => s.Y - s.H / 2 - Stacked(s)));
    }

    /// <summary>Lays the views out on the sheet, trying each cut choice in turn until one
    /// fits, and otherwise keeping the one that overflows least.</summary>
    public static Outcome Solve(IReadOnlyList<DrawingViewSpec> views, double[] bboxMm, double scale,
        string sizeToken, string projection, IReadOnlyList<KeepOutZone>? keepOuts, bool reservesAnnotationLane,
        DefaultViewArrangement? arrangement = null)
    {
        // The choices are built before seating so they all start from the same input. Seat
        // overwrites entries in its own list but never touches the caller's views.
        var choices = CutChoices(views);
        var best = Seat(choices[0], bboxMm, scale, sizeToken, projection, keepOuts, reservesAnnotationLane, arrangement);
        foreach (var laid in choices.Skip(1))
        {
            // Later cut choices are tried only while nothing fits yet, so a fitting first choice
            // is never replaced.
            if (best.Outcome.Fits)
                break;
            var seating = Seat(laid, bboxMm, scale, sizeToken, projection, keepOuts, reservesAnnotationLane, arrangement);
            // A fitting seating always wins. Among overflowing ones, only a strictly smaller
            // overflow replaces the best, so ties keep the earlier choice.
            if (seating.Outcome.Fits || seating.Overflow < best.Overflow)
                best = seating;
        }
        return best.Outcome;
    }

    /// <summary>Lays out one cut choice: held views slid into the drawable area, sections
    /// of held views seated beside their parents, and the remaining views arranged into the
    /// roomiest free band, with the pictorial in its corner or apart where that is what
    /// makes the cluster fit.</summary>
    private static Seating Seat(List<DrawingViewSpec> laid, double[] bboxMm, double scale, string sizeToken,
        string projection, IReadOnlyList<KeepOutZone>? keepOuts, bool reservesAnnotationLane,
        DefaultViewArrangement? arrangement)
    {
        // The footprints are keyed by id, and the lookups here and below treat that key as the
        // view's identity.
        var footprints = SheetFitEstimator.ViewFootprints(laid, bboxMm, scale, reservesAnnotationLane)
            .ById(footprint => footprint.Id);
        // With nothing measurable there is nothing to lay out, so the views come back unchanged
        // and are reported as fitting.
        if (footprints.Count == 0)
            return new Seating(new Outcome(laid, true, false), 0);
        (double Width, double Height) sheet = SheetGeometry.ResolveMm(sizeToken);
        // A sheet with no positive size cannot normalise centres, so the views are returned
        // unmoved and reported as fitting.
        if (sheet.Width <= 0 || sheet.Height <= 0)
            return new Seating(new Outcome(laid, true, false), 0);

        // Held views are slid first, because both the overlap check and the seating of sections
        // beside parents read their centres after the move.
        var heldFit = SlideHeldViewsIntoTheirRoom(laid, footprints, sheet, sizeToken, keepOuts);
        var placeable = laid.Where(view => view.Id != null && footprints.ContainsKey(view.Id)).ToList();
        if (placeable.Count == 0)
            return new Seating(new Outcome(laid, true, false), 0);
        // The collision flag reflects the held places after sliding and before any section is
        // seated beside them.
        var learnedCollides = LearnedLayoutOverlaps(placeable, footprints, sheet);

        // This step rewrites entries of laid in place: the sections it seats get new centres and a
        // cut axis.
        var (besideHeld, sectionsFit) = SeatSectionsBesideHeldParents(laid, footprints, sheet, sizeToken, keepOuts);
        // The list is rebuilt because the previous one still holds the records from before the
        // sections were moved.
        placeable = laid.Where(view => view.Id != null && footprints.ContainsKey(view.Id)).ToList();
        // Views seated beside a held parent are already placed, so they are not arranged again.
        var movable = placeable.Where(view => !HoldsTheStandardsPlace(view) && !besideHeld.Contains(view.Id)).ToList();
        var heldAllFit = heldFit && sectionsFit;
        // Any held view or section left without room makes the overflow maximal. Such a seating
        // can then never beat another in Solve unless that one fits.
        var heldOverflow = heldAllFit ? 0 : double.MaxValue;
        if (movable.Count == 0)
            return new Seating(new Outcome(laid, heldAllFit, learnedCollides), heldOverflow);

        // Held and beside-held views, which have centres, are reserved as keep-outs so that the
        // cluster packs around them.
        var places = FreePlacesMm(sizeToken, sheet, KeepOutsAround(placeable, movable, footprints, sheet, keepOuts));
        var drawable = DrawableAreaResolver.GenerationDrawableRectMm(sizeToken);
        // With no arrangement, only the standard spacing is tried. Otherwise the spacings come
        // from the arrangement for the drawable area's size.
        var spacings = arrangement?.ClosingUp(RectGeometry.Width(drawable), RectGeometry.Height(drawable)).ToList()
            ?? new List<ViewSpacing> { ViewSpacing.Standard };

        var (slots, place, shortfall) = BestArrangement(movable, footprints, sheet, projection, places, spacings);
        // An empty arrangement means nothing could be laid out, so the views keep their places and
        // the overflow is maximal.
        if (slots.Count == 0)
            return new Seating(new Outcome(laid, false, learnedCollides), double.MaxValue);

        // Without an arrangement there is no pictorial corner rule, so the pictorial always counts
        // as seated.
        var (seated, pictorialSeated) = arrangement is null
            ? (SeatedIn(slots, place), true)
            : WithThePictorialInItsCorner(movable, slots, footprints, place, arrangement, sheet, projection, places, spacings);

        var scaling = new PictorialScale(bboxMm, scale, reservesAnnotationLane);
        Apart? apart = null;
        // Setting the pictorial apart is skipped on sheets that follow a reference, whose openings
        // are taken as given.
        if ((shortfall > 0 || !pictorialSeated) && !ReferenceArrangement.FollowsAReferenceSheet(keepOuts))
        {
            // The smaller-in-its-corner attempt comes first and needs an arrangement. Setting the
            // pictorial apart in its own opening is only the fallback.
            apart = arrangement is null
                ? null
                : WithTheReferencePictorialSmallerInItsCorner(movable, footprints, sheet, sizeToken, projection,
                    places, spacings, arrangement, scaling);
            apart ??= WithTheReferencePictorialApart(movable, footprints, sheet, sizeToken, projection, places,
                spacings, keepOuts, scaling);
        }
        // A successful apart seating fits by construction, so it clears the shortfall and the
        // unseated flag.
        if (apart != null)
        {
            shortfall = 0;
            pictorialSeated = true;
            seated = apart.Slots;
        }

        var byId = seated.ById(slot => slot.Id);
        // Only views that received a slot are written. Held views, sections beside held parents
        // and unplaceable views keep what they already have.
        for (var i = 0; i < laid.Count; i++)
        {
            var id = laid[i].Id;
            if (id == null || !byId.TryGetValue(id, out var slot))
                continue;
            var learned = ViewCenterSources.IsLearned(laid[i].CenterSource);
            // A pictorial redrawn at its own scale takes that scale. Every other view keeps its
            // own Scale, which may be null.
            double? ownScale = apart != null && apart.OwnScales.TryGetValue(id, out var own) ? own : laid[i].Scale;
            laid[i] = laid[i] with
            {
                NormalizedCenter = [slot.X / sheet.Width, slot.Y / sheet.Height],
                Reason = learned ? RespacedLearnedReason : laid[i].Reason,
                Scale = ownScale,
            };
        }
        // The seating fits only when the cluster has no shortfall, every held view and section
        // found room, and the pictorial is seated.
        return new Seating(new Outcome(laid, shortfall <= 0 && heldAllFit && pictorialSeated, learnedCollides),
            Math.Max(shortfall, heldOverflow));
    }

    /// <summary>Seats every movable section whose parent holds its place beside that
    /// parent, on its declared side or the first side its cut allows that stays inside the
    /// drawable area clear of the reserved bands and the other held views. Returns the
    /// sections seated, and whether every such section found a place.</summary>
    private static (HashSet<string> Seated, bool Fit) SeatSectionsBesideHeldParents(List<DrawingViewSpec> laid,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, (double Width, double Height) sheet,
        string sizeToken, IReadOnlyList<KeepOutZone>? keepOuts)
    {
        // Ids are compared ignoring case, here and in every id lookup in this class.
        var seated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The null-forgiving centre is sound because HoldsTheStandardsPlace requires a centre of
        // length two or more. ToDictionary throws if two held views share an id, ignoring case.
        var heldBoxes = laid.Where(view => HoldsTheStandardsPlace(view) && view.Id != null && footprints.ContainsKey(view.Id))
            .ToDictionary(view => view.Id, view => BoxMm(view.NormalizedCenter!, footprints[view.Id], sheet),
                StringComparer.OrdinalIgnoreCase);
        var fit = true;
        // With no held parents there is nothing to seat beside, and the result counts as a fit.
        if (heldBoxes.Count == 0)
            return (seated, fit);

        var drawable = DrawableAreaResolver.GenerationDrawableRectMm(sizeToken);
        // Sections are kept clear of the padded reserved bands and of every held box. Each seated
        // section's lane box is added in turn, so later sections avoid earlier ones.
        var taken = PaddedReservedBoxesMm(sizeToken, sheet, keepOuts).Concat(heldBoxes.Values).ToList();
        for (var i = 0; i < laid.Count; i++)
        {
            var view = laid[i];
            if (!IsSection(view) || HoldsTheStandardsPlace(view))
                continue;
            if (view.Id is not { } id || !footprints.TryGetValue(id, out var box))
                continue;
            // Only sections whose parent holds its place are handled here. The rest are left to
            // the cluster arrangement.
            if (view.ParentViewId is not { } parentId || !heldBoxes.TryGetValue(parentId, out var parentBox))
                continue;
            var parent = footprints[parentId];
            // A declared side is the only candidate, even where the cut would allow others. If it
            // does not fit, the section is reported as not fitting.
            IReadOnlyList<Side> sides = DeclaredSide(view) is { } declared ? new[] { declared } : SidesItsCutAllows(view);
            var chosen = sides
                .Select(candidate => (Toward: candidate, Boxes: BesideBoxMm(parentBox, parent, box, candidate, sheet)))
                .FirstOrDefault(candidate => RectGeometry.Contains(drawable, candidate.Boxes.Lane)
                    && !taken.Any(other => RectGeometry.Intersect(other, candidate.Boxes.Lane)));
            // FirstOrDefault on a tuple gives a default tuple whose View is null, which is how "no
            // side fits" shows up.
            if (chosen.Boxes.View == null)
            {
                fit = false;
                continue;
            }

            taken.Add(chosen.Boxes.Lane);
            seated.Add(id);
            laid[i] = view with
            {
                NormalizedCenter = [RectGeometry.CentreX(chosen.Boxes.View) / sheet.Width,
                    RectGeometry.CentreY(chosen.Boxes.View) / sheet.Height],
                SectionVertical = view.SectionVertical ?? (chosen.Toward is Side.Right or Side.Left),
            };
        }
        return (seated, fit);
    }

    /// <summary>The box, and the box grown by its lanes, of a view seated on the given side
    /// of a held parent's box at the lane-aware gap.</summary>
    private static (double[] View, double[] Lane) BesideBoxMm(double[] parentBox,
        SheetFitEstimator.ViewFootprint parent, SheetFitEstimator.ViewFootprint box, Side side,
        (double Width, double Height) sheet)
    {
        var horizontal = side is Side.Right or Side.Left;
        // The gap uses only the lane-aware rule with no spacing floor, unlike Beside in the
        // cluster.
        var gap = Gap(sheet, parent.Beside(horizontal), box.Beside(horizontal));
        // Parent and child are centred along the chosen axis. For example, a parent 100 wide and a
        // child 60 wide with a gap of 10 puts the centres (100 + 60) / 2 + 10 = 90 apart.
        var offset = horizontal
            ? (RectGeometry.Width(parentBox) + box.WidthMm) / 2 + gap
            : (RectGeometry.Height(parentBox) + box.HeightMm) / 2 + gap;
        // Above adds to y, so sheet y grows upward here.
        var (dx, dy) = side switch
        {
            Side.Right => (offset, 0.0),
            Side.Left => (-offset, 0.0),
            Side.Above => (0.0, offset),
            _ => (0.0, -offset),
        };
        var x = RectGeometry.CentreX(parentBox) + dx;
        var y = RectGeometry.CentreY(parentBox) + dy;
        var view = new[] { x - box.WidthMm / 2, y - box.HeightMm / 2, x + box.WidthMm / 2, y + box.HeightMm / 2 };
        var lane = new[]
        {
            view[0] - box.LaneFlankingMm, view[1] - box.LaneStackedMm,
            view[2] + box.LaneFlankingMm, view[3] + box.LaneStackedMm,
        };
        return (view, lane);
    }

    /// <summary>Moves every held view that leaves the drawable area — or, on a sheet that
    /// follows a reference, lies over declared ink — by the shortest offset into an opening
    /// that holds it. Returns whether every such view found one.</summary>
    private static bool SlideHeldViewsIntoTheirRoom(List<DrawingViewSpec> laid,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, (double Width, double Height) sheet,
        string sizeToken, IReadOnlyList<KeepOutZone>? keepOuts)
    {
        var drawable = DrawableAreaResolver.GenerationDrawableRectMm(sizeToken);
        // Declared ink only counts on sheets that follow a reference. Elsewhere a held view is
        // moved only when it leaves the drawable area.
        var ink = ReferenceArrangement.FollowsAReferenceSheet(keepOuts)
            ? DeclaredBoxesMm(keepOuts, sheet).ToList()
            : new List<double[]>();
        var fit = true;
        for (var i = 0; i < laid.Count; i++)
        {
            if (!HoldsTheStandardsPlace(laid[i]) || laid[i].Id == null
                || !footprints.TryGetValue(laid[i].Id, out var footprint))
                continue;
            var box = BoxMm(laid[i].NormalizedCenter!, footprint, sheet);
            // The overlap check uses the unpadded declared boxes, so a view that sits inside the
            // padding margin alone is not moved.
            var overInk = ink.Any(band => RectGeometry.Intersect(band, box));
            if (RectGeometry.Contains(drawable, box) && !overInk)
                continue;

            // The padded bands are carved out only when there is ink. Otherwise the openings are
            // the whole drawable area.
            var padded = ink.Count > 0 ? PaddedReservedBoxesMm(sizeToken, sheet, keepOuts) : new List<double[]>();
            // Other held views are avoided only when the view sits over ink. A view that has
            // simply left the drawable area may come to rest on another held view.
            IEnumerable<double[]> around = overInk
                ? padded.Concat(OtherHeldBoxesMm(laid, i, footprints, sheet))
                : padded;
            // Only openings that hold the whole footprint are considered. The one reached by the
            // shortest straight-line move wins.
            var offset = FreeBand.Openings(drawable, around)
                .Where(place => footprint.WidthMm <= place.Width && footprint.HeightMm <= place.Height)
                .Select(place => RectGeometry.OffsetInto(box, place.Rect))
                .OrderBy(shift => Math.Sqrt(shift[0] * shift[0] + shift[1] * shift[1]))
                .FirstOrDefault();
            // When no opening holds the view, it stays where it was learned and the result reports
            // no fit.
            if (offset == null)
            {
                fit = false;
                continue;
            }

            // The offset is in millimetres and is normalised per axis before it is added to the
            // centre.
            laid[i] = laid[i] with
            {
                NormalizedCenter = [laid[i].NormalizedCenter![0] + offset[0] / sheet.Width,
                    laid[i].NormalizedCenter![1] + offset[1] / sheet.Height],
            };
        }
        return fit;
    }

    /// <summary>The boxes of every held view but the one being moved.</summary>
    private static IEnumerable<double[]> OtherHeldBoxesMm(IReadOnlyList<DrawingViewSpec> laid, int moving,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, (double Width, double Height) sheet)
        => laid.Where((view, index) => index != moving && HoldsTheStandardsPlace(view) && view.Id != null
                && footprints.ContainsKey(view.Id))
            .Select(view => BoxMm(view.NormalizedCenter!, footprints[view.Id], sheet));

    /// <summary>A view's box in sheet millimetres around its normalized centre.</summary>
    private static double[] BoxMm(double[] centre, SheetFitEstimator.ViewFootprint footprint,
        (double Width, double Height) sheet)
        => [centre[0] * sheet.Width - footprint.WidthMm / 2, centre[1] * sheet.Height - footprint.HeightMm / 2,
            centre[0] * sheet.Width + footprint.WidthMm / 2, centre[1] * sheet.Height + footprint.HeightMm / 2];

    /// <summary>The keep-out bands with the box of every placed view that is not being
    /// arranged and has a centre added, so the arrangement packs around them.</summary>
    private static IReadOnlyList<KeepOutZone> KeepOutsAround(IReadOnlyList<DrawingViewSpec> placeable,
        IReadOnlyList<DrawingViewSpec> movable, IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints,
        (double Width, double Height) sheet, IReadOnlyList<KeepOutZone>? keepOuts)
    {
        // The views that are not being arranged are reserved only if they have a centre.
        // Comparison here is record equality, not reference identity.
        var held = placeable.Where(view => !movable.Contains(view) && view.NormalizedCenter is { Length: >= 2 }).ToList();
        if (held.Count == 0)
            return keepOuts ?? Array.Empty<KeepOutZone>();

        var around = new List<KeepOutZone>(keepOuts ?? Array.Empty<KeepOutZone>());
        foreach (var view in held)
        {
            var footprint = footprints[view.Id];
            var centre = view.NormalizedCenter!;
            // The reserved box is the bare footprint without its lanes, expressed as sheet
            // fractions.
            around.Add(new KeepOutZone
            {
                Kind = StaysWhereTheReferenceDrawingPutItKind,
                NormalizedBbox =
                [
                    centre[0] - footprint.WidthMm / 2 / sheet.Width, centre[1] - footprint.HeightMm / 2 / sheet.Height,
                    centre[0] + footprint.WidthMm / 2 / sheet.Width, centre[1] + footprint.HeightMm / 2 / sheet.Height,
                ],
            });
        }
        return around;
    }

    /// <summary>Whether a view keeps its learned place: learned, with a centre.</summary>
    private static bool HoldsTheStandardsPlace(DrawingViewSpec view)
        => ViewCenterSources.IsLearned(view.CenterSource) && view.NormalizedCenter is { Length: >= 2 };

    /// <summary>Whether any two learned views' boxes overlap where they were learned.</summary>
    private static bool LearnedLayoutOverlaps(IReadOnlyList<DrawingViewSpec> views,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, (double Width, double Height) sheet)
    {
        // Every view passed in here has a footprint, so the indexer cannot miss.
        var boxes = views.Where(HoldsTheStandardsPlace)
            .Select(view => BoxMm(view.NormalizedCenter!, footprints[view.Id], sheet))
            .ToList();
        // Every pair is compared once, so the cost is quadratic in the number of held views. The
        // first overlap found ends the search.
        for (var first = 0; first < boxes.Count; first++)
        {
            for (var second = first + 1; second < boxes.Count; second++)
            {
                if (RectGeometry.Intersect(boxes[first], boxes[second]))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The column of extras, beside the cluster, is tried before the row below it.
    /// </summary>
    private static readonly bool[] ExtrasBesideFirst = [true, false];
    private static readonly bool[] VerticalCutFirst = [true, false];

    /// <summary>The sides a vertically cut section may take beside its parent.</summary>
    private static readonly Side[] BesideItsParent = [Side.Right, Side.Left];

    /// <summary>The sides a horizontally cut section may take beside its parent.</summary>
    private static readonly Side[] AboveOrBelowItsParent = [Side.Below, Side.Above];

    /// <summary>The sides any other view may take beside the view it projects from, most
    /// preferred first.</summary>
    private static readonly Side[] AnySide = [Side.Right, Side.Below, Side.Left, Side.Above];

    /// <summary>The sides a view may take beside its parent: a section along its cut
    /// (beside for a vertical cut, above or below otherwise), any other view on any
    /// side.</summary>
    private static IReadOnlyList<Side> SidesItsCutAllows(DrawingViewSpec view)
    {
        if (!IsSection(view))
            return AnySide;
        return ViewProjectionDirections.CutsVertically(view.SectionVertical, view.SectionDirection)
            ? BesideItsParent
            : AboveOrBelowItsParent;
    }

    /// <summary>The screen side a section view's cut direction declares relative to its
    /// parent, or null when the direction names no side.</summary>
    private static Side? DeclaredSide(DrawingViewSpec view) => view.SectionDirection switch
    {
        "right_of" => Side.Right,
        "left_of" => Side.Left,
        "above" => Side.Above,
        "below" => Side.Below,
        _ => null,
    };

    /// <summary>Whether a view is a section (cut at creation): sections reveal along their
    /// own cut, so where they are drawn is their meaning, not a layout preference.</summary>
    private static bool IsSection(DrawingViewSpec view)
        => string.Equals(view.CreationIntent, "section_from_parent", StringComparison.OrdinalIgnoreCase);

    /// <summary>Among the allowed sides, the one whose candidate slot keeps the cluster's
    /// longer extent, as a fraction of the sheet, smallest; ties keep the earlier
    /// side.</summary>
    private static Side MostCompactSide(string parentId, IReadOnlyList<Slot> slots,
        SheetFitEstimator.ViewFootprint parentBox, SheetFitEstimator.ViewFootprint box, string id,
        (double Width, double Height) sheet, IReadOnlyList<Side> sides, ViewSpacing spacing)
    {
        // Ties keep the earlier side because only a strictly smaller fraction replaces the best.
        var bestSide = sides[0];
        var bestLongSide = double.MaxValue;
        foreach (var candidateSide in sides)
        {
            var candidate = Beside(parentId, slots, parentBox, box, id, candidateSide, sheet, spacing);
            // Lanes are ignored here. Only the bare slot boxes decide compactness.
            var width = Math.Max(slots.Max(s => s.X + s.W / 2), candidate.X + candidate.W / 2)
                - Math.Min(slots.Min(s => s.X - s.W / 2), candidate.X - candidate.W / 2);
            var height = Math.Max(slots.Max(s => s.Y + s.H / 2), candidate.Y + candidate.H / 2)
                - Math.Min(slots.Min(s => s.Y - s.H / 2), candidate.Y - candidate.H / 2);
            // Dividing by the sheet size compares the two axes on equal terms. For example, 300 mm
            // on a 420 mm width gives 0.71, and 200 mm on a 297 mm height gives 0.67, so 0.71 is
            // the value kept.
            var longestFraction = Math.Max(width / sheet.Width, height / sheet.Height);
            if (longestFraction < bestLongSide)
            {
                bestLongSide = longestFraction;
                bestSide = candidateSide;
            }
        }
        return bestSide;
    }

    /// <summary>The side a learned view's centre sits on relative to the view it is
    /// arranged around, by the larger offset. Null when either has no learned centre or
    /// it sits directly over its anchor.</summary>
    private static Side? LearnedSideOf(DrawingViewSpec view, DrawingViewSpec anchor, (double Width, double Height) sheet)
    {
        // The anchor's centre is only required to exist; it need not be learned itself.
        if (!ViewCenterSources.IsLearned(view.CenterSource) || view.NormalizedCenter is not { Length: >= 2 } learned
            || anchor.NormalizedCenter is not { Length: >= 2 } learnedAnchor)
        {
            return null;
        }

        var dx = (learned[0] - learnedAnchor[0]) * sheet.Width;
        var dy = (learned[1] - learnedAnchor[1]) * sheet.Height;
        // Both offsets must fall under the deadband to count as "over". For example, a 0.6 mm by
        // 0.4 mm offset gives null, while 0.6 mm by 1.2 mm gives Above or Below.
        if (Math.Abs(dx) < LearnedSideDeadbandMm && Math.Abs(dy) < LearnedSideDeadbandMm)
        {
            return null;
        }

        // Equal offsets choose the horizontal side. Zero along the chosen axis counts as Right or
        // Above.
        return Math.Abs(dx) >= Math.Abs(dy)
            ? (dx >= 0 ? Side.Right : Side.Left)
            : (dy >= 0 ? Side.Above : Side.Below);
    }

    /// <summary>The cluster arrangement around the anchor view (the front view, else the
    /// first standard view, else the first): standard views on their projection side,
    /// aligned views beside their parents, learned views on their learned side, and the
    /// rest stacked in a column beside the cluster or a row below it.</summary>
    private static List<Slot> Arrange(IReadOnlyList<DrawingViewSpec> movable,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, (double Width, double Height) sheet,
        string projection, bool extrasBeside, ViewSpacing spacing)
    {
        // movable[0] is the last fallback, so this method assumes at least one movable view.
        var anchor = movable.FirstOrDefault(view => DrawingViewKinds.Is(view.Kind, "front"))
            ?? movable.FirstOrDefault(view => StandardViewAxes.For(view.Kind) != null)
            ?? movable[0];
        var anchorBox = footprints[anchor.Id];
        var firstAngle = DrawingProjections.IsFirstAngle(projection);
        // The anchor sits at the origin. The whole cluster is shifted into a band afterwards.
        var slots = new List<Slot> { new(anchor.Id, 0, 0, anchorBox.WidthMm, anchorBox.HeightMm) };
        var aligned = new List<DrawingViewSpec>();
        var extras = new List<DrawingViewSpec>();
        foreach (var view in movable)
        {
            if (ReferenceEquals(view, anchor))
                continue;
            var box = footprints[view.Id];
            // A standard projection side comes before the aligned rule and the learned side, so a
            // standard view never follows its learned place.
            if (SideOf(view.Kind, firstAngle) is { } side)
                slots.Add(Beside(anchor.Id, slots, anchorBox, box, view.Id, side, sheet, spacing));
            else if (ViewAlignmentPolicy.IsAlignedToParent(view.CreationIntent))
                aligned.Add(view);
            else if (LearnedSideOf(view, anchor, sheet) is { } learnedSide)
                slots.Add(Beside(anchor.Id, slots, anchorBox, box, view.Id, learnedSide, sheet, spacing));
            else
                extras.Add(view);
        }

        // Aligned children are placed after all the anchor's sides, so that they slide clear of
        // those slots.
        PlaceAlignedChildren(aligned, footprints, slots, sheet, anchor.Id, spacing);
        if (extrasBeside)
            StackColumn(extras, footprints, slots, sheet);
        else
            StackRow(extras, footprints, slots, sheet);
        return slots;
    }

    /// <summary>The slot for a view seated beside <paramref name="parentId"/> on the chosen
    /// side, at the larger of the spacing's gap and the lane-aware gap, then slid along that
    /// side until it clears the placed slots (see SlideClear).</summary>
    private static Slot Beside(string parentId, IReadOnlyList<Slot> slots,
        SheetFitEstimator.ViewFootprint parentBox, SheetFitEstimator.ViewFootprint box, string id, Side side,
        (double Width, double Height) sheet, ViewSpacing spacing)
    {
        // The parent must already have a slot, or First throws.
        var parent = slots.First(s => string.Equals(s.Id, parentId, StringComparison.OrdinalIgnoreCase));
        var firstAxisIsX = side is Side.Right or Side.Left;
        // The spacing's gap is a floor on top of the lane-aware gap, never below it.
        var gap = Math.Max(
            spacing.Beside(firstAxisIsX),
            Gap(sheet,
                firstLaneMm: parentBox.Beside(firstAxisIsX),
                secondLaneMm: box.Beside(firstAxisIsX)));
        var (dx, dy) = side switch
        {
            Side.Right => ((parent.W + box.WidthMm) / 2 + gap, 0.0),
            Side.Left => (-(parent.W + box.WidthMm) / 2 - gap, 0.0),
            Side.Above => (0.0, (parent.H + box.HeightMm) / 2 + gap),
            _ => (0.0, -(parent.H + box.HeightMm) / 2 - gap),
        };
        // The slide uses the same gap, so a pushed slot keeps at least that gap from the blocker.
        return SlideClear(new Slot(id, parent.X + dx, parent.Y + dy, box.WidthMm, box.HeightMm), slots, side, gap);
    }

    /// <summary>Push a slot outward along its side, past the first placed slot it overlaps,
    /// at the given gap (touching is allowed). Stops after a sweep that finds no overlap, or
    /// after one sweep more than there are placed slots.</summary>
    private static Slot SlideClear(Slot slot, IReadOnlyList<Slot> slots, Side side, double gap)
    {
        // There are at most slots.Count + 1 sweeps. If the last sweep still moved the slot, it is
        // returned without a final overlap check.
        for (var sweep = 0; sweep <= slots.Count; sweep++)
        {
            var blocker = slots.FirstOrDefault(other => Overlaps(other, slot));
            // A default Slot has a null Id, which means no blocker was found.
            if (blocker.Id == null)
                return slot;
            // The slot is moved only along its side's axis, to just past the blocker's far edge
            // plus the gap.
            slot = side is Side.Right or Side.Left
                ? slot with { X = side == Side.Right
                    ? blocker.X + blocker.W / 2 + gap + slot.W / 2
                    : blocker.X - blocker.W / 2 - gap - slot.W / 2 }
                : slot with { Y = side == Side.Above
                    ? blocker.Y + blocker.H / 2 + gap + slot.H / 2
                    : blocker.Y - blocker.H / 2 - gap - slot.H / 2 };
        }
        return slot;
    }

    private static bool Overlaps(Slot a, Slot b) =>
        a.X - a.W / 2 < b.X + b.W / 2 && b.X - b.W / 2 < a.X + a.W / 2
        && a.Y - a.H / 2 < b.Y + b.H / 2 && b.Y - b.H / 2 < a.Y + a.H / 2;

    /// <summary>Seats each view aligned to a parent beside that parent's slot (the anchor
    /// when the named parent has no slot), on its declared side or the most compact side its
    /// cut allows, pass by pass until no more can be placed.</summary>
    private static void PlaceAlignedChildren(IReadOnlyList<DrawingViewSpec> aligned,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints,
        List<Slot> slots, (double Width, double Height) sheet, string anchorId, ViewSpacing spacing)
    {
        var remaining = aligned.ToList();
        // The passes are bounded by the count plus one, and a pass that places nothing ends the
        // loop.
        for (var pass = 0; pass < remaining.Count + 1 && remaining.Count > 0; pass++)
        {
            var placedThisPass = new List<DrawingViewSpec>();
            foreach (var child in remaining)
            {
                var named = child.ParentViewId;
                // A named parent that has no slot yet falls back to the anchor. A child can
                // therefore land by the anchor when it is listed before its parent.
                var parentId = named is { Length: > 0 } && slots.Any(s => string.Equals(s.Id, named, StringComparison.OrdinalIgnoreCase)) ? named : anchorId;
                if (!footprints.TryGetValue(parentId, out var parent))
                    continue;
                var box = footprints[child.Id];
                // A declared side overrides compactness, even against the cut axis.
                var side = DeclaredSide(child)
                    ?? MostCompactSide(parentId, slots, parent, box, child.Id, sheet, SidesItsCutAllows(child), spacing);
                slots.Add(Beside(parentId, slots, parent, box, child.Id, side, sheet, spacing));
                placedThisPass.Add(child);
            }
            if (placedThisPass.Count == 0)
                break;
            remaining = remaining.Except(placedThisPass).ToList();
        }
    }

    /// <summary>Stack the left-over views in a column to the right of the placed slots,
    /// from their top edge down, each at the lane-aware gap.</summary>
    private static void StackColumn(IReadOnlyList<DrawingViewSpec> column,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, List<Slot> slots,
        (double Width, double Height) sheet)
    {
        if (column.Count == 0)
            return;
        var maxRight = slots.Max(s => s.X + s.W / 2);
        var top = slots.Max(s => s.Y + s.H / 2);
        // The widest flanking lane in the whole column sets the gap to the cluster for every
        // member, so all of them clear the same reserve.
        var reserve = column.Max(v => footprints[v.Id].LaneFlankingMm);
        var cursorTop = top;
        foreach (var view in column)
        {
            var box = footprints[view.Id];
            var gap = Gap(sheet, firstLaneMm: reserve, secondLaneMm: box.LaneFlankingMm);
            // Every column member is centred at the same distance from the cluster's right edge,
            // measured from that view's own half-width.
            var x = maxRight + gap + box.WidthMm / 2;
            // The column runs downward from the cluster's top edge, because y grows upward.
            var y = cursorTop - box.HeightMm / 2;
            slots.Add(new Slot(view.Id, x, y, box.WidthMm, box.HeightMm));
            // The gap between column members reuses that view's gap, not a separate one.
            cursorTop = y - box.HeightMm / 2 - gap;
        }
    }

    private static void StackRow(IReadOnlyList<DrawingViewSpec> row,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, List<Slot> slots,
        (double Width, double Height) sheet)
    {
        if (row.Count == 0)
            return;
        var minLeft = slots.Min(s => s.X - s.W / 2);
        var bottom = slots.Min(s => s.Y - s.H / 2);
        // The row uses the deepest stacked lane, so every member clears the cluster's bottom edge
        // by the same reserve.
        var reserve = row.Max(v => footprints[v.Id].LaneStackedMm);
        var cursorLeft = minLeft;
        foreach (var view in row)
        {
            var box = footprints[view.Id];
            var gap = Gap(sheet, firstLaneMm: reserve, secondLaneMm: box.LaneStackedMm);
            // The row starts at the cluster's left edge and runs right.
            var x = cursorLeft + box.WidthMm / 2;
            var y = bottom - gap - box.HeightMm / 2;
            slots.Add(new Slot(view.Id, x, y, box.WidthMm, box.HeightMm));
            cursorLeft = x + box.WidthMm / 2 + gap;
        }
    }

    /// <summary>The isometric views among the given views (see
    /// WithThePictorialInItsCorner).</summary>
    private static HashSet<string> PictorialIds(IEnumerable<DrawingViewSpec> views)
        => views.Where(view => view.Id != null && DrawingViewKinds.Is(view.Kind, "isometric"))
            .Select(view => view.Id!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Seats the cluster with its single pictorial in its corner of the band, then
    /// with every other arrangement's pictorial in its corner of that arrangement's roomiest
    /// band; otherwise the cluster is shifted into the band as it is and reported
    /// unseated.</summary>
    private static (List<Slot> Slots, bool Seated) WithThePictorialInItsCorner(IReadOnlyList<DrawingViewSpec> movable,
        List<Slot> slots, IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, FreeBand place,
        DefaultViewArrangement arrangement, (double Width, double Height) sheet, string projection,
        IReadOnlyList<FreeBand> places, IReadOnlyList<ViewSpacing> spacings)
    {
        var pictorialIds = PictorialIds(movable);
        // The corner rule applies only when exactly one pictorial is placed among other views.
        // Otherwise the cluster is simply centred and counts as seated.
        if (slots.Count(slot => pictorialIds.Contains(slot.Id)) != 1 || slots.Count == 1)
            return (SeatedIn(slots, place), true);

        // The current slots are tried first. Then every spacing with both placements of the extras
        // is rearranged and put into its own roomiest band, and the first seat found wins.
        var seated = InItsCorner(slots, pictorialIds.ToReadOnlySet(), footprints, place, arrangement, sheet)
            ?? spacings
                .SelectMany(spacing => ExtrasBesideFirst.Select(extrasBeside =>
                    Arrange(movable, footprints, sheet, projection, extrasBeside, spacing)))
                .Where(closer => closer.Count > 0)
                .Select(closer => InItsCorner(closer, pictorialIds.ToReadOnlySet(), footprints,
                    Roomiest(places, Extent(closer, footprints)).Place, arrangement, sheet))
                .FirstOrDefault(candidate => candidate != null);
        // When no seat is found, the original slots are centred in the band and reported as
        // unseated.
        return seated == null ? (SeatedIn(slots, place), false) : (seated, true);
    }

    /// <summary>The cluster with its pictorial seated beside the other views by the
    /// arrangement, or null when the arrangement finds no seat in the band.</summary>
    private static List<Slot>? InItsCorner(IReadOnlyList<Slot> slots, IReadOnlySet<string> pictorialIds,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, FreeBand place,
        DefaultViewArrangement arrangement, (double Width, double Height) sheet)
    {
        var others = slots.Where(slot => !pictorialIds.Contains(slot.Id)).ToList();
        // Single is safe because the caller has checked that exactly one pictorial slot exists.
        var pictorial = slots.Single(slot => pictorialIds.Contains(slot.Id));
        var pictorialFootprint = footprints[pictorial.Id];
        var seated = arrangement.SeatBesideThePictorial(
            others.Select(slot => LaneBox(slot, footprints[slot.Id])).ToList(),
            pictorial.W + 2 * pictorialFootprint.LaneFlankingMm,
            pictorial.H + 2 * pictorialFootprint.LaneStackedMm,
            place.Rect, DrawingLayoutConstants.MinViewGapMm, Gap(sheet, 0, 0));
        if (seated == null)
            return null;

        // The other views keep their relative layout and move by one offset. Only the pictorial is
        // placed freely.
        return others.Select(slot => slot with { X = slot.X + seated.Dx, Y = slot.Y + seated.Dy })
            .Append(pictorial with
            {
                X = RectGeometry.CentreX(seated.Pictorial),
                Y = RectGeometry.CentreY(seated.Pictorial),
            })
            .ToList();
    }

    /// <summary>Arranges the cluster without its reference pictorials and, when that fits,
    /// seats each reference pictorial in an opening of its own — at a smaller scale where
    /// needed. Null when there is nothing to set apart or any part does not fit.</summary>
    private static Apart? WithTheReferencePictorialApart(IReadOnlyList<DrawingViewSpec> movable,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, (double Width, double Height) sheet,
        string sizeToken, string projection, IReadOnlyList<FreeBand> places, IReadOnlyList<ViewSpacing> spacings,
        IReadOnlyList<KeepOutZone>? keepOuts, PictorialScale scaling)
    {
        var pictorials = movable.Where(IsAReferencePictorial).ToList();
        // Nothing is set apart when there is no reference pictorial, or when every view is one and
        // no cluster would remain.
        if (pictorials.Count == 0 || pictorials.Count == movable.Count)
            return null;

        var (slots, place, shortfall) = BestArrangement(movable.Except(pictorials).ToList(), footprints, sheet,
            projection, places, spacings);
        // The cluster without pictorials must fit on its own, or setting them apart is abandoned.
        if (slots.Count == 0 || shortfall > 0)
            return null;

        var seated = SeatedIn(slots, place);
        var drawable = DrawableAreaResolver.GenerationDrawableRectMm(sizeToken);
        var gap = Gap(sheet, 0, 0);
        var taken = PaddedReservedBoxesMm(sizeToken, sheet, keepOuts)
            .Concat(seated.Select(slot => RectGeometry.Inset(LaneBox(slot, footprints[slot.Id]), -gap)))
            .ToList();
        var ownScales = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var pictorial in pictorials)
        {
            // A single pictorial that finds no opening fails the whole attempt.
            if (SeatInAnOpening(pictorial, drawable, taken, sizeToken, scaling) is not { } opening)
                return null;
            seated.Add(opening.Slot);
            taken.Add(RectGeometry.Inset(LaneBox(opening.Slot, opening.Footprint), -gap));
            if (opening.OwnScale is { } ownScale)
                ownScales[opening.Slot.Id] = ownScale;
        }
        return new Apart(seated, ownScales);
    }

    /// <summary>Redraws the single reference pictorial at each smaller standard scale until
    /// the cluster fits a band with the pictorial in its corner. Null when there is no single
    /// reference pictorial beside other views or no smaller scale makes it fit.</summary>
    private static Apart? WithTheReferencePictorialSmallerInItsCorner(IReadOnlyList<DrawingViewSpec> movable,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, (double Width, double Height) sheet,
        string sizeToken, string projection, IReadOnlyList<FreeBand> places, IReadOnlyList<ViewSpacing> spacings,
        DefaultViewArrangement arrangement, PictorialScale scaling)
    {
        var pictorials = movable.Where(IsAReferencePictorial).ToList();
        // This needs exactly one reference pictorial with an id and at least one other view.
        if (pictorials.Count != 1 || pictorials[0].Id is not { } id || movable.Count == 1)
            return null;
        var pictorial = pictorials[0];

        foreach (var ownScale in SmallerPictorialScales(sizeToken, scaling))
        {
            var drawn = AtItsOwnScale(pictorial, ownScale);
            // A scale whose footprint cannot be measured ends the search rather than skipping to
            // the next scale.
            if (FootprintOf(drawn, scaling) is not { } footprint)
                return null;
            var views = movable.Select(view => ReferenceEquals(view, pictorial) ? drawn : view).ToList();
            // Only the pictorial's footprint is replaced. The caller's footprints are left
            // untouched.
            var resized = footprints.ToDictionary(entry => entry.Key,
                entry => entry.Key == id ? footprint : entry.Value, StringComparer.OrdinalIgnoreCase);
            var (slots, place, shortfall) = BestArrangement(views, resized, sheet, projection, places, spacings);
            if (slots.Count == 0 || shortfall > 0)
                continue;
            var (seated, inItsCorner) = WithThePictorialInItsCorner(views, slots, resized, place, arrangement, sheet,
                projection, places, spacings);
            // A band fit without the corner seat is not enough, and the next smaller scale is
            // tried.
            if (inItsCorner)
                return new Apart(seated, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { [id] = ownScale });
        }
        return null;
    }

    /// <summary>The paper's standard scales below the sheet scale and no smaller than a
    /// quarter of it, largest first.</summary>
    private static IEnumerable<double> SmallerPictorialScales(string sizeToken, PictorialScale scaling)
    {
        // The smallest allowed scale is a quarter of the sheet scale. For example, at sheet scale
        // 1, rungs 0.5 and 0.25 are kept and 0.2 is dropped.
        var floor = scaling.SheetScale * 0.25;
        return StandardScaleLadder.ForPaper(sizeToken)
            .Where(rung => rung < scaling.SheetScale && rung >= floor)
            .OrderByDescending(rung => rung);
    }

    /// <summary>The pictorial drawn at its own scale, or unchanged when none is given.</summary>
    private static DrawingViewSpec AtItsOwnScale(DrawingViewSpec pictorial, double? own)
        => own is { } ownScale ? pictorial with { Scale = ownScale, ScaleToSheet = null } : pictorial;

    /// <summary>The footprint of a single drawn view, or null when it cannot be measured.</summary>
    private static SheetFitEstimator.ViewFootprint? FootprintOf(DrawingViewSpec drawn, PictorialScale scaling)
        => SheetFitEstimator.ViewFootprints(new[] { drawn }, scaling.BboxMm, scaling.SheetScale,
            scaling.ReservesAnnotationLane) is [var footprint] ? footprint : null;

    /// <summary>Seats a pictorial centred in the largest opening that holds it with its
    /// lanes, first at the drawing's scale and then at each smaller standard scale.</summary>
    private static (Slot Slot, SheetFitEstimator.ViewFootprint Footprint, double? OwnScale)? SeatInAnOpening(
        DrawingViewSpec pictorial, double[] drawable, IReadOnlyList<double[]> taken, string sizeToken,
        PictorialScale scaling)
    {
        if (pictorial.Id is not { } id)
            return null;

        // The openings are computed once. Trying smaller scales changes only what is needed, not
        // the room available.
        var openings = FreeBand.Openings(drawable, taken);
        // Null comes first, so the drawing's own scale is tried before any smaller rung.
        foreach (var ownScale in SmallerPictorialScales(sizeToken, scaling).Select(rung => (double?)rung).Prepend(null))
        {
            if (FootprintOf(AtItsOwnScale(pictorial, ownScale), scaling) is not { } footprint)
                return null;
            // The lanes count on both sides of the view, matching LaneBox.
            var neededWidth = footprint.WidthMm + 2 * footprint.LaneFlankingMm;
            var neededHeight = footprint.HeightMm + 2 * footprint.LaneStackedMm;
            var opening = openings
                .Where(free => free.Width >= neededWidth && free.Height >= neededHeight)
                .OrderByDescending(free => free.Width * free.Height)
                .Select(free => (FreeBand?)free)
                .FirstOrDefault();
            if (opening is { } band)
                return (new Slot(id, band.CentreX, band.CentreY, footprint.WidthMm, footprint.HeightMm), footprint, ownScale);
        }
        return null;
    }

    /// <summary>Whether a view is an isometric drawn for reference only.</summary>
    private static bool IsAReferencePictorial(DrawingViewSpec view)
        => view.ReferenceOnly && DrawingViewKinds.Is(view.Kind, "isometric");

    /// <summary>A cluster-seated view's lane box: its footprint grown by the lanes it
    /// reserves to each side.</summary>
    private static double[] LaneBox(Slot slot, SheetFitEstimator.ViewFootprint footprint)
        => [slot.X - slot.W / 2 - footprint.LaneFlankingMm, slot.Y - slot.H / 2 - footprint.LaneStackedMm,
            slot.X + slot.W / 2 + footprint.LaneFlankingMm, slot.Y + slot.H / 2 + footprint.LaneStackedMm];

    /// <summary>The cluster shifted into the free band (see ShiftInto).</summary>
    private static List<Slot> SeatedIn(IReadOnlyList<Slot> slots, FreeBand free)
    {
        // TrimmedLow and TrimmedHigh hold x at index 0 and y at index 1.
        var dx = ShiftInto(slots.Min(s => s.X - s.W / 2), slots.Max(s => s.X + s.W / 2),
            free.Rect[0], free.Rect[2], free.TrimmedLow[0], free.TrimmedHigh[0]);
        var dy = ShiftInto(slots.Min(s => s.Y - s.H / 2), slots.Max(s => s.Y + s.H / 2),
            free.Rect[1], free.Rect[3], free.TrimmedLow[1], free.TrimmedHigh[1]);
        return slots.Select(s => s with { X = s.X + dx, Y = s.Y + dy }).ToList();
    }

    /// <summary>The shift that centres the cluster in the band along one axis; a cluster
    /// wider than the band is pinned instead to the band's edge on the side that was
    /// trimmed, when only one side was.</summary>
    private static double ShiftInto(double clusterMin, double clusterMax, double bandMin, double bandMax,
        bool trimmedLow, bool trimmedHigh)
    {
        // For example, a band from 0 to 200 and a cluster from 50 to 150 gives a shift of 0,
        // because both are already centred on 100.
        var centred = (bandMin + bandMax) / 2 - (clusterMin + clusterMax) / 2;
        // A cluster that fits is always centred, whatever was trimmed.
        if (clusterMax - clusterMin <= bandMax - bandMin)
            return centred;
        // A cluster wider than the band is pinned to the trimmed edge. For example, with a band
        // from 0 to 200, a cluster from 10 to 310 and only the low side trimmed, the shift is -10.
        if (trimmedLow && !trimmedHigh)
            return bandMin - clusterMin;
        if (trimmedHigh && !trimmedLow)
            return bandMax - clusterMax;
        // When both sides or neither side was trimmed, an oversize cluster stays centred and
        // overhangs both edges equally.
        return centred;
    }

    /// <summary>The margin every reserved band is grown by before views are packed around
    /// it.</summary>
    private const double KeepOutMarginMm = 4;

    /// <summary>What the arrangement works around, in sheet millimetres: the declared
    /// <see cref="KeepOutZone"/> bands, plus the format's own title-block box when no
    /// title_block band is declared.</summary>
    private static IEnumerable<double[]> ReservedBoxesMm(string sizeToken, (double Width, double Height) sheet,
        IReadOnlyList<KeepOutZone>? keepOuts)
    {
        foreach (var declared in DeclaredBoxesMm(keepOuts, sheet))
            yield return declared;

        // A declared title_block band replaces the format's own box, so that block is never
        // reserved twice.
        if (keepOuts?.Any(keepOut => string.Equals(keepOut.Kind, "title_block",
            StringComparison.OrdinalIgnoreCase)) == true)
            yield break;

        var block = SheetFormatCatalog.TitleBlockZone(sizeToken);
        // The format gives fractions whose bottom is below top, matching the upward y used here.
        yield return [block.Left * sheet.Width, block.Bottom * sheet.Height,
            block.Right * sheet.Width, block.Top * sheet.Height];
    }

    /// <summary>The band that best holds the cluster: the least shortfall summed over both
    /// axes, then the largest area.</summary>
    private static (FreeBand Place, double Shortfall) Roomiest(IReadOnlyList<FreeBand> places,
        (double Width, double Height) cluster)
        => places.Select(place => (place, shortfall: Math.Max(0, cluster.Width - place.Width)
            + Math.Max(0, cluster.Height - place.Height)))
            .OrderBy(candidate => candidate.shortfall).ThenByDescending(candidate => candidate.place.Width
                * candidate.place.Height)
            .First();

    /// <summary>The cluster arrangement against the free bands: the first arrangement, over
    /// the spacings and both placements of the extra views, that fits a band; otherwise the
    /// one with the least shortfall.</summary>
    private static (List<Slot> Slots, FreeBand Place, double Shortfall) BestArrangement(
        IReadOnlyList<DrawingViewSpec> movable, IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints,
        (double Width, double Height) sheet, string projection, IReadOnlyList<FreeBand> places,
        IReadOnlyList<ViewSpacing> spacings)
    {
        (List<Slot> Slots, FreeBand Place, double Shortfall)? best = null;
        // The spacings are tried in the given order, each with the extras beside before below, and
        // the first fit returns at once.
        foreach (var spacing in spacings)
        foreach (var extrasBeside in ExtrasBesideFirst)
        {
            var slots = Arrange(movable, footprints, sheet, projection, extrasBeside, spacing);
            if (slots.Count == 0)
                continue;
            var (place, shortfall) = Roomiest(places, Extent(slots, footprints));
            if (shortfall <= 0)
                return (slots, place, 0);
            // Only a strictly smaller shortfall replaces the best, so the earlier arrangement wins
            // ties.
            if (shortfall < (best?.Shortfall ?? double.MaxValue))
                best = (slots, place, shortfall);
        }
        // The fallback reads places[0], so at least one free place is assumed.
        return best ?? (new List<Slot>(), places[0], double.MaxValue);
    }

    /// <summary>The free places on the sheet for the given keep-out bands.</summary>
    public static IReadOnlyList<FreeBand> FreePlacesMm(string sizeToken, IReadOnlyList<KeepOutZone>? keepOuts)
        => FreePlacesMm(sizeToken, SheetGeometry.ResolveMm(sizeToken), keepOuts);

    /// <summary>Where views may stand: the format's generation drawable area with every
    /// padded reserved band carved out.</summary>
    private static IReadOnlyList<FreeBand> FreePlacesMm(string sizeToken, (double Width, double Height) sheet,
        IReadOnlyList<KeepOutZone>? keepOuts)
    {
        var drawableRect = DrawableAreaResolver.GenerationDrawableRectMm(sizeToken);
        var boxes = PaddedReservedBoxesMm(sizeToken, sheet, keepOuts);
        // On a sheet that follows a reference the bands split it into separate openings;
        // otherwise they are carved from one drawable band.
        if (!ReferenceArrangement.FollowsAReferenceSheet(keepOuts))
            return [FreeBand.Carve(drawableRect, boxes)];
        return FreeBand.Openings(drawableRect, boxes);
    }

    /// <summary>ReservedBoxesMm grown by <see cref="KeepOutMarginMm"/>.</summary>
    private static List<double[]> PaddedReservedBoxesMm(string sizeToken, (double Width, double Height) sheet,
        IReadOnlyList<KeepOutZone>? keepOuts)
        => ReservedBoxesMm(sizeToken, sheet, keepOuts)
            .Select(box => RectGeometry.Inset(box, -KeepOutMarginMm)).ToList();

    /// <summary>The declared keep-out bands in sheet millimetres, unpadded.</summary>
    private static IEnumerable<double[]> DeclaredBoxesMm(IReadOnlyList<KeepOutZone>? keepOuts,
        (double Width, double Height) sheet)
        => (keepOuts ?? [])
            .Where(keepOut => keepOut.NormalizedBbox is { Length: >= 4 })
            .Select(keepOut => keepOut.NormalizedBbox!)
            .Select(bbox => new[] { bbox[0] * sheet.Width, bbox[1] * sheet.Height, bbox[2] * sheet.Width, bbox[3] * sheet.Height });

    /// <summary>The required gap between two views, in millimetres, given the lanes each
    /// reserves. See <see cref="DrawingLayoutConstants.RequiredViewGapMm"/>.</summary>
    private static double Gap((double Width, double Height) sheet, double firstLaneMm, double secondLaneMm)
        => DrawingLayoutConstants.RequiredViewGapMm(UnitConvert.MmToMeters(sheet.Width),
            UnitConvert.MmToMeters(sheet.Height), firstLaneMm, secondLaneMm);

    /// <summary>A side of a parent view on the sheet.</summary>
    private enum Side
    {
        Right,
        Left,
        Above,
        Below,
    }

    /// <summary>Which screen side a standard view sits on under a first- or third-angle
    /// projection: first angle swaps right with left and top with bottom.</summary>
    private static Side? SideOf(string kind, bool firstAngle)
    {
        if (DrawingViewKinds.Is(kind, "right"))
            return firstAngle ? Side.Left : Side.Right;
        if (DrawingViewKinds.Is(kind, "left"))
            return firstAngle ? Side.Right : Side.Left;
        if (DrawingViewKinds.Is(kind, "top"))
            return firstAngle ? Side.Below : Side.Above;
        if (DrawingViewKinds.Is(kind, "bottom"))
            return firstAngle ? Side.Above : Side.Below;
        return null;
    }

    /// <summary>One view's placed box: its centre and size in sheet millimetres.</summary>
    private readonly record struct Slot(string Id, double X, double Y, double W, double H);

    /// <summary>An outcome with how far it overflows the sheet (zero when it fits).</summary>
    private sealed record Seating(Outcome Outcome, double Overflow);

    /// <summary>The laid-out views, whether they fit the sheet, and whether their learned
    /// places overlap each other.</summary>
    public readonly record struct Outcome(List<DrawingViewSpec> Views, bool Fits, bool LearnedLayoutCollides);

    /// <summary>What a pictorial's footprint is measured from when it is redrawn at its own
    /// scale.</summary>
    private readonly record struct PictorialScale(double[] BboxMm, double SheetScale, bool ReservesAnnotationLane);

    /// <summary>Where an arrangement seated its views, and the own scale of every pictorial
    /// it redrew.</summary>
    private sealed record Apart(List<Slot> Slots, IReadOnlyDictionary<string, double> OwnScales);

    /// <summary>The width and height of the largest free opening on the sheet.</summary>
    public static (double Width, double Height) UsableAreaMm(string sizeToken,
        IReadOnlyList<KeepOutZone>? keepOuts)
    {
        // The largest opening by area wins. The null-forgiving operator assumes that at least one
        // place exists.
        var place = FreePlacesMm(sizeToken, keepOuts).MaxBy(candidate => candidate.Width * candidate.Height)!;
        return (place.Width, place.Height);
    }
}
