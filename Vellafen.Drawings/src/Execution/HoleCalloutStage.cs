namespace Vellafen.Drawings.Execution;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;
using SolidWorks.Interop.sldworks;
using swDimensionTextParts_e = SolidWorks.Interop.swconst.swDimensionTextParts_e;

/// <summary>
/// Diameter callouts on the one sheet — the "hole info" a machinist reads before they
/// drill. Dimensions say where the holes are; without a callout nothing on the sheet says
/// what size they are.
///
/// <para>
/// SolidWorks derives a real, linked hole callout from <c>AddHoleCallout2</c>: with one
/// circular silhouette edge selected on the active view, it places a callout leader at the
/// handed anchor, and the callout carries the hole's own diameter.
/// </para>
///
/// <para>
/// A callout is placed on a view that carries a hole edge <b>end-on</b> (see
/// <see cref="ViewSight"/>) — a callout is a diameter, and a view showing holes edge-on draws
/// nothing of their size. See <see cref="Apply"/> for what happens to a hole no view shows end-on.
/// </para>
///
/// <para>
/// The callout is placed after the plan's dimensioning, once there is geometry to select.
/// </para>
///
/// <para>
/// Holes that share one silhouette circle get one callout (see <see cref="TryCallOut"/>), and
/// a callout standing for more than one hole carries a quantity. Holes of one diameter that
/// differ in depth, through-ness or a counterbore/countersink are named in a warning rather
/// than given a count: a count there would be written over a disagreement.
/// </para>
/// </summary>
public static class HoleCalloutStage
{
    /// <summary>A sane ceiling on callouts added to one sheet — enough for every hole on most parts.</summary>
    public const int MaxCalloutsPerSheet = 8;

    /// <summary>Spacing, in metres, between callouts stacked on one view's outline.</summary>
    internal const double CalloutGapMetres = 0.012;

    /// <summary>Vertical step, in metres, between the callouts placed on one view.</summary>
    private const double CalloutStepMetres = 0.01;

    /// <summary>How many distinct circle sizes a skip warning names, at most.</summary>
    private const int MaxCircleSizesReported = 6;

