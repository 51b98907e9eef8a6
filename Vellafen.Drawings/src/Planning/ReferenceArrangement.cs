using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The turn that puts a drawn part's views where a reference drawing puts them.
///
/// <para>
/// A reference arrangement, read off a <c>.slddrw</c> into a <see cref="ReferenceSheet"/>,
/// is turned onto the part being drawn: the same views in the same relation, on the paper
/// the reference had, at the largest scale at which the reference's arrangement still holds.
/// Where no scale seats every view, the views are laid out by projection on that sheet and
/// the placement says so.
/// </para>
///
/// <para>
/// A request that chooses its own views or sheet size lays out its own sheet, and nothing
/// is inherited from the reference.
/// </para>
/// </summary>
public static class ReferenceArrangement
{
    /// <summary>The keep-out kind of a format frame — the printed artwork a sheet comes with.</summary>
    public const string FormatKeepOutKind = "sheet_format";

    /// <summary>
    /// True when any of the keep-outs is the format frame of a reference sheet.
    /// </summary>
    public static bool FollowsAReferenceSheet(IEnumerable<KeepOutZone>? keepOuts)
        => keepOuts?.Any(zone => zone.Kind == FormatKeepOutKind) == true;

    /// <summary>
    /// The lowest-numbered reference sheet that carries a bill of materials, or <c>null</c>
    /// when the request reserves its own parts list or the reference has no layout.
    /// </summary>
    public static ReferenceLayoutSheet? AssemblySheet(ReferenceSheet? reference, DrawingRequest? request)
    {
        // A request with its own view set or sheet size keeps the reference's parts list sheet
        // out, even when one exists.
        if (ReservesItsOwnPartsList(request)) return null;

        // When several sheets carry a bill of materials, the lowest-numbered one is used.
        return reference?.Layout?.Sheets
            .Where(sheet => sheet.Bom is not null)
            .OrderBy(sheet => sheet.Number)
            .FirstOrDefault();
    }

    /// <summary>
    /// The reference's first sheet, when it is drawn on the given paper; otherwise <c>null</c>.
    /// </summary>
    public static ReferenceLayoutSheet? FormatDrawnOn(ReferenceSheet? reference, string paper)
    {
        // Only the lowest-numbered sheet is compared, and paper tokens match regardless of case.
        var first = reference?.Layout?.Sheets.MinBy(sheet => sheet.Number);
        return first is not null && string.Equals(first.PaperToken, paper, StringComparison.OrdinalIgnoreCase)
            ? first
            : null;
    }

    /// <summary>
    /// The request with only the views the user named, whenever the reference decides the
    /// arrangement; a request that sized its own sheet, or a reference that does not
    /// arrange the views, leaves the request as it is.
    /// </summary>
    public static DrawingRequest? Honoured(DrawingRequest? request, ReferenceSheet? reference, bool isAssembly)
    {
        var layout = reference?.Layout;
        // A reference with no sheets cannot decide the arrangement, so the request passes through
        // unchanged.
        if (layout?.Sheets is not { Count: > 0 }) return request;
        if (!ArrangesTheViews(reference, isAssembly)) return request;
        // A custom sheet the request sized for its own views is the layout's chosen page.
        if (DrawingRequestOverlay.SheetSize(request) is not null) return request;

        // The reference decides the arrangement, so any views the user did not name are dropped.
        return request?.WithOnlyTheViewsTheUserSaid();
    }

    /// <summary>
    /// A part always follows the reference's arrangement, while an assembly does so only under the
    /// parts-list condition.
    /// </summary>
    private static bool ArrangesTheViews(ReferenceSheet? reference, bool isAssembly)
        => !isAssembly || AssemblyDrawingPolicy.IsAnAssemblySheetWithoutAPartsList(reference);

    /// <summary>
    /// Views are counted after trimming to those the user named, so views the reference supplied do
    /// not count as the request's own choice.
    /// </summary>
    private static bool LaysOutItsOwnSheet(DrawingRequest? request)
        => request?.WithOnlyTheViewsTheUserSaid().ChoosesViews == true
           || DrawingRequestOverlay.SheetSize(request) is not null;

