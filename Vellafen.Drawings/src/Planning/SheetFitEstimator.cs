using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>How much of the sheet the planned views take: each view's drawn box from the model's
/// envelope at its scale, the annotation lanes it reserves, and whether some arrangement of the
/// views fits the drawable area of a sheet at a scale.</summary>
public static class SheetFitEstimator
{
    /// <summary>A view's drawn box in sheet millimetres, and the lane it reserves beside
    /// (left and right) and above and below it for its annotations.</summary>
    public sealed record ViewFootprint(string Id, double WidthMm, double HeightMm, double LaneFlankingMm,
        double LaneStackedMm)
    {
        /// <summary>The lane reserved along the given axis: beside the view when horizontal,
        /// above and below it otherwise.</summary>
        public double Beside(bool horizontal) => horizontal ? LaneFlankingMm : LaneStackedMm;
    }

    /// <summary>The sheet and scale the estimator settled on, and why, when it moved either.</summary>
    public readonly record struct FitOutcome(string SheetSize, double Scale, string? Warning);

    /// <summary>A view's drawn width and height in sheet millimetres.</summary>
    public readonly record struct DrawnExtent(double W, double H)
    {
        public bool HasGeometry => W > 0 && H > 0;
    }

    /// <summary>The footprints of the views with an id and a measurable extent, in the order given.
    /// <paramref name="flatPatternMm"/> is the flat pattern's own width and height where known (the
    /// envelope's two largest sides otherwise); <paramref name="laneReserveMm"/> replaces the
    /// default annotation lane reserve.</summary>
    public static IReadOnlyList<ViewFootprint> ViewFootprints(IReadOnlyList<DrawingViewSpec> views, double[]? bboxMm,
        double scale, bool reservesAnnotationLane = false, double[]? flatPatternMm = null, double? laneReserveMm = null)
    {
        var footprints = new List<ViewFootprint>();
        foreach (var view in views)
        {
            if (string.IsNullOrWhiteSpace(view.Id))
                continue;
            var drawn = Drawn(view, views, bboxMm, scale, flatPatternMm, 0);
            if (!drawn.HasGeometry)
                continue;
            var lane = reservesAnnotationLane && DrawingLayoutConstants.CarriesAnnotationLane(view)
                ? laneReserveMm ?? DrawingLayoutConstants.AnnotationLaneReserveMm
                : 0;
            footprints.Add(new ViewFootprint(view.Id, drawn.W, drawn.H, lane, lane));
        }
        return footprints;
    }

    /// <summary>The view's drawn extent at its own scale, or at <paramref name="sheetScale"/> when it
    /// carries none; zero where the envelope or the view's parent cannot be read.</summary>
    public static DrawnExtent DrawnExtentMm(DrawingViewSpec view, IReadOnlyList<DrawingViewSpec> views, double[]? bboxMm,
        double sheetScale)
        => Drawn(view, views, bboxMm, sheetScale, null, 0);

    /// <summary>Whether some arrangement of the views, at the scale, fits the largest free opening
    /// of the sheet, each side kept <paramref name="marginMm"/> clear. Views with nothing to measure
    /// fit any sheet.</summary>
    public static bool FitsAnyArrangement(IReadOnlyList<DrawingViewSpec> views, double[]? bboxMm, double scale,
        string sheetSize, bool reservesAnnotationLane, double marginMm = 0, IReadOnlyList<KeepOutZone>? keepOuts = null)
    {
        if (ViewFootprints(views, bboxMm, scale, reservesAnnotationLane).Count == 0)
            return true;
        var (sheetWidth, sheetHeight) = SheetGeometry.ResolveMm(sheetSize);
        if (sheetWidth <= 0 || sheetHeight <= 0 || bboxMm is null)
            return false;
        var usable = ViewLayoutSolver.UsableAreaMm(sheetSize, keepOuts);
        return ViewLayoutSolver.ClusterFootprintsMm(views, bboxMm, scale, sheetSize, reservesAnnotationLane)
            .Any(extent => extent.Width + 2 * marginMm <= usable.Width && extent.Height + 2 * marginMm <= usable.Height);
    }