    /// <summary>
    /// Places the hole-callout family of a finished plan and reports what it did and what it
    /// found but did not place.
    ///
    /// <para>
    /// Holes are grouped by their callout wording first, then by *silhouette*
    /// (<see cref="HoleGrouping.BySelectableEdge"/>): a drilled hole and a counterbored hole have
    /// the same circle from above, and SolidWorks picks one edge from that circle. One callout per
    /// coincident circle, stating only what it provably is, is the invariant, and a warning names
    /// the holes it leaves unstated.
    /// </para>
    ///
    /// <para>
    /// A hole with a non-flat view looking along its axis and showing its diameter end-on gets its
    /// callout there. One with no view along its axis falls to the flat pattern only when it is the
    /// sole hole group of its diameter and the flat pattern shows a circle of that size; otherwise
    /// it is left uncalled-out and reported, rather than mislabelled.
    /// </para>
    /// </summary>
    public static HoleCalloutResult Apply(
        IModelDoc2 drawingModelDoc, IDrawingDoc drawing,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        DrawingSheetPlan sheetPlan, ModelGeometryIndex? geometry,
        List<string> warnings, double[]? drawableArea = null,
        SheetOccupancy occupancy = default,
        string learnedCalloutWording = "quantity_written_as_2X_prefix",
        IReadOnlyList<HoleCalloutPlacement>? learnedPlacements = null)
    {
        if (geometry is null) { warnings.Add("hole callouts: the sheet was built without a measured model index, so no hole diameter could be called out from the part"); return HoleCalloutResult.None; }
        if (geometry.Holes.Count == 0) return HoleCalloutResult.None;

        var specs = HoleGrouping.ByCallout(geometry.Holes);
        if (specs.Count == 0) return HoleCalloutResult.None;

        // One callout per selectable edge, not one per spec. The selection below picks a
        // circular edge by diameter, so a drilled hole and a counterbored hole with the same
        // through-drill are the *same* silhouette circle to it, and which one it selects is
        // SolidWorks' choice. Grouping happens here, before anything is placed: one callout per
        // coincident circle, stating only what it provably is.
        var targets = HoleGrouping.BySelectableEdge(specs);

        // Name → plan entry, built from the views this sheet actually produced. A view with no
        // name and therefore no way to be found back is simply not callout-able.
        var planned = PlannedViewsByName(sheetPlan, viewsByPlannedId, learnedPlacements);
        // The plan's views resolved to sights, shared by every callout on the sheet. Pictorial
        // views are dropped: their holes read as ellipses.
        var sights = viewsByPlannedId.Values
            .Where(CarriesDimensions)
            .Select(view => ViewSight.Of(view, IsFlatPattern(view, planned)))
            .ToList();
        int placed = 0;
        var outcome = new List<HoleCalloutTarget>(targets.Count);
        for (int i = 0; i < targets.Count; i++)
        {
            // The cap counts only callouts actually placed. Targets that failed do not use up a
            // slot, so more than MaxCalloutsPerSheet targets may be tried.
            if (placed >= MaxCalloutsPerSheet)
            {
                // Every target not yet tried is still recorded, as not called out, so the result
                // lists every silhouette and none drops out silently.
                var leftOut = targets.Skip(i).ToList();
                // The group figure sums Family counts, because one target can stand for several
                // specs. Nine targets with two specs each reports 18 groups.
                warnings.Add(
                    $"hole callouts: {leftOut.Sum(t => t.Family.Count)} further hole group(s) covering {leftOut.Sum(t => t.Holes)} hole(s) were never attempted — the sheet cap of {MaxCalloutsPerSheet} callouts was reached");
                outcome.AddRange(leftOut.Select(target => Outcome(target, false)));
                break;
            }

            var target = targets[i];
            // A hole with neither a view end-on nor the flat pattern to fall to is left without a
            // callout — and reported, exactly like any other hole the stage could not place.
            var sight = SightOf(target, sights, HoleGrouping.SoleOfItsDiameter(targets, target), warnings);
            // A null sight has already been reported by SightOf, so it is counted as not called
            // out without a second warning.
            bool ok = sight is not null
                && TryCallOut(drawingModelDoc, drawing, sight, target, placed, warnings, drawableArea, occupancy, planned, learnedCalloutWording);
            outcome.Add(Outcome(target, ok));
            if (ok) placed++;
        }
        // The middle figure is the spec count, taken before silhouette merging. It can be larger
        // than the number of outcome entries.
        return new HoleCalloutResult(placed, specs.Count, outcome);
    }

    /// <summary>A hole silhouette and what happened to its callout, as the outcome record reports it.</summary>
    private static HoleCalloutTarget Outcome(HoleGrouping.Target target, bool calledOut) =>
        new(target.Spec.DiameterMm, target.Spec.Axis, target.Holes, calledOut);