    /// <summary>
    /// True when the request lays the part out under a constraint of its own — a narrowed
    /// view set or a sheet size — so the reference's parts list sheet is not taken.
    /// </summary>
    private static bool ReservesItsOwnPartsList(DrawingRequest? request)
        => request?.ChoosesViews == true || DrawingRequestOverlay.SheetSize(request) is not null;

    /// <summary>
    /// The arrangement plan for the part being drawn, distilled from the reference's own
    /// sheets, or <c>null</c> when no turn applies and the session's own policies stand.
    /// <para>
    /// The scale starts at the requested one, or else at the reference's drawn scale, raised
    /// where the arrangement still holds as the reference draws it. Without a requested scale
    /// and with known model extents, the solve steps down the paper's ladder until the views
    /// can be seated; a scale below the reference's fidelity floor is compared against a
    /// layout by projection at that floor, and the larger one is kept.
    /// </para>
    /// </summary>
    public static ReferencePlacement? Plan(ReferenceSheet? reference, DrawingRequest? request, bool isAssembly, ReferenceTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A request that narrows the views or sizes the sheet lays out its own sheet, so nothing
        // is taken from the reference.
        if (LaysOutItsOwnSheet(request)) return null;

        var layout = reference?.Layout;
        var sheets = layout?.Sheets;
        if (sheets is null || sheets.Count == 0) return null;
        // An assembly follows the reference only when the reference is an assembly sheet without a
        // parts list.
        if (!ArrangesTheViews(reference, isAssembly)) return null;

        // The sheet with the most views this part can produce, the lowest number on a tie —
        // VELLAFEN draws one sheet.
        ReferenceLayoutSheet chosen = sheets
            .OrderByDescending(sheet => ReferenceViewSet.Producible(sheet, target.MakesAFlatPattern))
            .ThenBy(sheet => sheet.Number)
            .First();
        // A best sheet producing no views means no sheet of the reference can be drawn for this
        // part, so the session's own policies stand.
        if (ReferenceViewSet.Producible(chosen, target.MakesAFlatPattern) == 0) return null;

        // The chosen sheet's paper wins over the reference's. Without either, no ladder or sheet
        // can be resolved.
        var paper = chosen.PaperToken ?? reference!.PaperToken;
        if (paper is null) return null;

        // The projection the reference records for the sheet, falling back to the target's.
        var projection = chosen.Projection ?? target.Projection;
        // The reference's views are turned onto this part using its extents. An assembly whose
        // extents may be read exploded passes no extents instead.
        var chosenLayout = ReferenceViewTransfer.OntoThePart(chosen, ExtentsThatTurnThePart(target.Model, isAssembly), projection);
        var keepOuts = KeepOutsOf(chosenLayout, target.LearnedKeepOuts);

        // Only boxes with at least four values are passed to the solver as keep-out areas.
        var normalized = keepOuts
            .Select(zone => zone.NormalizedBbox)
            .Where(box => box.Length >= 4)
            .ToList();
        var ladder = StandardScaleLadder.ForPaper(paper);

        // The requested scale, otherwise the scale the reference's sheet is drawn at.
        var referenceScale = target.RequestedScale is { } asked
            ? asked
            : chosenLayout.Scale ?? target.FallbackScale;

        // Without a requested scale, the ceiling may be raised to a rung at which the
        // arrangement still holds as the reference draws it.
        var drawnAt = target.RequestedScale is not null
            ? referenceScale
            : LegibleSheetScale.RaisedCeiling(
                  referenceScale,
                  SlotsAt(referenceScale).Select(slot => slot.Spec).ToList(),
                  target.Model.BoundingBoxMm,
                  paper,
                  ladder,
                  rung => ReferenceSheetSolver.HoldsAsTheReferenceDrawsIt(TaskAt(SlotsAt(rung), rung)))
              ?? referenceScale;
        // Stepping down needs a model extent of at least two axes, since a slot is sized from the
        // part's bounding box.
        var stepsDown = target.RequestedScale is null && target.Model.BoundingBoxMm is { Length: >= 2 };

        // The fidelity floor of the range the reference's own scale lives in.
        var rangeFloor = StandardScaleLadder.FidelityFloor(ladder, referenceScale);

        // Seating that keeps every view's role is tried first, and the plain solve runs only when
        // no rung admits it.
        var seated = Seated(ReferenceSheetSolver.SolveKeepingEachRole) ?? Seated(ReferenceSheetSolver.Solve);
        if (seated is { } found)
        {
            var placement = Placement(reference!, layout!, chosenLayout, target, found.Slots, found.Seats, found.Scale, drawnAt, ladder, paper, projection, keepOuts);

            // A fit at or above the floor of the reference's own range is kept. Below it, the
            // seated fit carries a warning and is compared with a layout by projection at the
            // floor, and the larger scale wins.
            return found.Scale >= rangeFloor
                ? placement
                : TheLarger(placement with { FitWarning = HeldBelowTheFloor(layout!, paper, found.Scale, rangeFloor) }, Relaid());
        }

        // With stepping down allowed, every rung down to the ladder's end has already failed, so
        // the views are laid out by projection rather than planned unseated.
        if (stepsDown) return Relaid();

        // Nothing could be seated at the requested or drawn scale, so the views are
        // planned where the reference puts them.
        return Placement(reference!, layout!, chosenLayout, target, SlotsAt(referenceScale), null, referenceScale, referenceScale, ladder, paper, projection, keepOuts);

        List<ReferenceSlot> SlotsAt(double scale)
            => ReferenceViewSet.Build(chosenLayout, layout!.Reference, target.Model, target.MakesAFlatPattern, target.Decisions, scale, projection, ladder);

        ReferenceSheetTask TaskAt(IReadOnlyList<ReferenceSlot> slots, double scale)
            => new ReferenceSheetTask(slots, chosenLayout, target.Model.BoundingBoxMm, scale, StandardScaleLadder.OneRungBelow(ladder, scale), paper, normalized);

        // Every rung from the drawn scale down, when stepping down is allowed; otherwise the
        // drawn scale alone.
        (double Scale, List<ReferenceSlot> Slots, IReadOnlyDictionary<string, ReferenceSeat> Seats)? Seated(
            Func<ReferenceSheetTask, IReadOnlyDictionary<string, ReferenceSeat>?> solve)
        {
            // Without stepping down the loop runs once, at the drawn scale, because the next scale
            // is set to zero. With stepping down it ends when the ladder yields no rung above
            // zero.
            for (var scale = drawnAt; scale > 0d; scale = stepsDown ? StandardScaleLadder.RungBelow(ladder, scale, 0d) : 0d)
            {
                var slots = SlotsAt(scale);
                var seats = solve(TaskAt(slots, scale));
                if (seats is not null) return (scale, slots, seats);
            }

            return null;
        }

        ReferencePlacement Relaid()
            => LaidOutByProjection(reference!, layout!, chosenLayout, target, SlotsAt(rangeFloor), rangeFloor, drawnAt, ladder, paper, projection, keepOuts);
    }