    /// <summary>The next size up the sheet ladder, or the sheet itself when it is the largest or
    /// not on the ladder.</summary>
    public static string NextLargerSheet(string sheetSize)
    {
        var ladder = SheetGeometry.LadderFor(sheetSize);
        var at = IndexOn(ladder, sheetSize);
        return at >= 0 && at + 1 < ladder.Count ? ladder[at + 1] : sheetSize;
    }

    /// <summary>The sheet and scale the views are drawn on: the planned scale on the smallest
    /// sheet, from <paramref name="minimumSheet"/> up, that holds them (only
    /// <paramref name="minimumSheet"/> when <paramref name="sheetSizeStands"/>); otherwise the
    /// largest rung of the standard's ladder below it that fits; otherwise the smallest rung on
    /// the largest sheet tried. Rungs above the planned scale up to <paramref name="scaleCeiling"/>
    /// are tried first on the minimum sheet.</summary>
    public static FitOutcome ResolveFitOutcome(string minimumSheet, double scale, IReadOnlyList<DrawingViewSpec> views,
        double[]? bboxMm, bool reservesAnnotationLane, bool raisedForAnnotations, string normalizedStandard,
        bool sheetSizeStands, double? scaleCeiling)
    {
        var raisedWarning = raisedForAnnotations
            ? $"sheet {minimumSheet} is used because the model marks many dimensions for these views"
            : null;
        if (views is not { Count: > 0 } || bboxMm is not { Length: >= 2 } || scale <= 0)
            return new FitOutcome(minimumSheet, scale, raisedWarning);

        bool Fits(double rung, string sheet) => FitsAnyArrangement(views, bboxMm, rung, sheet, reservesAnnotationLane);
        var ladder = StandardScaleLadder.ForStandard(normalizedStandard).OrderByDescending(rung => rung).ToList();

        if (scaleCeiling is { } ceiling && ceiling > scale)
        {
            var raised = ladder.Where(rung => rung <= ceiling && rung > scale).FirstOrDefault(rung => Fits(rung, minimumSheet));
            if (raised > 0)
                return new FitOutcome(minimumSheet, raised, raisedWarning);
        }

        var sheets = sheetSizeStands ? new List<string> { minimumSheet } : SheetsFrom(minimumSheet);
        foreach (var sheet in sheets)
        {
            if (!Fits(scale, sheet))
                continue;
            return sheet == minimumSheet
                ? new FitOutcome(sheet, scale, raisedWarning)
                : new FitOutcome(sheet, scale,
                    $"sheet {minimumSheet} does not hold these views at {PlanScaleResolver.ScaleDisplay(scale)}, so {sheet} is used");
        }

        foreach (var rung in ladder.Where(rung => rung < scale))
        foreach (var sheet in sheets)
        {
            if (Fits(rung, sheet))
                return new FitOutcome(sheet, rung,
                    $"the views do not fit sheet {sheets[0]} at {PlanScaleResolver.ScaleDisplay(scale)}, so they are drawn at "
                    + $"{PlanScaleResolver.ScaleDisplay(rung)} on {sheet}");
        }

        var smallest = ladder.Where(rung => rung < scale).DefaultIfEmpty(scale).Min();
        var largest = sheets[sheets.Count - 1];
        return new FitOutcome(largest, smallest,
            $"the views do not fit sheet {largest} at any scale down to {PlanScaleResolver.ScaleDisplay(smallest)}");
    }

    /// <summary>The sheet and every larger size on its ladder.</summary>
    private static List<string> SheetsFrom(string sheetSize)
    {
        var ladder = SheetGeometry.LadderFor(sheetSize);
        var at = IndexOn(ladder, sheetSize);
        return at < 0 ? new List<string> { sheetSize } : ladder.Skip(at).ToList();
    }