    /// <summary>
    /// The view a hole callout can be placed on.
    ///
    /// <para>
    /// The axis case comes first (see <see cref="ViewSight.LooksAlong"/>): a non-flat view looking
    /// down the hole's axis that shows its diameter end-on is taken. A hole that no view looks
    /// along falls to the flat pattern, but only while nothing else on the sheet could carry it
    /// (see <see cref="HoleGrouping.SoleOfItsDiameter"/>).
    /// </para>
    ///
    /// <para>
    /// Every other case gets no callout at all, and the reason is written down: a bare diameter on
    /// the flat pattern could equally label another hole of that size, and a blank spot invites a
    /// question where a wrong label would not.
    /// </para>
    /// </summary>
    private static ViewSight? SightOf(
        HoleGrouping.Target target, IReadOnlyList<ViewSight> sights,
        bool soleOfItsDiameter, List<string> warnings)
    {
        var spec = target.Spec;

        // Keyed by axis and by diameter at once — see ViewSight.LooksAlong and SeesEndOn for
        // what each test does and does not establish.
        var onItsAxis = sights.Where(sight => !sight.FlatPattern && sight.LooksAlong(spec.Axis)).ToList();
        // Only the first non-flat view along the axis that sees the diameter is used, in the order
        // of viewsByPlannedId.Values.
        var endOn = onItsAxis.FirstOrDefault(candidate => candidate.SeesEndOn(spec.DiameterMm));
        if (endOn is not null) return endOn;

        string hole = $"the {target.Holes} D{Format(spec.DiameterMm)} hole(s) on the {HoleAxes.Describe(spec.Axis)} axis";
        // A view along the axis is checked before the sole-diameter test. When such a view exists
        // but misses the diameter, the flat pattern is never tried.
        if (onItsAxis.Count > 0)
        {
            // A sight along the axis that cannot see its diameter is a measurement worth naming,
            // and the diameters it does show are the evidence — without them this reads as "no view".
            warnings.Add(
                $"hole callouts: {string.Join(", ", onItsAxis.Select(sight => DrawingViewNames.OrPlaceholder(sight.View)))} "
                + $"look(s) along {hole}, but sees no edge of that diameter end-on — {CircleSizesIn(onItsAxis)} — so none was called out");
            return null;
        }
        if (!soleOfItsDiameter)
        {
            warnings.Add(
                $"hole callouts: no view looks along {hole}, and other holes of that diameter look the same "
                + "on the flat pattern, so none was called out");
            return null;
        }
        // The flat pattern also has to show a circle of exactly this diameter. Being the only hole
        // group of that size is not enough on its own.
        var flat = sights.FirstOrDefault(sight => sight.FlatPattern && sight.SeesEndOn(spec.DiameterMm));
        if (flat is null)
        {
            warnings.Add($"hole callouts: no view looks along {hole} and no flat pattern shows them, so none was called out");
            return null;
        }
        warnings.Add(
            $"hole callouts: no view looks along {hole}, so they were called out on the flat pattern "
            + $"'{DrawingViewNames.OrPlaceholder(flat.View)}', where they are the only holes of that diameter");
        return flat;
    }