    /// <summary>
    /// Exploded extents would misstate the part's size, so none are given and the transfer works
    /// without them.
    /// </summary>
    private static double[]? ExtentsThatTurnThePart(ModelContextSummary model, bool isAssembly)
        => isAssembly && AssemblyViewPolicy.ExtentsMayBeReadExploded(model.Geometry)
            ? null
            : model.BoundingBoxMm;

    private static ReferencePlacement Placement(
        ReferenceSheet reference,
        ReferenceLayout layout,
        ReferenceLayoutSheet chosen,
        ReferenceTarget target,
        IReadOnlyList<ReferenceSlot> slots,
        IReadOnlyDictionary<string, ReferenceSeat>? seats,
        double scale,
        double ceiling,
        IReadOnlyList<double> ladder,
        string paper,
        string projection,
        List<KeepOutZone> keepOuts,
        double? minimumScale = null)
    {
        // A slot with no seat keeps the scale its own proportions captured.
        var views = slots
            .Select(slot => seats is not null && seats.TryGetValue(slot.Id, out var seat)
                ? slot.Spec with { NormalizedCenter = seat.Centre, Scale = seat.Scale }
                : slot.Spec)
            .ToList();

        // The floor falls one rung below the sheet's scale unless the solver supplied a minimum,
        // as the layout by projection does. The ceiling is the raised drawn scale.
        var plan = new DrawingSheetPlan
        {
            // VELLAFEN draws one sheet, so none of a reference's own sheet names
            // or numbering is brought across.
            Name = "Sheet1",
            Size = paper,

            // The floor is one rung below the sheet's scale unless a minimum is given.
            Scale = scale,
            MinimumScale = minimumScale ?? StandardScaleLadder.OneRungBelow(ladder, scale),
            MaximumScale = ceiling,
            Views = views,
        };

        var followed = new FollowedReference
        {
            Reference = layout.Reference,
            Sheet = chosen.Number,
            SheetCount = layout.Sheets.Count,
            Scale = chosen.Scale,
            SheetsLeftOut = layout.Sheets
                .Where(other => other.Number != chosen.Number)
                .Select(other => SheetLeftOut(other, target.MakesAFlatPattern))
                .ToList(),
            ViewsLeftOut = chosen.Views
                .Where(seen => slots.All(slot => slot.Seen != seen))
                .Select(seen => ViewLeftOut(seen, target.MakesAFlatPattern))
                .ToList(),
        };

        // Conventions are copied into a new list, and a reference without conventions yields an
        // empty list rather than null.
        followed.Conventions = reference.Conventions?.ToList() ?? new List<ReferenceConvention>();

        // The note is set only for the unseated plan, which has no seats.
        var note = seats is null
            ? $"no arrangement of {layout.Reference}'s views fits {paper} at {PlanScaleResolver.ScaleDisplay(scale)}, " +
              $"so they were planned where the reference puts them"
            : null;

        return new ReferencePlacement(
            views,
            plan,
            projection,
            keepOuts,
            followed,
            reference.StyleOn(chosen),
            chosen.RevisionTable,
            note,
            true);
    }

