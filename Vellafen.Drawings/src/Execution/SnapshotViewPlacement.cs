using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Solves a drawing snapshot's view placement into normalised repair moves: each offending view
/// is repositioned so the set settles. <c>Solve</c> takes the snapshot, solves the metre-space
/// placement model, and returns a per-view figure-sheet fraction. No live COM and no client view
/// types.
/// </summary>
public static class SnapshotViewPlacement
{
    /// <summary>Titleblock keep-out kind.</summary>
    private const string TitleBlockKeepOutKind = "title_block";

    /// <summary>
    /// The repairable view-placement codes, case-insensitive. The triggering condition for Solve.
    /// </summary>
    public static readonly IReadOnlyCollection<string> RepairableCodes =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "view_off_sheet",
            "view_outside_safe_area",
            "view_too_close_to_border",
        };

    /// <summary>
    /// Whether a finding set carries any view-placement violation Solve would repair - the
    /// triggering condition for running Solve.
    /// </summary>
    public static bool Repairs(IEnumerable<LayoutIssue> issues) =>
        issues is not null && issues.Any(i => i?.Code is not null &&
            RepairableCodes.Contains(i.Code));

    /// <summary>
    /// One repair move, in the snapshot's own coordinate space. <see cref="NormalizedCenter"/> is a
    /// figure-sheet fraction (X, Y in [0,1], 0 = left/bottom) - the same frame the snapshot uses -
    /// so it applies directly as the view's new position with no inversion.
    /// </summary>
    /// <param name="ViewName">The offending view's name.</param>
    /// <param name="NormalizedCenter">The view's NEW figure-sheet-fraction centre, computed from
    /// the solution's metre-space offset.</param>
    /// <param name="Reason">The solver's move reason.</param>
    public sealed record Move(string ViewName, double[] NormalizedCenter, string Reason);

    /// <summary>
    /// Solves the snapshot's view placement into normalized moves. Pure: a snapshot in, moves out,
    /// no COM and no client-specific types.
    /// </summary>
    /// <param name="snapshot">The live drawing snapshot.</param>
    /// <param name="plan">The authored plan, for the drawable area (resolved internally via
    /// DrawableAreaResolver) and its keep-outs.</param>
    /// <param name="heldAsFound">Names the solver leaves where they are. Null or empty moves
    /// every qualifying violator.</param>
    public static IReadOnlyList<Move> Solve(
        DrawingLayoutSnapshot snapshot,
        DrawingPlan plan,
        IReadOnlyCollection<string>? heldAsFound = null)
    {
        // A missing snapshot, missing sheet or non-positive extent yields no moves; every later
        // step divides by or scales with these extents, so they must be positive.
        double sheetW = snapshot?.Sheet?.WidthMetres ?? 0;
        double sheetH = snapshot?.Sheet?.HeightMetres ?? 0;
        if (sheetW <= 0 || sheetH <= 0)
            return Array.Empty<Move>();

        // Nameful view records with an outline only.
        List<ViewLayoutInfo> views = snapshot.Views
            .Where(v => !string.IsNullOrWhiteSpace(v.Name) && v.Outline is { Length: >= 4 })
            .ToList();
        // Views without a name or a four-value outline are dropped here, so they are never moved
        // and never resolve as a parent.
        if (views.Count == 0)
            return Array.Empty<Move>();

        // Parent by name: the parent's PlannedId resolved through the nameful set (exact, no
        // geometric guess). Unresolvable parents become roots.
        Dictionary<string, string> nameByPlannedId = views
            .Where(v => !string.IsNullOrWhiteSpace(v.PlannedId))
            .GroupBy(v => v.PlannedId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);

        // The dictionary is keyed case-insensitively, so two views whose names differ only by case
        // throw here.
        Dictionary<string, double[]> centreMetresByName = views.ToDictionary(
            v => v.Name!,
            v => ToSheetMetres(Centre(v), sheetW, sheetH),
            StringComparer.OrdinalIgnoreCase);

        // Dimensions are counted per owner view and feed only the annotation reserve of views
        // without a measured lane; dimensions without an owner are ignored.
        Dictionary<string, int> dimensionsByOwner = snapshot.Dimensions
            .Where(d => !string.IsNullOrWhiteSpace(d.OwnerView))
            .GroupBy(d => d.OwnerView!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        List<ViewPlacementSolver.Item> items = views.Select(v =>
        {
            // An explicit BaseViewName wins over the PlannedParentId lookup, and a parent id that
            // resolves to no kept view leaves the view as a root.
            string? parentName = v.BaseViewName
                ?? (v.PlannedParentId is not null && nameByPlannedId.TryGetValue(v.PlannedParentId, out string? pn)
                    ? pn
                    : null);
            // Where the snapshot carries a measured annotated outline, the lane is modelled with
            // that geometry and costs no reserve. Where it is absent or degenerate, the reserve is
            // modelled at the default letter height.
            bool verifiedLane = v.AnnotatedOutline is { Length: >= 4 };
            // The solver sees the annotated outline when present, so the lane is already inside
            // the geometry and the reserve below is zero to avoid counting it twice.
            double[] laneOutline = verifiedLane ? v.AnnotatedOutline! : v.Outline!;
            return new ViewPlacementSolver.Item
            {
                Id = v.Name!,
                Outline = ToMetres(laneOutline, sheetW, sheetH),
                ParentId = parentName,
                Axis = FreeAxisOf(v, parentName, centreMetresByName),
                Locked = IsSectionAnchor(v),
                // A held view is left where it stands.
                HeldAsFound = heldAsFound is not null &&
                    heldAsFound.Contains(v.Name!, StringComparer.OrdinalIgnoreCase),
                AnnotationReserveMetres = verifiedLane
                    ? 0
                    : ReserveMetresFor(v, dimensionsByOwner, sheetW, sheetH),
            };
        }).ToList();

        // The resolver is given the whole plan, including null; plan keep-outs below fall back to
        // an empty list when the plan is null.
        DrawableAreaResolver.Result area = DrawableAreaResolver.Resolve(snapshot, plan);

        // Keep-out regions in metres, sheet coords Y-up; the title block keep-out is excluded.
        var keepOuts = new List<double[]>();
        // Format regions from the resolver always become keep-outs, while plan keep-outs of the
        // title-block kind are skipped.
        keepOuts.AddRange(area.FormatRegions.Select(region => ToMetres(region, sheetW, sheetH)));
        keepOuts.AddRange(
            (plan?.KeepOuts ?? new List<KeepOutZone>())
                .Where(z => z?.NormalizedBbox is { Length: >= 4 })
                .Where(z => !string.Equals(z.Kind, TitleBlockKeepOutKind, StringComparison.OrdinalIgnoreCase))
                .Select(z => ToMetres(z.NormalizedBbox!, sheetW, sheetH)));

        // Safe area: the resolved drawable area where border truth exists, else the stock safe
        // area, else none.
        SheetFormatCatalog.Zone? safeZone = area.HasBorderTruth
            ? (SheetFormatCatalog.Zone?)area.DrawableArea
            : area.StockSafeArea;
        // With neither border truth nor a stock safe area, null is passed and the solver runs
        // without a safe-area bound.
        double[]? safe = safeZone.HasValue
            ? ToMetres(safeZone.Value, sheetW, sheetH)
            : null;

        // A missing sheet scale is passed as 1.
        ViewPlacementSolver.Solution solution = ViewPlacementSolver.Solve(
            sheetW,
            sheetH,
            items,
            snapshot.Sheet?.ScaleDecimal ?? 1d,
            StandardScaleLadder.ForStandard(plan?.Meta.Standard),
            keepOuts,
            safe);

        // An unsolved model returns no moves at all, not a partial set.
        if (!solution.Solved || solution.Moves.Count == 0)
            return Array.Empty<Move>();

        // Move offsets are metres; the snapshot frame is sheet fraction - divide by the sheet
        // extent BEFORE applying.
        Dictionary<string, double[]> currentCentre = views.ToDictionary(
            v => v.Name!,
            Centre,
            StringComparer.OrdinalIgnoreCase);
        var moves = new List<Move>();
        foreach (ViewPlacementSolver.Move m in solution.Moves)
        {
            // Moves with a short or missing offset, or an id not among the kept views, are skipped
            // silently.
            double[]? o = m.Offset;
            if (o is null || o.Length < 2) continue;
            if (!currentCentre.TryGetValue(m.Id, out double[]? c)) continue;
            // Example: on a 0.420 x 0.297 m sheet, an offset of (0.021, -0.0297) m moves a centre
            // at (0.5, 0.5) to (0.55, 0.4).
            moves.Add(new Move(
                m.Id,
                new[] { c[0] + o[0] / sheetW, c[1] + o[1] / sheetH },
                m.Reason));
        }
        return moves;
    }

    /// <summary>The section-anchor rule: lit by section-line evidence.</summary>
    private static bool IsSectionAnchor(ViewLayoutInfo view)
    {
        // Any section line on a view locks it in the solver.
        return view.SectionLines is { Count: > 0 };
    }

    /// <summary>Parent-relative axis derivation, via ViewAlignmentPolicy.</summary>
    private static ViewPlacementSolver.FreeAxis FreeAxisOf(
        ViewLayoutInfo view,
        string? parentName,
        IReadOnlyDictionary<string, double[]> centreMetresByName)
    {
        // A root view, or a view whose parent has no known centre, may move on both axes.
        if (parentName is null) return ViewPlacementSolver.FreeAxis.Both;
        if (!centreMetresByName.TryGetValue(view.Name!, out double[]? me)) return ViewPlacementSolver.FreeAxis.Both;
        if (!centreMetresByName.TryGetValue(parentName, out double[]? mine)) return ViewPlacementSolver.FreeAxis.Both;
        return ViewAlignmentPolicy.DeriveFreeAxis(me, mine);
    }

    /// <summary>Annotation reserve (flanking depth, metres) for an unmeasured lane, from
    /// AnnotationBandReserve's flanking model at its default text height and the snapshot's
    /// outline height.</summary>
    private static double ReserveMetresFor(
        ViewLayoutInfo view,
        IReadOnlyDictionary<string, int> dimensionsByOwner,
        double sheetW,
        double sheetH)
    {
        // View types without an annotation lane, and views without a usable outline, reserve
        // nothing.
        if (!DrawingLayoutConstants.CarriesAnnotationLane(view.Type)) return 0;
        double[]? o = view.Outline;
        if (o is null || o.Length < 4) return 0;

        // A view with no owned dimensions is passed a count of zero.
        dimensionsByOwner.TryGetValue(view.Name!, out int dimensionCount);
        double textH = AnnotationBandReserve.TextHeightMm(AnnotationBandReserve.DefaultTextHeightMm);
        double textW = AnnotationBandReserve.TextWidthMm(AnnotationBandReserve.DefaultTextHeightMm);
        // The outline height is a sheet fraction, so it is scaled by the sheet height before
        // conversion; e.g. 0.2 of a 0.297 m sheet is 59.4 mm.
        double viewHeightMm = UnitConvert.MetersToMm((o[3] - o[1]) * sheetH);
        double depthMm = AnnotationBandReserve.FlankingDepthMm(dimensionCount, viewHeightMm, textW, textH);
        return UnitConvert.MmToMeters(depthMm);
    }

    /// <summary>Sheet fraction (0..1, Y from bottom) to sheet-metres (Y from bottom).</summary>
    private static double[] ToSheetMetres(double[] normalizedCentre, double sheetW, double sheetH) =>
        new[] { normalizedCentre[0] * sheetW, normalizedCentre[1] * sheetH };

    /// <summary>A view's centre: the snapshot's Center when set, else the outline
    /// midpoint.</summary>
    private static double[] Centre(ViewLayoutInfo view)
    {
        double[]? c = view.Center;
        // Center falls back to the outline midpoint only when it has fewer than two values; the
        // outline is known to be usable because of the earlier filter.
        if (c is not { Length: >= 2 })
        {
            double[] o = view.Outline!;
            return new[] { (o[0] + o[2]) / 2, (o[1] + o[3]) / 2 };
        }
        return new[] { c[0], c[1] };
    }

    /// <summary>Normalized [minX, minY, maxX, maxY] (sheet fraction) to metres, no Y flip - both
    /// frames are Y-up.</summary>
    private static double[] ToMetres(double[] normalized, double sheetW, double sheetH) =>
        new[]
        {
            normalized[0] * sheetW,
            normalized[1] * sheetH,
            normalized[2] * sheetW,
            normalized[3] * sheetH,
        };

    /// <summary>A zone expressed in metres, in the same frame as the snapshot.</summary>
    private static double[] ToMetres(SheetFormatCatalog.Zone zone, double sheetW, double sheetH) =>
        new[]
        {
            zone.Left * sheetW,
            zone.Bottom * sheetH,
            zone.Right * sheetW,
            zone.Top * sheetH,
        };
}