    /// <summary>
    /// One callout: select the hole's silhouette edge on <paramref name="sight"/>'s view, then let
    /// <c>AddHoleCallout2</c> place it.
    ///
    /// <para>
    /// The selection is on the <i>host view</i> and nothing else, which keeps every mark inside the
    /// drawing document.
    /// </para>
    ///
    /// <para>
    /// The exact-diameter match and everything it withholds are <c>ViewCircularEdgeSelector</c>'s
    /// to say. The one thing the stage owns here is keeping a refusal <i>visible</i>: it names the
    /// hole and the view it tried, so a withheld callout is a decision a reader can see rather than
    /// a hole that quietly went without one.
    /// </para>
    /// </summary>
    private static bool TryCallOut(IModelDoc2 drawingModelDoc, IDrawingDoc drawing, ViewSight sight,
        HoleGrouping.Target target, int placedSoFar, List<string> warnings, double[]? drawableArea,
        SheetOccupancy occupancy,
        IReadOnlyDictionary<string, PlannedView> planned, string learnedCalloutWording)
    {
        var spec = target.Spec;
        IView view = sight.View;
        string viewName = DrawingViewNames.OrPlaceholder(view);

        // The scope must stay alive through AddHoleCallout2 and the text edits. Disposing it
        // earlier would let later calls act on a different active view.
        using var _ = ActiveViewScope.Activate(drawing, viewName, warnings);
        if (!_.Activated)
        {
            warnings.Add($"hole callouts: view '{viewName}' could not be activated for the D{Format(spec.DiameterMm)} callout");
            return false;
        }

        // Earlier selections are cleared first, so AddHoleCallout2 sees only the one circular edge
        // selected next.
        drawingModelDoc.ClearSelection2(true);
        // Every circle of the size seen end-on is tried until one is selected; see
        // ViewCircularEdgeSelector.SelectSeen for what a match certifies.
        if (!sight.EndOn(spec.DiameterMm).Any(circle => ViewCircularEdgeSelector.SelectSeen(view, circle)))
        {
            warnings.Add($"hole callouts: no D{Format(spec.DiameterMm)} edge could be selected in '{viewName}'");
            return false;
        }

        // A view missing from the planned map gives a default PlannedView, whose null
        // CalloutOffset sends the anchor down the outline-stacking path.
        planned.TryGetValue(viewName, out var plannedView);
        var anchor = ClampToDrawable(
            CalloutAnchor(view, placedSoFar, plannedView.CalloutOffset), drawableArea);
        var raw = drawing.AddHoleCallout2(anchor.X, anchor.Y, 0) as IDisplayDimension;
        if (raw is null)
        {
            // A callout that is not on the sheet was requested, so say so rather than counting it.
            warnings.Add($"hole callouts: AddHoleCallout2 produced nothing for D{Format(spec.DiameterMm)} in '{viewName}'");
            return false;
        }

        // Diameter form is set before the count is written, so the text parts read next are those
        // of the diameter callout.
        ShowAsDiameter(raw, spec, viewName, warnings);
        ApplyInstanceCount(raw, target, viewName, learnedCalloutWording, warnings);
        NoteSpecsSharingOneEdge(target, viewName, warnings);
        NoteUnmeasuredSpec(target, viewName, warnings);
        // Settling runs last, once the text is final, so the measured text box includes any
        // quantity mark.
        SettleClearOfEverythingElse(raw, view, drawableArea, occupancy,
            $"the D{Format(spec.DiameterMm)} callout in '{viewName}'", warnings);
        return true;
    }

    /// <summary>
    /// A hole callout over a dimension reads as one smudged thing — and this stage's own anchor
    /// can put it there. The callout is moved to a clear slot within
    /// <see cref="DrawingLayoutConstants.MaxLeaderMetres"/> of where it was placed, and every
    /// outcome short of a clear callout is reported.
    /// </summary>
    private static void SettleClearOfEverythingElse(IDisplayDimension callout, IView view,
        double[]? drawableArea, SheetOccupancy occupancy, string subject, List<string> warnings)
    {
        // A callout with no annotation cannot be moved or measured, so it is left as placed and no
        // warning is given.
        if (callout.GetAnnotation() is not IAnnotation annotation) return;

        var settled = AnnotationSettler.Settle(annotation, DrawingViewAnnotations.Outline(view),
            drawableArea, occupancy, DrawingLayoutConstants.MaxLeaderMetres);
        switch (settled.Outcome)
        {
            case AnnotationSettler.Result.AlreadyClear:
            case AnnotationSettler.Result.Placed:
                break;
            case AnnotationSettler.Result.Unmeasurable:
                warnings.Add($"hole callouts: {subject} would not report its text box, so it was left where "
                    + "SolidWorks put it and nothing checked whether it prints over a dimension");
                break;
            case AnnotationSettler.Result.NoFreeSlot:
                warnings.Add($"hole callouts: {subject} overlaps something already on the sheet and no clear "
                    + $"slot exists within {Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(DrawingLayoutConstants.MaxLeaderMetres):0.#} mm "
                    + "of the hole — move it by hand or give the view more room");
                break;
            case AnnotationSettler.Result.MoveRejected:
                warnings.Add($"hole callouts: {subject} needed to move clear of another annotation but SetPosition2 "
                    + "refused the move — it still overlaps");
                break;
        }
    }