    /// <summary>
    /// The placement with the larger sheet scale of two placements of one part; ties,
    /// including either scale being unknown, go to the seated arrangement.
    /// </summary>
    private static ReferencePlacement TheLarger(ReferencePlacement seated, ReferencePlacement relaid)
        => relaid.Sheet.Scale > seated.Sheet.Scale ? relaid : seated;

    /// <summary>
    /// The warning for an arrangement that only fits below the smallest scale the reference's
    /// drawing allows.
    /// </summary>
    private static string HeldBelowTheFloor(ReferenceLayout layout, string paper, double scale, double rangeFloor)
        => $"{layout.Reference}'s arrangement fits {paper} at {PlanScaleResolver.ScaleDisplay(scale)} " +
           $"and no larger, below {PlanScaleResolver.ScaleDisplay(rangeFloor)}, the smallest scale its drawing allows";

    /// <summary>
    /// Lays out the part's views by projection on the chosen sheet: each view's seat and
    /// scale are dropped, its scale kept relative to the range floor, and the sheet set
    /// solver places them between the floor and the ceiling. The placement is marked as not
    /// holding the reference's arrangement and carries a warning saying why.
    /// </summary>
    private static ReferencePlacement LaidOutByProjection(
        ReferenceSheet reference,
        ReferenceLayout layout,
        ReferenceLayoutSheet chosen,
        ReferenceTarget target,
        IReadOnlyList<ReferenceSlot> slots,
        double rangeFloor,
        double ceiling,
        IReadOnlyList<double> ladder,
        string paper,
        string projection,
        List<KeepOutZone> keepOuts)
    {
        var orientations = slots.Select(slot =>
        {
            // The empty "with" copies the slot so the caller's slots are left untouched; only the
            // copy's spec is replaced below.
            var relaxed = slot with { };
            relaxed.Spec = slot.Spec with
            {
                NormalizedCenter = null,
                Scale = null,
                ScaleToSheet = slot.Spec.Scale is { } scale && scale > 0d
                    ? scale / rangeFloor
                    : slot.Spec.ScaleToSheet,
            };
            return relaxed;
        }).ToList();
        var views = orientations.Select(slot => slot.Spec).ToList();
        var solve = SheetSetSolver.Solve(
            views,
            target.Model.BoundingBoxMm,
            paper,
            StandardScaleLadder.AtOrBelow(ladder, ceiling),
            reservesAnnotationLane: true,
            draftingStandard: LadderFamilyOf(paper),
            projection: projection,
            keepOuts: keepOuts,
            legibleScaleFloor: SheetSetSolver.LegibleScaleFloor(target.Model.Geometry, views),
            standardFidelityFloor: rangeFloor,
            scaleCeiling: ceiling);
        // Only the first sheet of the solve is used, since one sheet is drawn.
        var seated = solve.Sheets[0];
        // Views without an id cannot be matched to a slot and are left out of the lookup.
        var seatedById = seated.Views.Where(view => view.Id is not null).ToDictionary(view => view.Id!, StringComparer.Ordinal);
        // A slot the solver did not return keeps its relaxed spec, so it has no centre and no
        // scale.
        var seatedOrientations = orientations.Select(slot => seatedById.TryGetValue(slot.Id, out var seat) ? slot with { Spec = seat } : slot).ToList();
        var result = Placement(
            reference,
            layout,
            chosen,
            target,
            seatedOrientations,
            seats: new Dictionary<string, ReferenceSeat>(),
            scale: seated.Scale ?? rangeFloor,
            ceiling: ceiling,
            ladder,
            paper,
            projection,
            keepOuts,
            seated.MinimumScale);
        var warning = $"{layout.Reference}'s arrangement holds this part only below {PlanScaleResolver.ScaleDisplay(rangeFloor)}, " +
                      $"the smallest scale its drawing allows, so its views are laid out by projection on its sheet";
        // The solver's reason, when it gives one, is appended to the warning.
        return result with
        {
            FitWarning = solve.Reason is not null ? $"{warning}; {solve.Reason}" : warning,
            HoldsTheReferencesArrangement = false,
        };
    }

