using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// Turn a reference's view program into the <see cref="DrawingViewSpec"/> list the executor draws, and place those views on a sheet.
///
/// Two concerns, kept separate:
/// - <b>What is drawn</b> is the program's: each view's kind, and — for a section/detail/auxiliary — its parent
///   and cut/centre/angle in model coordinates.
/// - <b>Where they go</b> is first solved by <see cref="ViewLayoutSolver"/> at the chosen scale, then, where the
///   program carries them, taken from the reference's exactly replayed centres, or from the learned layout habit
///   and the detail placement habit.
/// </summary>
public static class ProgramViewLayout
{
    /// <summary>
    /// The projection token for <paramref name="program"/>: first-angle when the program records <c>"first"</c>,
    /// the other convention otherwise.
    /// </summary>
    public static string ProjectionOf(DrawingProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);
        return DrawingProjections.Of(program.Projection == "first");
    }

    /// <summary>
    /// Resolve <paramref name="program"/>'s views to plan specs, in the program's order, each carrying the
    /// program view's display mode where it names one. Program views that cannot be translated are dropped;
    /// <paramref name="existing"/> supplies a flat pattern the plan already carries.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="program"/>, <paramref name="model"/> or <paramref name="existing"/> is <see langword="null"/>.</exception>
    public static List<DrawingViewSpec> Specs(DrawingProgram program, ModelContextSummary model,
        IReadOnlyList<DrawingViewSpec> existing)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(existing);

        // With no view in the front role, projected views and auxiliaries still name "front" as
        // their parent.
        var frontId = program.Views.FirstOrDefault(v => v.Role == "front")?.Id ?? "front";
        var specs = new List<DrawingViewSpec>();
        foreach (var view in program.Views)
        {
            if (ToSpec(view, program, model, frontId, existing) is not { } spec) continue;
            // An empty display mode counts as none, and the spec keeps the mode ToSpec gave it.
            specs.Add(view.DisplayMode is { Length: > 0 } display ? spec with { DisplayMode = display } : spec);
        }
        return specs;
    }

    /// <summary>
    /// Place the program's views on one sheet at <paramref name="scale"/>. The solver places every view first;
    /// an exact replay then puts each view at its recorded centre, and otherwise the learned layout habit and
    /// the detail placement habit move the views they have a measurement for.
    ///
    /// <paramref name="projection"/> is the drawing's projection convention: it decides which side of the front
    /// a projected view goes on.
    /// </summary>
    /// <remarks>
    /// The layout fits the sheet only when every view has a solved centre and none is drawn past the edge of the
    /// paper; otherwise the reason names which failed.
    /// </remarks>
    public static ProgramSheetLayout Place(DrawingProgram program, ModelContextSummary model,
        IReadOnlyList<DrawingViewSpec> specs, string sheetSize, double scale, string projection,
        string? draftingStandard, IReadOnlyList<KeepOutZone> keepOuts)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(specs);

        var ladder = StandardScaleLadder.ForStandard(draftingStandard);

        // The drawing's projection, not the program's, so the placement agrees with the plan it came from.
        var solved = ViewLayoutSolver.Solve(specs, model.BoundingBoxMm, scale, sheetSize, projection, keepOuts, true);
        var positioned = solved.Views;
        // A view with no two-value centre means the solver could not place it; this alone makes
        // the layout not fit, whatever happens after.
        var solverFit = positioned.All(v => v.NormalizedCenter is { Length: 2 });
        string? layoutRationale = null;
        List<DrawingViewSpec> composed;
        if (program.Replay is { Exact: true })
        {
            // The revision recorded every view's centre, so each view is placed where it was.
            composed = ReplayPositions(positioned, program, sheetSize);
        }
        else
        {
            // The layout habit first, then each detail beside its parent, against what is placed by then.
            var habited = ApplyLayoutHabit(positioned, program, model, sheetSize, scale, projection,
                out layoutRationale);
            composed = ApplyDetailPlacement(habited, program, model, sheetSize, scale);
        }
        // One pass over the final placement, whichever path produced it.
        var offPaper = OffThePaper(composed, model, sheetSize, scale);

        // Fit needs both the solver to have placed everything and the final placement to have no
        // view past the edge.
        var onThePaper = solverFit && offPaper.Count == 0;
        return new ProgramSheetLayout(
            SheetName: "Sheet1", SheetSize: sheetSize, Scale: scale,
            MinimumScale: StandardScaleLadder.OneRungBelow(ladder, scale),
            Views: composed, Fits: onThePaper,
            Overflow: onThePaper ? null
                : !solverFit
                    ? $"the layout could not place every view on one {sheetSize} sheet at " +
                      ViewFitRepair.FormatScale(scale)
                    : $"{string.Join(", ", offPaper)} would be drawn past the edge of {sheetSize} at " +
                      ViewFitRepair.FormatScale(scale),
            HabitRationale: layoutRationale);
    }

    /// <summary>
    /// The ids of the views whose drawn extent, measured from the centre this plan gives them, runs past the
    /// edge of the paper. Reported rather than moved.
    /// </summary>
    private static List<string> OffThePaper(IReadOnlyList<DrawingViewSpec> positioned, ModelContextSummary model,
        string sheetSize, double scale)
    {
        var (sheetWidthMm, sheetHeightMm) = SheetGeometry.ResolveMm(sheetSize);
        // An unresolved sheet size gives no paper to measure against, so no view is reported off
        // it.
        if (sheetWidthMm <= 0 || sheetHeightMm <= 0) return [];

        var footprints = SheetFitEstimator.ViewFootprints(positioned, model.BoundingBoxMm, scale)
                             .ToDictionary(f => f.Id, f => f, StringComparer.OrdinalIgnoreCase);
        var offPaper = new List<string>();
        foreach (var spec in positioned)
        {
            var id = spec.Id;
            if (id is not { Length: > 0 }) continue;
            var center = spec.NormalizedCenter;
            if (center is not { Length: >= 2 } || !footprints.TryGetValue(id, out var size)) continue;

            var x = center[0] * sheetWidthMm;
            var y = center[1] * sheetHeightMm;
            // Each edge is checked separately; a view exactly touching the paper's edge is still
            // on it.
            if (x - size.WidthMm / 2 < 0 || y - size.HeightMm / 2 < 0
                || x + size.WidthMm / 2 > sheetWidthMm
                || y + size.HeightMm / 2 > sheetHeightMm)
                offPaper.Add(id);
        }
        return offPaper;
    }

    /// <summary>
    /// Place each detail not yet settled beside its parent at the habit's measured gap, on the first side — the
    /// habit's direction for it, then the others — that keeps it on the paper and clear of the views placed so
    /// far, and settle it there (<c>CenterSource="learned"</c>). A detail whose parent has no resolved centre or
    /// footprint, or that no side leaves clear, keeps the solver's centre.
    /// </summary>
    internal static List<DrawingViewSpec> ApplyDetailPlacement(List<DrawingViewSpec> specs,
        DrawingProgram program, ModelContextSummary model, string sheetSize, double scale)
    {
        var habit = program.DetailPlacement;
        if (habit is not { Says: true }) return specs;
        var (sheetWidthMm, sheetHeightMm) = SheetGeometry.ResolveMm(sheetSize);
        if (sheetWidthMm <= 0 || sheetHeightMm <= 0) return specs;

        var footprints = SheetFitEstimator.ViewFootprints(specs, model.BoundingBoxMm, scale)
                             .ToDictionary(f => f.Id, f => f, StringComparer.OrdinalIgnoreCase);
        // Never closer than the minimum view gap, even when the references measured less. The
        // habit's gap must be present once Says is true, or this throws.
        var gapMm = Math.Max(habit.GapMm!.Value, DrawingLayoutConstants.MinViewGapMm);
        var placed = new List<DrawingViewSpec>(specs);

        // Distinct (parent, placement) pairs already taken, so a later detail on the same parent is not put on
        // a side another detail already occupies.
        var takenPlacements = new HashSet<(string Parent, string Placement)>();

        // How many details have been tried beside a parent so far; the Nth takes the habit's Nth direction first.
        var takenOnParent = 0;
        for (var i = 0; i < placed.Count; i++)
        {
            var detailSpec = placed[i];
            if (detailSpec.Kind != "detail" || detailSpec.Id is null) continue;
            // A centre already set by the replay or the layout habit is not moved by the detail
            // habit.
            if (detailSpec.CenterSource == "learned") continue; // a settled spot stays
            if (!footprints.TryGetValue(detailSpec.Id, out var detail)) continue;

            // The parent's drawn extents. Unavailable means there is nothing to measure a gap from, and the
            // detail is left to the solver.
            var parent = Beside(placed, footprints, detailSpec.ParentViewId, sheetWidthMm, sheetHeightMm);
            if (parent is null) continue;

            if (Clear(habit, takenPlacements.ToReadOnlySet(), placed, footprints, detailSpec, parent.Value, detail, gapMm,
                    sheetWidthMm, sheetHeightMm, takenOnParent++) is not { } clear)
                continue;

            // Recorded only after the side is proven clear, so a detail that fell back to the
            // solver leaves every side of its parent free for the next detail.
            takenPlacements.Add((detailSpec.ParentViewId!, clear.Side));
            // Writing into placed rather than specs makes this detail an obstacle for every later
            // detail's overlap test.
            placed[i] = detailSpec with
            {
                CenterSource = "learned",
                NormalizedCenter = SheetGeometry.NormalizedOfMm(clear.At.XMm, clear.At.YMm, sheetWidthMm, sheetHeightMm)
            };
        }

        return placed;
    }

    /// <summary>
    /// The first side of <paramref name="parent"/>, in <see cref="Sides"/> order, on which <paramref name="detail"/>
    /// placed at the habit's gap stays on the paper and overlaps no other placed view — with the centre it takes
    /// there — or null when no side does.
    /// </summary>
    private static (string Side, (double XMm, double YMm) At)? Clear(DetailPlacementHabit habit,
        IReadOnlySet<(string Parent, string Placement)> taken, List<DrawingViewSpec> placed,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, DrawingViewSpec detailSpec,
        (double XMm, double YMm, double WidthMm, double HeightMm) parent, SheetFitEstimator.ViewFootprint detail,
        double gapMm, double sheetWidthMm, double sheetHeightMm, int nth)
    {
        foreach (var side in Sides(habit, taken, detailSpec.ParentViewId!, nth))
        {
            if (Alongside(parent, detail, side, gapMm) is not { } at) continue;
            // The detail's whole extent, not just its centre, must lie inside the paper.
            if (at.XMm - detail.WidthMm / 2 < 0 || at.YMm - detail.HeightMm / 2 < 0
                || at.XMm + detail.WidthMm / 2 > sheetWidthMm || at.YMm + detail.HeightMm / 2 > sheetHeightMm)
                continue;
            if (Overlaps(placed, footprints, detailSpec.Id, at.XMm, at.YMm, detail, sheetWidthMm, sheetHeightMm))
                continue;
            return (side, at);
        }
        return null;
    }

    /// <summary>
    /// Whether <paramref name="detail"/> centred at (<paramref name="atX"/>, <paramref name="atY"/>) overlaps
    /// the footprint of any other placed view with a resolved centre.
    /// </summary>
    private static bool Overlaps(List<DrawingViewSpec> placed, IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints,
        string detailId, double atX, double atY, SheetFitEstimator.ViewFootprint detail,
        double sheetWidthMm, double sheetHeightMm)
    {
        foreach (var other in placed)
        {
            // The detail is skipped so its own solved spot never blocks it.
            if (other.Id is not { } id || string.Equals(id, detailId, StringComparison.OrdinalIgnoreCase))
                continue;
            var center = other.NormalizedCenter;
            if (center is not { Length: >= 2 } || !footprints.TryGetValue(id, out var size)) continue;

            var x = center[0] * sheetWidthMm;
            var y = center[1] * sheetHeightMm;
            // Two boxes overlap when their centres are closer than half their summed sizes on both
            // axes. Touching edges, where the distance equals that half-sum, do not count.
            if (Math.Abs(atX - x) < (detail.WidthMm + size.WidthMm) / 2
                && Math.Abs(atY - y) < (detail.HeightMm + size.HeightMm) / 2)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The parent's drawn centre and extent in paper millimetres, from its already-resolved normalized centre
    /// and the footprint the placement run measured for it.
    /// </summary>
    private static (double XMm, double YMm, double WidthMm, double HeightMm)? Beside(List<DrawingViewSpec> specs,
        IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints, string? parentId,
        double sheetWidthMm, double sheetHeightMm)
    {
        if (parentId is null) return null;
        var spec = specs.FirstOrDefault(s => string.Equals(s.Id, parentId, StringComparison.OrdinalIgnoreCase));
        if (spec?.Id is null) return null;
        var center = spec.NormalizedCenter;
        if (center is not { Length: >= 2 } || !footprints.TryGetValue(spec.Id, out var size)) return null;
        return (center[0] * sheetWidthMm, center[1] * sheetHeightMm, size.WidthMm, size.HeightMm);
    }

    /// <summary>
    /// The detail's center placed beside the parent — on <paramref name="direction"/>'s side, from its
    /// own measured extent and the habit's gap. A direction with no placement is skipped.
    /// </summary>
    private static (double XMm, double YMm)? Alongside((double XMm, double YMm, double WidthMm, double HeightMm) parent,
        SheetFitEstimator.ViewFootprint detail, string direction, double gapMm) =>
        ProjectionFrames.PlacedBy(direction) switch
        {
            ViewPlacement.Left => (parent.XMm - parent.WidthMm / 2 - gapMm - detail.WidthMm / 2, parent.YMm),
            ViewPlacement.Right => (parent.XMm + parent.WidthMm / 2 + gapMm + detail.WidthMm / 2, parent.YMm),
            ViewPlacement.Top => (parent.XMm, parent.YMm + parent.HeightMm / 2 + gapMm + detail.HeightMm / 2),
            ViewPlacement.Bottom => (parent.XMm, parent.YMm - parent.HeightMm / 2 - gapMm - detail.HeightMm / 2),
            _ => null,
        };

    /// <param name="taken">(parent, placement) already owned by another detail on this drawing.</param>
    /// <param name="nth">How many details have been tried before this one; picks the habit's direction tried first.</param>
    private static IEnumerable<string> Sides(DetailPlacementHabit habit,
        IReadOnlySet<(string Parent, string Placement)> taken, string parent, int nth)
    {
        var measured = habit.DirectionFor(nth);
        // The measured direction first, then every placement name; Distinct drops the measured
        // one's repeat, so each side is tried once.
        return new[] { measured }
            .Concat(ProjectionFrames.Placements.Select(placement => ProjectionFrames.Name(placement)))
            .Distinct(StringComparer.Ordinal)
            .Where(side => !taken.Contains((parent, side)));
    }

    /// <summary>
    /// Place views by the learned layout habit. The front goes at the habit's sheet fraction where it records
    /// one, otherwise where it already sits; a view whose role has a recorded offset from the front goes at that
    /// offset; a projected view goes at its recorded gap beside the front, on the side the projection puts it;
    /// and the isometric goes at its recorded inset from its recorded corner. The placed set, isometric aside,
    /// is then shifted onto the sheet whole, or centred on it when it cannot fit.
    /// </summary>
    internal static List<DrawingViewSpec> ApplyLayoutHabit(List<DrawingViewSpec> specs,
        DrawingProgram program, ModelContextSummary model, string sheetSize, double scale, string projection,
        out string? rationale)
    {
        rationale = null;
        var habit = program.Layout;
        if (habit is null) return specs;

        var (width, height) = SheetGeometry.ResolveMm(sheetSize);
        if (width <= 0 || height <= 0) return specs;

        // What each view will occupy on the sheet.
        var footprints = SheetFitEstimator.ViewFootprints(specs, model.BoundingBoxMm, scale)
            .ToDictionary(f => f.Id, f => f, StringComparer.OrdinalIgnoreCase);

        // Each view's size as the references drew it where the habit recorded it, otherwise the footprint.
        var sizes = AsTheReferenceDrawsThem(specs, habit, footprints, model, scale);

        var front = specs.FirstOrDefault(v => v.Kind == "front" && v.Id is not null && sizes.ContainsKey(v.Id!));
        var frontCenter = front?.NormalizedCenter;
        // Without a front with a resolved centre and size there is nothing to measure offsets
        // from, so the habit is not applied at all.
        if (frontCenter is not { Length: >= 2 }) return specs;

        var first = DrawingProjections.IsFirstAngle(projection);
        // A recorded sheet fraction pins the front; it is read as two values, x against width and
        // y against height. Otherwise the front stays where the solver put it.
        var frontX = habit.FrontFraction is { Length: >= 2 } pin ? pin[0] * width : frontCenter[0] * width;
        var frontY = habit.FrontFraction is { Length: >= 2 } pinned ? pinned[1] * height : frontCenter[1] * height;
        var frontMm = sizes[front!.Id!];
        var frontHalfWidth = frontMm.Item1 / 2d;
        var frontHalfHeight = frontMm.Item2 / 2d;

        var at = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        var isometricAt = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in specs)
        {
            if (spec.Id is null || !sizes.TryGetValue(spec.Id, out var extent)) continue;

            // A view whose role has an offset recorded from the front is placed at that offset.
            var part = LayoutRoleOf(spec);
            // A recorded offset from the front takes priority over the kind rules below, for every
            // view except the front itself.
            if (spec.Kind != "front" && habit.OffsetFromFrontMm.TryGetValue(part, out var mm) && mm.Length >= 2)
            {
                at[spec.Id] = [frontX + mm[0], frontY + mm[1]];
                continue;
            }

            // Otherwise by kind; a kind the habit has no measurement for keeps its solved centre.
            switch (spec.Kind)
            {
                case "front":
                    at[spec.Id] = [frontX, frontY];
                    continue;
                case "right":
                    if (GapTo(habit, "right", habit.GapSideMm) is not { } sideRight) break;
                    // In first-angle projection the right view goes left of the front; otherwise
                    // right. A 100 mm front at x = 150, a 10 mm gap and a 60 mm view give 150 + 50
                    // + 10 + 30 = 240, or 60 in first-angle.
                    at[spec.Id] = [first
                        ? frontX - frontHalfWidth - sideRight - extent.Item1 / 2
                        : frontX + frontHalfWidth + sideRight + extent.Item1 / 2,
                        frontY];
                    continue;
                case "left":
                    if (GapTo(habit, "left", habit.GapSideMm) is not { } sideLeft) break;
                    at[spec.Id] = [first
                        ? frontX + frontHalfWidth + sideLeft + extent.Item1 / 2
                        : frontX - frontHalfWidth - sideLeft - extent.Item1 / 2,
                        frontY];
                    continue;
                case "top":
                    if (GapTo(habit, "top", habit.GapTopMm) is not { } topGap) break;
                    // In first-angle the top view sits below the front, at a lower y; otherwise
                    // above.
                    at[spec.Id] = [
                        frontX,
                        first
                            ? frontY - frontHalfHeight - topGap - extent.Item2 / 2
                            : frontY + frontHalfHeight + topGap + extent.Item2 / 2,
                    ];
                    continue;
                // The bottom view uses the same pooled figure as the top where no bottom gap was
                // measured.
                case "bottom" when GapTo(habit, "bottom", habit.GapTopMm) is { } bottomGap:
                    at[spec.Id] = [
                        frontX,
                        first
                            ? frontY + frontHalfHeight + bottomGap + extent.Item2 / 2
                            : frontY - frontHalfHeight - bottomGap - extent.Item2 / 2,
                    ];
                    continue;
                case "isometric":
                    if (habit.IsoCorner is not { } corner || habit.IsoOffsetMm is not { Length: >= 2 } inset) break;
                    // The corner is read by its words: ending in left measures the inset from the
                    // left edge, starting with bottom from the bottom edge; any other word takes
                    // the opposite edge.
                    var isoX = corner.EndsWith("left", StringComparison.OrdinalIgnoreCase)
                        ? inset[0] + extent.Item1 / 2
                        : width - inset[0] - extent.Item1 / 2;
                    var isoY = corner.StartsWith("bottom", StringComparison.OrdinalIgnoreCase)
                        ? inset[1] + extent.Item2 / 2
                        : height - inset[1] - extent.Item2 / 2;
                    isometricAt[spec.Id] = [isoX, isoY];
                    continue;
            }
        }

        // If the placed arrangement leaves the sheet, carry the whole set along by how far it is out — all
        // views together, so their relative placement is unchanged; a set wider or taller than the sheet is
        // centred on it instead.
        var shift = ShiftThatBringsThemOnTheSheet(at, sizes, width, height);
        var placed = new List<DrawingViewSpec>();
        foreach (var spec in specs)
        {
            double[]? placedAt = spec.Id is not null && at.TryGetValue(spec.Id, out var p)
                ? [p[0] + shift.Offset[0], p[1] + shift.Offset[1]]
                : spec.Id is not null && isometricAt.TryGetValue(spec.Id, out var isoPlacement)
                    ? isoPlacement
                    : null;
            placed.Add(placedAt is { } position
                ? spec with
                {
                    CenterSource = "learned",
                    NormalizedCenter = SheetGeometry.NormalizedOfMm(position[0], position[1], width, height),
                }
                : spec);
        }

        // Counts views with a habit position, whether or not the shift moved them.
        var changed = at.Count + isometricAt.Count;
        if (changed > 0)
        {
            rationale =
                $"{changed} view(s) placed by the learned layout habit ({habit.References} reference(s)): " +
                $"front at ({frontX + shift.Offset[0]:0}, {frontY + shift.Offset[1]:0}) mm, side gap " +
                $"{habit.GapSideMm:0.#} mm, " +
                $"top gap {habit.GapTopMm:0.#} mm" +
                (habit.IsoCorner is { } isoCorner ? $", isometric at the {isoCorner}" : "") +
                (shift.Offset[0] != 0 || shift.Offset[1] != 0
                    ? shift.FitsOnTheSheet
                        ? $", the arrangement carried {shift.Offset[0]:0}, {shift.Offset[1]:0} mm to sit on the paper"
                        : $", and the arrangement is wider than {sheetSize} at {ViewFitRepair.FormatScale(scale)}, " +
                          $"so it is centred on the paper rather than traded for one that fits"
                    : "");
        }

        return placed;
    }

    /// <summary>
    /// The gap this direction's references measured, or <paramref name="pooled"/> where there is no measurement —
    /// a habit persisted before the side was measured per direction carries one figure for every side.
    /// </summary>
    private static double? GapTo(LayoutHabit habit, string kind, double? pooled) =>
        habit.GapToRoleMm.TryGetValue(kind, out var measured) ? measured : pooled;

    /// <summary>
    /// Each view's drawn width and height in paper millimetres. Where the habit recorded a view kind's extent
    /// as a proportion of the model's largest extent, that proportion at the view's own scale; otherwise, or
    /// where that gives no positive size, the sizer's footprint.
    /// </summary>
    private static Dictionary<string, (double, double)> AsTheReferenceDrawsThem(IReadOnlyList<DrawingViewSpec> specs,
        LayoutHabit habit, IReadOnlyDictionary<string, SheetFitEstimator.ViewFootprint> footprints,
        ModelContextSummary model, double scale)
    {
        var model0 = model.BoundingBoxMm is { Length: > 0 } box ? box.Max() : 0;
        var sizes = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in specs)
        {
            if (spec.Id is not { Length: > 0 } id || !footprints.TryGetValue(id, out var footprint)) continue;
            var mm = (footprint.WidthMm, footprint.HeightMm);

            // A view the revision never measured stays as the sizer saw it.
            if (model0 <= 0 || !habit.ExtentOfSpan.TryGetValue(spec.Kind, out var bank) || bank is not { Length: >= 2 })
            {
                sizes[id] = mm;
                continue;
            }

            var nearScale = ScaleOf(spec, scale);
            // The recorded proportion times the model's largest extent times the view's scale: 0.5
            // of a 200 mm model at 1:2 gives 50 mm.
            var lifted = (bank[0] * model0 * nearScale, bank[1] * model0 * nearScale);
            // A zero or negative product falls back to the sizer's footprint, so a bad record
            // never yields an empty view.
            sizes[id] = lifted is { Item1: > 0, Item2: > 0 } ? lifted : mm;
        }

        return sizes;
    }

    /// <summary>
    /// The scale a view is drawn at: its own where it carries a positive one, otherwise the sheet's.
    /// </summary>
    private static double ScaleOf(DrawingViewSpec spec, double sheetScale) =>
        spec.Scale is { } recorded && recorded > 0 ? recorded : sheetScale;

    /// <summary>
    /// The offset that brings the set onto the sheet, and whether any offset can. A set the paper holds is
    /// carried along whole — all views together, so their relative placement is unchanged; where the paper
    /// is too small for it, it is centred on it.
    /// </summary>
    private static (double[] Offset, bool FitsOnTheSheet) ShiftThatBringsThemOnTheSheet(
        Dictionary<string, double[]> centres,
        Dictionary<string, (double, double)> sizes,
        double widthMm, double heightMm)
    {
        if (centres.Count == 0) return (new double[2], true);

        // Extents are taken over the edges of every view, so the shift keeps whole views, not just
        // centres, on the paper.
        var leftmost = centres.Min(c => c.Value[0] - sizes[c.Key].Item1 / 2);
        var rightmost = centres.Max(c => c.Value[0] + sizes[c.Key].Item1 / 2);
        var topmost = centres.Min(c => c.Value[1] - sizes[c.Key].Item2 / 2);
        var bottommost = centres.Max(c => c.Value[1] + sizes[c.Key].Item2 / 2);

        return (new[] { Onto(leftmost, rightmost, widthMm), Onto(topmost, bottommost, heightMm) },
            rightmost - leftmost <= widthMm && bottommost - topmost <= heightMm);
    }

    /// <summary>
    /// The shift along one axis that keeps a set between <c>0</c> and <c>sheet</c>: the whole set if it fits,
    /// the centre if it does not, no shift where it is already on the paper.
    /// </summary>
    private static double Onto(double low, double high, double sheetMm) =>
        high - low > sheetMm
            ? (sheetMm - low - high) / 2
            : low < 0 ? -low : high > sheetMm ? sheetMm - high : 0;

    /// <summary>
    /// The centres a reference recorded for a replay that was reproduced exactly. Each spec is matched to an
    /// unused recorded view — an orthographic one by its program view's direction, the isometric by direction,
    /// any other by type — and takes its recorded position, normalized against the recorded sheet where one was
    /// recorded and against <paramref name="sheetSize"/> otherwise. The recorded scale is carried where it
    /// differs from the program's. A spec with no recorded counterpart keeps its resolved placement.
    /// </summary>
    internal static List<DrawingViewSpec> ReplayPositions(List<DrawingViewSpec> specs, DrawingProgram program,
        string sheetSize)
    {
        if (program.Replay is not { Exact: true, Views.Count: > 0 } replay) return specs;

        // Against the sheet the centre was recorded on; the run's sheet is only a fallback for a replay that
        // recorded none.
        var (width, height) = SheetGeometry.ResolveMm(sheetSize);
        // Both recorded dimensions must be present and positive; one alone is ignored, and the
        // run's sheet is used.
        if (replay.SheetWidthMm is { } recordedWidth && replay.SheetHeightMm is { } recordedHeight &&
            recordedWidth > 0 && recordedHeight > 0)
        {
            width = recordedWidth;
            height = recordedHeight;
        }
        if (width <= 0 || height <= 0) return specs;

        // Each recorded view is used once.
        var used = new HashSet<ReplayView>();
        var composed = new List<DrawingViewSpec>();
        foreach (var spec in specs)
        {
            var programView = program.Views.FirstOrDefault(v =>
                string.Equals(v.Id, spec.Id, StringComparison.OrdinalIgnoreCase));
            ReplayView? drawn;
            if (programView is not null && DrawingViewKinds.IsOrthographic(spec.Kind))
            {
                // An orthographic view is matched by the program view's direction, not its kind,
                // so a view drawn under another name still finds its recorded spot.
                drawn = replay.Views.FirstOrDefault(v => !used.Contains(v) &&
                    v.Direction == programView.Direction && v.PositionMm is not null);
            }
            else if (spec.Kind == "isometric")
            {
                drawn = replay.Views.FirstOrDefault(v => !used.Contains(v) &&
                    v.Direction == "isometric" && v.PositionMm is not null);
            }
            else
            {
                drawn = replay.Views.FirstOrDefault(v => !used.Contains(v) &&
                    v.Type == spec.Kind && v.PositionMm is not null);
            }

            // A recorded position with fewer than two values counts as no counterpart, and the
            // spec keeps its solved centre.
            if (drawn is not { PositionMm: { Length: >= 2 } mm })
            {
                composed.Add(spec);
                continue;
            }

            used.Add(drawn);
            composed.Add(spec with
            {
                CenterSource = "learned",
                NormalizedCenter = SheetGeometry.Normalized(mm, width, height),
                Scale = drawn.Scale is { } drawnScale && drawnScale > 0 &&
                    Math.Abs(drawnScale - program.Scale) > 1e-9
                    ? drawnScale
                    : spec.Scale,
            });
        }

        return composed;
    }

    /// <summary>
    /// The role a view's offset from the front is recorded under: a detail's subject role where the detail
    /// names a subject, otherwise the view's kind.
    /// </summary>
    private static string LayoutRoleOf(DrawingViewSpec spec) =>
        spec.Kind == "detail" && spec.DetailSubjectKind is { Length: > 0 } subject
            ? DetailRoleKeys.Of(subject)
            : spec.Kind;

    /// <summary>
    /// Whether the layout habit records an offset from the front for <paramref name="role"/>.
    /// </summary>
    private static bool PlacedByHabit(DrawingProgram program, string role) =>
        program.Layout is { } habit && habit.OffsetFromFrontMm.ContainsKey(role);

    /// <summary>Translate one program view into a plan spec, or null when it cannot be drawn.</summary>
    private static DrawingViewSpec? ToSpec(ProgramView view, DrawingProgram program, ModelContextSummary model,
        string frontId, IReadOnlyList<DrawingViewSpec> existing)
    {
        var envelope = model.Geometry?.Envelope;
        switch (view.Role)
        {
            case "front":
                return new DrawingViewSpec
                {
                    Id = view.Id, Kind = "front", CreationIntent = "named_model_view",
                    // The view's own named model view, otherwise the program's chosen orientation.
                    ModelViewName = view.ModelView ?? program.Orientation.Chosen.ModelView,
                    CenterSource = "fallback_grid", Scale = view.Scale, Required = true, Reason = view.Step.Rationale, Confidence = 1,
                };
            case "right" or "top" or "left" or "back" or "bottom":
                // Drawn by its own named model view where it has one and either has no parent or the habit
                // places it; projected from the front otherwise.
                var named = view.ModelView is { Length: > 0 } && (view.Parent is null || PlacedByHabit(program, view.Role));
                return new DrawingViewSpec
                {
                    Id = view.Id, Kind = view.Role,
                    CreationIntent = named ? "named_model_view" : "projected_from_parent",
                    ModelViewName = named ? view.ModelView : null,
                    ParentViewId = named ? null : frontId,
                    CenterSource = "fallback_grid", Scale = view.Scale, Required = true, Reason = view.Step.Rationale,
                    Confidence = view.Step.Source == "rule" ? 0.9 : 0.8,
                };
            case "isometric":
                return new DrawingViewSpec
                {
                    Id = view.Id, Kind = "isometric", CreationIntent = "named_model_view",
                    ModelViewName = "*Isometric",
                    CenterSource = "fallback_grid", Scale = view.Scale, Required = false, Reason = view.Step.Rationale, Confidence = 0.8,
                };
            case "section":
                if (view.Section is not { } section || envelope is null) return null;
                // The cut is laid on the parent the program chose for it where that is a plain view, and
                // otherwise on the first view of a fixed order the cut can be placed on.
                var recommendation = new SectionPlaneRecommendation(section.CutAxis, section.CutAtMm,
                    section.CutAtMm - envelope.CenterAlong(section.CutAxis), section.ThroughFeatures.Count,
                    section.ThroughFeatures, view.Step.Rationale);
                // The chosen parent counts only if it is a plain view, not a section or a detail
                // itself.
                var chosenParentKind = program.Views
                    .FirstOrDefault(v => v.Id == view.Parent && v.Section is null && v.Detail is null)?.Role;
                string[] orderedParentKinds = ["front", "top", "right", "left", "bottom"];
                // The chosen parent's role is tried first; Distinct stops it being tried twice
                // when it is also in the fixed list.
                foreach (var parentKind in (chosenParentKind is null ? [] : new[] { chosenParentKind }).Concat(orderedParentKinds).Distinct())
                {
                    // A role no program view holds cannot carry the cut.
                    if (!program.Views.Any(v => v.Role == parentKind)) continue;
                    var placement = SectionCutPlacer.Place(recommendation, envelope, parentKind);
                    if (placement is null) continue;
                    return new DrawingViewSpec
                    {
                        Id = view.Id, Kind = "section", CreationIntent = "section_from_parent",
                        ParentViewId = program.Views.First(v => v.Role == parentKind).Id, CenterSource = "fallback_grid",
                        SectionOffset = placement.OffsetModelMetres, SectionVertical = placement.Vertical,
                        Required = true, Reason = view.Step.Rationale, Confidence = 0.9,
                        SectionLineRef = view.Section.Label,
                    };
                }
                // No view exists to carry the cut, so no section is attempted.
                return null;
            case "detail":
                if (view.Detail is not { } detail || envelope is null) return null;
                // Without a matching parent the front is used; a program with no front view then
                // throws here.
                var parent = program.Views.FirstOrDefault(v => v.Id == view.Parent)
                             ?? program.Views.First(v => v.Role == "front");
                // Offset of the detail's centre from the envelope's centre, along the parent's plane axes.
                double[] offset =
                [
                    UnitConvert.MmToMeters(detail.CenterMm[parent.PlaneAxes[0]] - envelope.CenterAlong(parent.PlaneAxes[0])),
                    UnitConvert.MmToMeters(detail.CenterMm[parent.PlaneAxes[1]] - envelope.CenterAlong(parent.PlaneAxes[1])),
                ];
                return new DrawingViewSpec
                {
                    Id = view.Id, Kind = "detail", CreationIntent = "detail_from_parent",
                    ParentViewId = parent.Id, CenterSource = "fallback_grid",
                    DetailCenterOffset = offset, DetailRadius = UnitConvert.MmToMeters(detail.RadiusMm),
                    DetailSubjectKind = DetailRoleKeys.SubjectOf(detail.Target),
                    Scale = detail.Scale, Required = false, Reason = view.Step.Rationale, Confidence = 0.8,
                    SectionLineRef = view.Detail.Label,
                };
            case "auxiliary":
                // The first angle dimension in the program sets the fold; with none recorded no
                // auxiliary view is made.
                var foldAngle = program.Dimensions.FirstOrDefault(d => d.Kind == "angle")?.ValueMm;
                if (foldAngle is not { } angle) return null;
                return new DrawingViewSpec
                {
                    Id = view.Id, Kind = "auxiliary", CreationIntent = "auxiliary_from_parent",
                    ParentViewId = frontId, CenterSource = "fallback_grid",
                    AuxiliaryFoldAngleDegrees = angle, Required = false, Reason = view.Step.Rationale, Confidence = 0.6,
                };
            case "flat_pattern":
                // If the plan already carries a flat pattern, its spec is the right one.
                if (existing.FirstOrDefault(v => v.Kind == "flat_pattern") is { } plannedFlat)
                    return plannedFlat with { Id = view.Id, Reason = view.Step.Rationale };
                return new DrawingViewSpec
                {
                    Id = view.Id, Kind = "flat_pattern", CreationIntent = "flat_pattern_from_configuration",
                    CenterSource = "fallback_grid", Required = true, Reason = view.Step.Rationale, Confidence = 0.8,
                };
            default:
                return null;
        }
    }
}