    /// <summary>
    /// SolidWorks may write a round hole's callout as a radius; a machinist reads a hole by its
    /// diameter, and "R2.75" on a 5.5 mm hole invites a half-size mistake. Switched here to
    /// diameter form and checked both ways: a rejected switch and an unreadable read-back are
    /// each reported.
    /// </summary>
    private static void ShowAsDiameter(IDisplayDimension callout, HoleGrouping.Group spec, string viewName, List<string> warnings)
    {
        try
        {
            // A callout already in diameter form is left untouched and is not read back a second
            // time.
            if (callout.Diametric) return;
            callout.Diametric = true;
        }
        catch (Exception ex)
        {
            warnings.Add($"hole callouts: the D{Format(spec.DiameterMm)} callout in '{viewName}' could not be "
                + $"switched to diameter form ({ex.GetType().Name}: {ex.Message}) — it reads as a radius, which "
                + "is not how a hole is specified");
            return;
        }

        try
        {
            // The read-back is a separate try, so a setter that succeeds but cannot be read is
            // reported as unverified rather than as a refusal.
            if (!callout.Diametric)
                warnings.Add($"hole callouts: the D{Format(spec.DiameterMm)} callout in '{viewName}' still reads "
                    + "as a radius after diameter form was written — a machinist would cut it half size");
        }
        catch
        {
            warnings.Add($"hole callouts: the D{Format(spec.DiameterMm)} callout in '{viewName}' accepted diameter "
                + "form but could not be read back, so it is unverified");
        }
    }

    /// <summary>
    /// Writes the quantity mark onto a callout that stands for more than one hole of one spec,
    /// and only ever onto a callout this stage placed.
    ///
    /// <para>
    /// The callout's own text is read first; a callout whose text cannot be read is left as
    /// SolidWorks wrote it, since writing over it could erase its size. A callout that already
    /// states a count keeps it, and only a count that disagrees with the holes found is reported.
    /// Otherwise the mark is written into the prefix or suffix part and read back to verify it.
    /// </para>
    /// </summary>
    private static void ApplyInstanceCount(
        IDisplayDimension callout, HoleGrouping.Target target, string viewName,
        string learnedCalloutWording, List<string> warnings)
    {
        // Two specs under one silhouette have no figure worth printing: the tool decided the
        // merge, so a quantity would state something the callout cannot claim. The warning says
        // the callout was merged.
        if (target.SpecsDiffer || target.Holes < 2) return;

        // The mark's wording depends on the learned style. Its Suffix decides below which text
        // part it goes into.
        var mark = HoleCalloutQuantity.QuantityFor(target.Holes, learnedCalloutWording);
        // A mark with a suffix is written after the size, otherwise before it.
        var count = mark.Suffix is null
            ? swDimensionTextParts_e.swDimensionTextPrefix
            : swDimensionTextParts_e.swDimensionTextSuffix;
        string subject = $"the D{Format(target.Spec.DiameterMm)} callout in '{viewName}'";
        var before = DrawingDimensionEditOps.TypedParts.ToDictionary(
            typed => typed,
            typed => DrawingDimensionEditOps.ReadTextPart(callout, typed));
        // All typed parts are read before anything is written. The first unreadable part stops the
        // write, because SetText on a part whose content is unknown could replace the size.
        string? unreadable = before.Values
            .Where(read => read.Value is null)
            .Select(read => read.Describe())
            .FirstOrDefault();
        if (unreadable is not null)
        {
            warnings.Add($"hole callouts: the '{mark.Written}' count was not written onto {subject} — the callout's own "
                + $"text could not be read ({unreadable}), and writing over it could erase its size, so it prints as "
                + "SolidWorks wrote it, without the count");
            return;
        }

        // The parts are joined so a count already present in any part, prefix or suffix, is
        // detected.
        var textBefore = string.Join("\n", before.Values.Select(read => read.Value!));

        if (HoleCalloutQuantity.StatesACount(textBefore))
        {
            // SolidWorks already wrote a count; it is kept rather than overwritten. A count that
            // disagrees with the holes found is the reading worth saying out loud.
            var own = HoleCalloutQuantity.CountWritten(textBefore);
            // A count that cannot be parsed, or one that matches, is kept without a warning.
            if (own is int stated && stated != target.Holes)
                warnings.Add($"hole callouts: {subject} keeps SolidWorks' own count of {stated}, but the part "
                    + $"has {target.Holes} holes of that size — check the others are called out before releasing");
            return;
        }

        // The mark is added to the existing text of that part instead of replacing it. An empty
        // part gives just the mark.
        string written = mark.Onto(before[count].Value ?? "");
        try { callout.SetText((int)count, written); }
        catch (Exception ex)
        {
            warnings.Add($"hole callouts: the '{mark.Written}' instance count could not be written onto {subject} "
                + $"({ex.GetType().Name}: {ex.Message})");
            return;
        }

        var after = DrawingDimensionEditOps.ReadTextPart(callout, count);
        string? readBack = after.Value;
        if (readBack is null)
        {
            warnings.Add($"hole callouts: the instance count on {subject} could not be read back "
                + $"({after.Describe()}), so it is unverified");
            return;
        }
        // Compared ordinally: the read-back must be exactly what was written.
        if (!readBack.Equals(written, StringComparison.Ordinal))
            warnings.Add($"hole callouts: {subject} reads \"{readBack}\" after writing \"{written}\"");
    }