    /// <summary>
    /// The ladder family comes from the paper's sheet geometry.
    /// </summary>
    public static string LadderFamilyOf(string paper) => SheetGeometry.Resolve(paper).Family;

    /// <summary>
    /// Learned keep-outs come first. Each box of the reference sheet becomes a format-frame zone,
    /// which is what FollowsAReferenceSheet looks for.
    /// </summary>
    public static List<KeepOutZone> KeepOutsOf(ReferenceLayoutSheet sheet, IReadOnlyList<KeepOutZone>? learned) =>
        (learned ?? Array.Empty<KeepOutZone>())
        .Concat(sheet.KeepOuts.Select(box => new KeepOutZone
        {
            Kind = FormatKeepOutKind,
            NormalizedBbox = box,
            Source = $"reference sheet {sheet.Number}"
        }))
        .ToList();

    // Why a reference sheet other than the chosen one is not drawn: either it holds
    // nothing this part can produce, or VELLAFEN draws one sheet.
    private static string SheetLeftOut(ReferenceLayoutSheet sheet, bool makesAFlatPattern)
        => ReferenceViewSet.Producible(sheet, makesAFlatPattern) == 0
            ? $"sheet {sheet.Number}, which holds only a flat pattern and this part has none"
            : $"sheet {sheet.Number}, since VELLAFEN draws one sheet";

    // Why a view of the chosen sheet is not in the produced drawing.
    private static string ViewLeftOut(ReferenceLayoutView seen, bool makesAFlatPattern) =>
        seen.Role switch
        {
            ReferenceViewRole.FlatPattern when !makesAFlatPattern => "the flat pattern, since this part has none",
            ReferenceViewRole.Section => "the section view, since no cut on this part shows a hidden feature",
            ReferenceViewRole.Detail => "the detail view, since no feature on this part is too small to read at this scale",
            ReferenceViewRole.Auxiliary => "the auxiliary view, since this part has no inclined face to look at square",
            _ => $"the {seen.Kind} view, since its parent view could not be drawn",
        };
}