    private static int IndexOn(IReadOnlyList<string> ladder, string sheetSize)
    {
        for (var i = 0; i < ladder.Count; i++)
        {
            if (string.Equals(ladder[i], sheetSize, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ladder[i], SheetGeometry.SizeClassOf(sheetSize), StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>The drawn extent: the envelope's sides the view's direction shows, at its scale. A
    /// section shows its parent's depth across its cut, a detail its circle, a derived view its
    /// parent's extent, a pictorial the isometric projection of the envelope.</summary>
    private static DrawnExtent Drawn(DrawingViewSpec view, IReadOnlyList<DrawingViewSpec> views, double[]? bboxMm,
        double sheetScale, double[]? flatPatternMm, int depth)
    {
        if (bboxMm is not { Length: >= 2 } || depth > views.Count)
            return default;
        var scale = view.Scale is > 0 ? view.Scale.Value : sheetScale;
        if (scale <= 0)
            return default;
        double x = Math.Abs(bboxMm[0]), y = Math.Abs(bboxMm[1]), z = bboxMm.Length >= 3 ? Math.Abs(bboxMm[2]) : 0;
        var kind = KindOf(view);
        var parent = views.FirstOrDefault(other => !string.IsNullOrEmpty(view.ParentViewId)
            && string.Equals(other.Id, view.ParentViewId, StringComparison.OrdinalIgnoreCase) && !ReferenceEquals(other, view));

        (double W, double H) model;
        switch (kind)
        {
            case DrawingViewKinds.Front or DrawingViewKinds.Back:
                model = (x, y);
                break;
            case DrawingViewKinds.Top or DrawingViewKinds.Bottom:
                model = (x, z);
                break;
            case DrawingViewKinds.Right or DrawingViewKinds.Left:
                model = (z, y);
                break;
            case DrawingViewKinds.Isometric or "trimetric" or "dimetric":
                model = ((x + z) / Math.Sqrt(2), y * Math.Sqrt(2.0 / 3) + (x + z) / Math.Sqrt(6));
                break;
            case DrawingViewKinds.FlatPattern:
                var sides = flatPatternMm is { Length: >= 2 } ? new[] { flatPatternMm[0], flatPatternMm[1] }
                    : new[] { x, y, z }.OrderByDescending(side => side).Take(2).ToArray();
                model = (Math.Abs(sides[0]), Math.Abs(sides[1]));
                break;
            case DrawingViewKinds.Detail:
                if (view.DetailRadius is > 0)
                {
                    var diameter = 2 * view.DetailRadius.Value * 1000;
                    model = (diameter, diameter);
                    break;
                }
                var around = AtModelSize(parent, views, bboxMm, flatPatternMm, depth);
                var side = Math.Min(around.W, around.H) / 2;
                model = (side, side);
                break;
            case DrawingViewKinds.Section:
                var (w, h, d) = ParentSides(parent, x, y, z);
                model = view.SectionVertical == false ? (w, d) : (d, h);
                break;
            default:
                var of = parent is null ? new DrawnExtent(x, y) : AtModelSize(parent, views, bboxMm, flatPatternMm, depth);
                model = (of.W, of.H);
                break;
        }
        return new DrawnExtent(model.W * scale, model.H * scale);
    }

    /// <summary>The parent's extent in model millimetres, its own scale taken back out.</summary>
    private static DrawnExtent AtModelSize(DrawingViewSpec? parent, IReadOnlyList<DrawingViewSpec> views, double[] bboxMm,
        double[]? flatPatternMm, int depth)
    {
        if (parent is null)
            return default;
        var drawn = Drawn(parent, views, bboxMm, 1, flatPatternMm, depth + 1);
        var own = parent.Scale is > 0 ? parent.Scale.Value : 1;
        return new DrawnExtent(drawn.W / own, drawn.H / own);
    }

    /// <summary>The width, height and depth of the envelope as the parent view shows it.</summary>
    private static (double W, double H, double D) ParentSides(DrawingViewSpec? parent, double x, double y, double z)
        => (parent is null ? DrawingViewKinds.Front : KindOf(parent)) switch
        {
            DrawingViewKinds.Top or DrawingViewKinds.Bottom => (x, z, y),
            DrawingViewKinds.Right or DrawingViewKinds.Left => (z, y, x),
            _ => (x, y, z),
        };

    /// <summary>The lower-case kind; a named view goes by the orientation it names.</summary>
    private static string KindOf(DrawingViewSpec view)
    {
        var kind = (view.Kind ?? "").Trim().ToLowerInvariant();
        if ((kind is DrawingViewKinds.Named or DrawingViewKinds.Standard or "") && !string.IsNullOrWhiteSpace(view.ModelViewName))
            return view.ModelViewName.Trim().TrimStart('*').ToLowerInvariant();
        return kind;
    }
}