    /// <summary>
    /// Names the holes the callout's circle stands for beyond the one spec it prints: a drilled
    /// hole and a counterbored hole are the same circle from above, and the callout can state
    /// only the one SolidWorks read.
    /// </summary>
    private static void NoteSpecsSharingOneEdge(HoleGrouping.Target target, string viewName, List<string> warnings)
    {
        if (!target.SpecsDiffer) return;
        string specs = string.Join(", ", target.Family.Select(Describe));
        warnings.Add($"hole callouts: the {target.Holes} D{Format(target.Spec.DiameterMm)} hole(s) in '{viewName}' "
            + $"are {target.Family.Count} different specs ({specs}) that a D{Format(target.Spec.DiameterMm)} edge "
            + "cannot tell apart — one callout was placed with no quantity, so it states only the hole "
            + "SolidWorks read");
    }

    /// <summary>
    /// Flags a count of more than one hole whose spec leaves a printed figure unmeasured (a
    /// depth, a counterbore depth or a countersink angle): the callout then prints SolidWorks'
    /// reading of the one selected edge for all of them. (Suppressed while two differing specs
    /// share the edge: their count is unwritten, and the other note covers them.)
    /// </summary>
    private static void NoteUnmeasuredSpec(HoleGrouping.Target target, string viewName, List<string> warnings)
    {
        // The same guard as ApplyInstanceCount, so this note appears only alongside a written
        // quantity and never duplicates the merged-spec note.
        if (target.SpecsDiffer || target.Holes < 2) return;
        string? missing = Unmeasured(target.Spec);
        if (missing is null)
            return;
        warnings.Add($"hole callouts: the index carries no {missing} for the {target.Holes} "
            + $"D{Format(target.Spec.DiameterMm)} hole(s) in '{viewName}', so they were grouped without it and the "
            + $"callout's {missing} is SolidWorks' own reading of the one selected edge");
    }

    /// <summary>
    /// What a spec leaves unmeasured that its callout prints anyway — in the order a reader
    /// meets it — or <c>null</c> when every printed figure is the indexed truth.
    /// </summary>
    private static string? Unmeasured(HoleGrouping.Group spec)
    {
        // Only the first gap is named, in printed order. A blind counterbored hole with no depth
        // reports only "depth".
        if (!spec.IsThrough && spec.DepthMm is null) return "depth";
        if (spec.CounterboreDiameterMm is not null) return "counterbore depth";
        if (spec.CountersinkDiameterMm is not null) return "countersink angle";
        return null;
    }

    /// <summary>The spec a group adds, in the callout's own vocabulary, for the warning.</summary>
    private static string Describe(HoleGrouping.Group spec)
    {
        // Through takes precedence over any recorded depth. A counterbore wins over a countersink
        // when both are set.
        string depth = spec.IsThrough ? "through" : spec.DepthMm is { } d ? $"{Format(d)} deep" : "depth unmeasured";
        if (spec.CounterboreDiameterMm is { } cbore) return $"{depth} cbore D{Format(cbore)}";
        if (spec.CountersinkDiameterMm is { } csink) return $"{depth} csink D{Format(csink)}";
        return depth;
    }

    /// <summary>
    /// What a refused callout says about the circles that were there to be measured — without
    /// them the warning reads as "no view" when the truth is finer.
    /// </summary>
    private static string CircleSizesIn(IReadOnlyList<ViewSight> sights)
    {
        // The most frequent sizes come first, and only six are named. Sizes with equal counts keep
        // their order of first appearance.
        var sizes = sights
            .SelectMany(sight => sight.Circles)
            .GroupBy(circle => circle.DiameterMm)
            .OrderByDescending(group => group.Count())
            .Take(MaxCircleSizesReported)
            .Select(group => $"{group.Count()}x D{Format(group.Key)}")
            .ToList();
        return sizes.Count > 0
            ? $"it shows {string.Join(", ", sizes)}"
            : "it shows no closed circular edge at all";
    }

    private static bool IsFlatPattern(IView view, IReadOnlyDictionary<string, PlannedView> planned) =>
        planned.TryGetValue(DrawingViewNames.OrEmpty(view), out var v) && DrawingViewKinds.Is(v.Kind, "flat_pattern");

    /// <summary>
    /// A pictorial view (iso, trimetric and the like) shows a hole as an ellipse this stage's
    /// circular-silhouette walk cannot match, so it carries no callout. A view whose orientation
    /// cannot be read is kept.
    /// </summary>
    private static bool CarriesDimensions(IView view)
    {
        // Any failure reading the orientation keeps the view, so a view is dropped only when it is
        // positively known to be pictorial.
        try { return !DrawingAddViewKinds.IsPictorial(DrawingAddViewKinds.NamedOrientation(view.GetOrientationName())); }
        catch { return true; }
    }

    /// <summary>
    /// Holds <paramref name="anchor"/> on the drawing's drawable rect (left, bottom, right, top).
    /// An anchor past any edge is what <c>AddHoleCallout2</c> turns into a long leader; the clamp
    /// changes nothing on a sheet the hole fits on.
    /// </summary>
    private static (double X, double Y) ClampToDrawable((double X, double Y) anchor, double[]? drawableArea)
    {
        // A missing or short rect leaves the anchor unclamped instead of indexing past the array.
        if (drawableArea is not { Length: >= 4 })
            return anchor;
        // Left and bottom are clamped before right and top. On an inverted rect, where left
        // exceeds right, the right and top edges win.
        return (Math.Min(Math.Max(anchor.X, drawableArea[0]), drawableArea[2]),
                Math.Min(Math.Max(anchor.Y, drawableArea[1]), drawableArea[3]));
    }

    /// <summary>
    /// A planned view's kind and, when one was learned, the offset of its callout anchor from the
    /// view's centre as a fraction of the view's width and height.
    /// </summary>
    internal readonly record struct PlannedView(string Kind, double[]? CalloutOffset = null);

    /// <summary>
    /// Name → kind and learned placement for every view on the sheet that has a usable name. A
    /// planned id with no produced view is ignored — its absence is reported by the stage that
    /// tried to produce it.
    /// </summary>
    private static IReadOnlyDictionary<string, PlannedView> PlannedViewsByName(
        DrawingSheetPlan? sheetPlan, IReadOnlyDictionary<string, IView> viewsByPlannedId,
        IReadOnlyList<HoleCalloutPlacement>? learnedPlacements)
    {
        // Names are compared ignoring case, so TryGetValue with the view names used elsewhere
        // finds entries whatever their casing. When two views share a name, the later one wins.
        var planned = new Dictionary<string, PlannedView>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in sheetPlan?.Views ?? [])
        {
            // Specs with a blank id, or whose id produced no view, are skipped without a warning
            // here.
            if (string.IsNullOrWhiteSpace(spec.Id) || !viewsByPlannedId.TryGetValue(spec.Id, out var view)) continue;
            string name = DrawingViewNames.OrEmpty(view);
            // An unnamed view cannot be reactivated by name, so it gets no entry.
            if (name.Length > 0)
                planned[name] = new PlannedView(
                    spec.Kind, PlacementFor(spec, learnedPlacements)?.OffsetFromViewCenter);
        }
        return planned;
    }

    /// <summary>
    /// The learned placement that served this view: the same reference that authored it, else
    /// any placement at all with its flat-ness intact. A flat-pattern reference must not yield
    /// a world placement.
    /// </summary>
    private static HoleCalloutPlacement? PlacementFor(DrawingViewSpec spec,
        IReadOnlyList<HoleCalloutPlacement>? learned) =>
        learned?.FirstOrDefault(placement =>
                string.Equals(placement.ReferenceView, spec.ReferenceView, StringComparison.Ordinal))
            ?? learned?.FirstOrDefault(placement =>
                placement.FlatPattern == DrawingViewKinds.Is(spec.Kind, "flat_pattern"));

    /// <summary>
    /// Where a callout for the view would be pointed. With a learned offset, on an outline of
    /// width W, height H and centre C, the anchor is C.x + offset_x × W and C.y + offset_y × H,
    /// less the per-callout vertical step; the learned offset goes unused when W or H is zero or
    /// negative. Otherwise the callouts stack just right of the view's outline, from its top.
    /// </summary>
    internal static (double X, double Y) AnchorOnOutline(double[] outline, int placedSoFar, double[]? learnedOffset)
    {
        if (learnedOffset is { Length: >= 2 })
        {
            // Outline order is left, bottom, right, top. With offset (0.25, -0.1) on an outline
            // 0.1 wide and 0.08 tall centred at (0.2, 0.15), the second callout (placedSoFar 1)
            // lands at x 0.2 + 0.025 = 0.225 and y 0.15 - 0.008 - 0.01 = 0.132.
            double learnedWidth = outline[2] - outline[0], learnedHeight = outline[3] - outline[1];
            // A zero or negative width or height would turn the offset into a point on the centre
            // or on the wrong side, so the stacking fallback is used instead.
            if (learnedWidth > 0 && learnedHeight > 0)
                return (x: (outline[0] + outline[2]) / 2 + learnedOffset[0] * learnedWidth,
                        y: (outline[1] + outline[3]) / 2 + learnedOffset[1] * learnedHeight - placedSoFar * CalloutStepMetres);
        }
        // First callout is immediately right of the view outline.
        return (x: outline[2] + CalloutGapMetres, y: outline[3] - placedSoFar * CalloutStepMetres);
    }

    private static (double X, double Y) CalloutAnchor(IView view, int placedSoFar, double[]? learnedOffset)
    {
        try
        {
            // GetOutline can be unreadable or short. Anything with fewer than four values cannot
            // give a right and top edge, so the view position is used instead.
            if (view.GetOutline() is double[] outline && outline.Length >= 4)
                return AnchorOnOutline(outline, placedSoFar, learnedOffset);
        }
        catch { /* fall through to the position it was created at */ }

        // Last resort: nowhere better exists than where we put it at creation.
        if (view.Position is not double[] position || position.Length < 2) return (CalloutGapMetres, CalloutGapMetres);
        // To the right, with the same step as the outline path — a callout dead-centre
        // on a small view over another callout read as one.
        return (position[0] + CalloutGapMetres, position[1] - placedSoFar * CalloutStepMetres);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point fixed in the warnings. Values are rounded to two
    /// places, so 5.5 prints as 5.5 and 6.0 as 6.
    /// </summary>
    private static string Format(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
