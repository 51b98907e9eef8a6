/*
 * Brings model dimensions onto drawing views, then trims, adds to and re-seats them so the sheet
 * states each size once and legibly. Import first sets document-wide font, arrow and radial-text
 * preferences. It then imports and reduces every planned view. After that, in a second pass per
 * view, it authors envelope, turned-diameter and sheet-metal sizes, drops duplicates and seats the
 * texts. Views share a few running sets: envelope axes placed, turned diameters stated, and text
 * boxes already seated, so the plan's view order decides which view states a size and which view's
 * texts yield space. The public sweeps (foreign units, off-the-part, duplicates) reuse the same
 * describe-then-batch-delete path through DescribeDimension and ApplyDeletions.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Globalization;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Imports model dimensions onto the drawing views, reduces what came back, adds the
/// envelope, turned-diameter and sheet-metal sizes the plan asks for, and spreads the
/// dimension texts so they do not overprint the views or each other.
/// </summary>
public static class DimensionWriter
{
    /// <summary>Below this the direction reads as horizontal/vertical.</summary>
    public const double ObliqueToleranceDegrees = 5d;

    /// <summary>
    /// Two sizes state the same value when they differ by no more than this fraction
    /// of the first.
    /// </summary>
    public const double SameValueTolerance = 0.005;

    /// <summary>
    /// Zero threshold shared by two checks: IsOblique treats a direction with both components under
    /// 1e-9 as no direction, and StatesTheSameSize refuses to compare when the first size is that
    /// small.
    /// </summary>
    private const double DirectionEpsilon = 1e-9;
    /// <summary>
    /// DescribeDimension rounds Value and SystemValueMm to five decimals, so a read-back of
    /// 25.0000004 becomes 25 before duplicate and same-size comparisons see it.
    /// </summary>
    private const int DimensionValueRoundingDigits = 5;

    // Added to the type mask when a view has no dimensions marked for drawing, so the
    // second insertion also brings the unmarked model dimensions across.
    private const int UnmarkedDimensionTypes = 524296;

    /// <summary>
    /// Foreign-unit deletion reasons begin with this text and ReductionReasonCategory matches the
    /// same constant by prefix to file them as "another unit". Rewording it keeps both sides in
    /// step, but any other prefix check must change with it.
    /// </summary>
    private const string ForeignUnitReason = "prints a size in another unit";
    private const string OffThePartReason = "ends off the part";
    /// <summary>
    /// Spacing handed to AlignDimensions in PolishPlacement: 0.006 m, i.e. 6 mm between
    /// auto-arranged dimensions.
    /// </summary>
    private const double AutoArrangeSpacingMetres = 0.006;
    /// <summary>
    /// Reason given to hole-diameter removals in RemoveAlreadyStatedElsewhere. It matches none of
    /// ReductionReasonCategory's patterns, so the summary counts these under "semantic".
    /// </summary>
    private const string TheHoleCalloutStatesIt = "its hole's callout on the sheet already states that size";
    /// <summary>
    /// ShowsTheAngle only judges an angular dimension whose attached-entity array has exactly this
    /// many entries; any other count yields null.
    /// </summary>
    private const int AngleOperands = 2;
    /// <summary>
    /// Curve parameters are rounded to seven decimals before they are joined into an attachment
    /// key. Two reads of the same edge that differ only past the seventh decimal therefore produce
    /// the same key.
    /// </summary>
    private const int AttachmentRoundingDigits = 7;
    /// <summary>
    /// Prefix of a sketch-segment part in an attachment key, followed by the dimension's size in
    /// millimetres, e.g. "sketch@25" for a 25 mm value.
    /// </summary>
    private const string SketchLineAtValue = "sketch@";

    /// <summary>
    /// Runs two loops over the planned views. The first selects each view, imports and reduces its
    /// model dimensions and strips foreign-unit texts. The second authors envelope, turned-diameter
    /// and sheet-metal sizes, removes duplicates, and seats the texts against everything already
    /// seated. Zero sheetW or sheetH means the sheet size is unknown, which disables the
    /// drawable-area and off-sheet checks further down.
    /// </summary>
    public static void Import(
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        AnnotationPolicy policy,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        WrapperResolver resolver,
        List<string> warnings,
        List<string> importedSummary,
        List<string> skippedOptional,
        RoundFaceAxes roundFaces,
        double sheetW = 0, double sheetH = 0,
        double? borderMarginMetres = null,
        Action<PipelineStep>? onStep = null,
        IReadOnlyList<double[]>? placementKeepOuts = null,
        DimensionSupplyReport? supply = null,
        OverallSizeTolerancing? tolerancing = null,
        SheetMetalDimensionStage? sheetMetal = null,
        Action<ForeignUnitDimension>? leftOff = null)
    {
        // A missing plan or one with no views returns before any preference is touched. The skip
        // is recorded, so the caller can report that no dimensions were attempted.
        if (policy.DimensionPlan is not { Views.Count: > 0 } dimensionPlan)
        {
            skippedOptional.Add(
                "model dimension import: plan has no dimension targets");
            return;
        }

        bool importModelDimensions = policy.ImportModelDimensions;
        if (importModelDimensions)
        {
            // The import wrapper must be confirmed for this host. A caveat still lets the import
            // run but is surfaced as a warning.
            var resolution = resolver.ResolveByName("ImportModelAnnotations");
            if (!resolution.Supported)
            {
                skippedOptional.Add("model dimension import: "
                    + (resolution.SkipReason ?? "wrapper not probe-confirmed on this host"));
                // With import switched off, every view still reaches the second loop with an empty
                // annotation list, so authored envelope and sheet-metal sizes can still be placed.
                importModelDimensions = false;
            }
            else if (resolution.Caveat != null)
            {
                warnings.Add(resolution.Caveat);
            }
        }

        if (supply != null)
        {
            // The report keeps any value it already holds; the plan only fills gaps. The expected
            // count is copied only when the plan gives a positive figure and the report has none
            // or zero.
            supply.CompanyMarksModelDimensions ??= dimensionPlan.CompanyMarksModelDimensions;
            if ((dimensionPlan.ExpectedDimensionCount ?? 0) > 0
                && (supply.ExpectedFromStandard ?? 0) == 0)
            {
                supply.ExpectedFromStandard = dimensionPlan.ExpectedDimensionCount;
            }
        }

        // Document-wide preferences are written once, before any view is visited. Each failure
        // becomes a warning rather than stopping the run.
        ApplyDimensionFont(drawingModelDoc, policy, warnings);
        ApplyArrowConvention(drawingModelDoc, policy, warnings);
        // Radial text runs horizontal rather than rotated along its leader.
        ApplyHorizontalRadialText(drawingModelDoc, warnings);

        // The same annotation-type mask is used for every view; only the no-marked-dimensions
        // fallback widens it per view.
        int types = AnnotationTypesFor(dimensionPlan, policy);
        // Envelope extents and turned diameters are model facts placed once for the
        // drawing, so what reached the sheet is tracked across views.
        var envelopePlaced = new HashSet<EnvelopeDimensionWriter.ModelAxis>();
        // Diameters are matched by exact double value from the plan's list, so a size counts as
        // stated once any view has placed it.
        var turnedDiametersStated = new HashSet<double>();
        // Text boxes of the views already seated, kept clear by the views that follow.
        var placedTexts = new List<double[]>();
        // A negative drawing-wide cap is clamped to zero, and a null cap means no drawing-wide
        // limit. For example, a cap of 20 leaves 20 to share across views in plan order.
        int? remainingImportedDimensions = dimensionPlan.MaxImportedDimensions is { } cap
            ? Math.Max(0, cap)
            : null;
        int placed = 0;
        int viewIndex = 0, totalViews = dimensionPlan.Views.Count;
        // Holds the views that got through import, together with the live annotation list that
        // later steps add to and delete from.
        var arrangingViews = new List<(ViewDimensionTarget Target, IView View, List<IAnnotation> Annotations)>();
        // Read once and passed to the foreign-unit check, which compares each typed text against
        // this sheet unit.
        var viewMetrics = DocumentUnitsWriter.ReadLinearUnit(drawingModelDoc);
        foreach (var target in dimensionPlan.Views)
        {
            viewIndex++;
            onStep?.Invoke(new PipelineStep.DimensioningView(target.ViewId, viewIndex, totalViews));
            // A planned view that was never created is skipped in both loops, because it never
            // enters arrangingViews.
            if (!viewsByPlannedId.TryGetValue(target.ViewId, out var view))
            {
                skippedOptional.Add($"dimensions for '{target.ViewId}': view was not created");
                continue;
            }

            try
            {
                // Without import the view gets an empty list rather than null, so it still takes
                // part in the second loop.
                var freshlyInserted = importModelDimensions
                    ? ImportMarkedDimensions(drawingModelDoc, drawing, view, target, dimensionPlan,
                        types, ref remainingImportedDimensions, warnings, skippedOptional, onStep, supply)
                    : [];
                // Null means the view could not be named or selected. That view gets no authored
                // envelope or sheet-metal sizes and is not seated.
                if (freshlyInserted == null)
                {
                    continue;
                }

                // Foreign-unit texts are removed from the freshly imported list before authored
                // sizes are added, so only model-owned imported dimensions are judged. Each one
                // taken off is passed to the caller's leftOff callback.
                foreach (var dimension in TakeOffForeignUnitText(drawingModelDoc, target.ViewId,
                         freshlyInserted, viewMetrics, warnings))
                {
                    leftOff?.Invoke(dimension);
                }

                arrangingViews.Add((target, view, freshlyInserted));
            }
            catch (Exception ex)
            {
                warnings.Add($"dimensions for '{target.ViewId}' could not be imported from the "
                    + $"model: {ex.Message}");
            }
        }

        // Starts only after every view has been imported and reduced. Authored sizes, duplicates
        // and seating are therefore decided against the full set of imported views.
        foreach (var (target, view, annotations) in arrangingViews)
        {
            try
            {
                // Authored sizes are added to the same list before ReduceDuplicateDimensions runs,
                // so a duplicate between an imported and an authored dimension is judged within
                // that one view.
                PlaceEnvelopeDimensions(drawingModelDoc, drawing, view, target, dimensionPlan, roundFaces,
                    envelopePlaced, turnedDiametersStated, annotations, warnings, supply, tolerancing);
                PlaceSheetMetalDimensions(drawingModelDoc, drawing, view, target, sheetMetal, annotations,
                    warnings, supply);
                ReduceDuplicateDimensions(drawingModelDoc, annotations, target, warnings);
                onStep?.Invoke(new PipelineStep.ArrangingDimensions(target.ViewId));
                // Keep-outs are the text boxes of views seated earlier in this loop plus the
                // caller's keep-outs. A later view's texts must avoid an earlier view's, never the
                // reverse.
                Seat(drawingModelDoc, viewsByPlannedId, target.ViewId, view, annotations,
                    placedTexts.Concat(placementKeepOuts ?? Array.Empty<double[]>()),
                    sheetW, sheetH, borderMarginMetres, warnings);
                // Boxes are read after seating, so the next view keeps clear of where these texts
                // finally landed.
                placedTexts.AddRange(TextBoxesOf(annotations));

                // Callouts are simply the non-dimension remainder. An annotation whose type cannot
                // be read fails IsDisplayDimension and is counted as a callout here.
                int dimensions = annotations.Count(IsDisplayDimension);
                int callouts = annotations.Count - dimensions;
                placed += dimensions;
                importedSummary.Add($"{target.ViewId} → {dimensions} dimension(s)"
                    + (callouts > 0 ? $" + {callouts} callout/thread annotation(s)" : ""));
            }
            catch (Exception ex)
            {
                warnings.Add($"dimensions for '{target.ViewId}' could not be placed: {ex.Message}");
            }
        }

        if (supply != null)
        {
            // The report accumulates across calls. The fallback check below uses that running
            // total when a report is given, so a report already holding placements suppresses the
            // note.
            supply.PlacedOnSheet += placed;
        }

        if ((supply?.PlacedOnSheet ?? placed) == 0)
        {
            // Reached only when nothing was placed; it writes the measured extents as a note
            // instead.
            WriteExtentsFallbackNote(drawingModelDoc, viewsByPlannedId, dimensionPlan,
                sheetW, sheetH, warnings);
        }

        // Leaves no selection behind for later steps; a failed redraw is ignored because only the
        // display is affected.
        drawingModelDoc.ClearSelection2(true);
        try { drawingModelDoc.WindowRedraw(); } catch { /* cosmetic */ }
    }

    /// <summary>
    /// Selects one view, inserts its model annotations, and reduces what came back.
    /// Returns null when the view could not be named or selected.
    /// </summary>
    private static List<IAnnotation>? ImportMarkedDimensions(
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        IView view,
        ViewDimensionTarget target,
        DimensionImportPlan dimensionPlan,
        int types,
        ref int? remainingImportedDimensions,
        List<string> warnings,
        List<string> skippedOptional,
        Action<PipelineStep>? onStep,
        DimensionSupplyReport? supply)
    {
        // InsertModelAnnotations3 imports the annotations of the current selection,
        // so the target view is selected immediately before the import call.
        string viewName;
        // A view whose name cannot be read cannot be selected by name, so the whole view is
        // skipped and null tells the caller to leave it out of arranging.
        try { viewName = view.GetName2(); }
        catch
        {
            skippedOptional.Add($"dimensions for '{target.ViewId}': view name unreadable");
            return null;
        }

        // Clear first: a leftover prior selection would be inherited by the insertion.
        drawingModelDoc.ClearSelection2(true);

        // Selects by name with the "DRAWINGVIEW" type and no append, so only this view is the
        // insertion's target.
        if (!drawingModelDoc.Extension.SelectByID2(
                viewName, "DRAWINGVIEW", 0, 0, 0, Append: false, Mark: 0, Callout: null, SelectOption: 0))
        {
            skippedOptional.Add($"dimensions for '{target.ViewId}': could not select view '{viewName}'");
            return null;
        }
        if (supply != null)
        {
            // Counts only views that were actually selected and asked to import.
            supply.ViewsAsked++;
        }

        // The duplicate-elimination flag from the plan is passed straight to SolidWorks on this
        // first insertion.
        var returned = InsertForView(drawing, types, dimensionPlan.EliminateDuplicates);

        // The view's own display-dimension list is read back and cross-checked against
        // the insertion's return value before anything downstream trusts either.
        var annotations = ReconcileViewAnnotations(view, returned, target.ViewId, warnings);
        // Counted from the reconciled list, in which the view's own read-back replaces the
        // insertion's returned dimensions.
        int displayDimensions = annotations.Count(IsDisplayDimension);

        if (displayDimensions == 0)
        {
            // Recorded before the wider retry, so the report lists the view even when the retry
            // finds unmarked dimensions.
            supply?.ViewsWithNoMarkedDimensions.Add(target.ViewId);
            // Repeats the insertion on the same selection with the extra bits ORed into the mask.
            // The retried read-back replaces the first, empty result.
            var unmarked = InsertForView(drawing,
                types | UnmarkedDimensionTypes, dimensionPlan.EliminateDuplicates);
            annotations = ReconcileViewAnnotations(view, unmarked, target.ViewId, warnings);
            displayDimensions = annotations.Count(IsDisplayDimension);
            // Either outcome warns: imported unmarked dimensions need a human check, and an
            // undimensioned view must be finished by hand.
            warnings.Add(displayDimensions > 0
                ? $"{target.ViewId}: the model marks no dimensions for drawing, so the {displayDimensions} unmarked "
                    + "model dimension(s) were imported instead — check they are the ones the shop needs"
                : $"{target.ViewId}: the model carries no dimensions at all, marked or unmarked — this view ships "
                    + "undimensioned and must be dimensioned in SolidWorks before release");
        }

        if (supply != null)
        {
            // Adds the count from before reduction, so the report shows what the model supplied,
            // not what survived.
            supply.ImportedFromModel += displayDimensions;
        }

        // The view's budget, further bounded by what the drawing-wide cap has left.
        int batchLeft = remainingImportedDimensions is int left
            ? Math.Min(Math.Max(0, target.MaxDims), left)
            : Math.Max(0, target.MaxDims);
        if (onStep != null)
        {
            onStep(new PipelineStep.ReducingDimensions(
                target.ViewId, displayDimensions, batchLeft));
        }

        // Reduction is held to batchLeft. For example, MaxDims 12 with 5 left on the drawing-wide
        // cap gives 5; with no cap it gives 12; a negative MaxDims gives 0.
        ReduceSemantically(
            drawingModelDoc, view, annotations, target, dimensionPlan, warnings, batchLeft);

        int kept = annotations.Count(IsDisplayDimension);
        // The cap shrinks by what survived reduction, not by what was imported. For example, 20
        // remaining with 7 kept leaves 13 for the following views.
        if (remainingImportedDimensions is int remaining)
        {
            remainingImportedDimensions = Math.Max(0, remaining - kept);
        }

        // More kept than allowed means the reducer protected some dimensions or part of the batch
        // delete failed; the surplus stays on the sheet.
        if (kept > batchLeft)
        {
            warnings.Add($"{target.ViewId}: {kept} imported dimension(s) remain after the {batchLeft}-dimension "
                + "target; protected envelope dimensions were kept or the batched deletion was incomplete");
        }

        // The same list the caller then extends with authored sizes and trims further.
        return annotations;
    }

    /// <summary>
    /// Bitmask for the annotations a drawing view imports: the dimensions marked for
    /// drawing, plus the hole callouts, cosmetic threads and hole-wizard locations the
    /// plan asks for, and — when tolerances are imported — toleranced dimensions,
    /// geometric tolerances, datums and surface-finish symbols. Geometric tolerances
    /// and datums also need the geometric-tolerance suite to be enabled.
    /// </summary>
    private static int AnnotationTypesFor(
        DimensionImportPlan dimensionPlan,
        AnnotationPolicy policy)
    {
        // The base bit is always set. Each plan flag ORs in one more bit, and the
        // tolerance-related bits are considered only when the policy imports tolerances.
        int types = 32768;
        if (dimensionPlan.IncludeHoleCallouts) types |= 1048576;
        if (dimensionPlan.IncludeCosmeticThreads) types |= 1;
        if (dimensionPlan.IncludeHoleWizardLocations)
        {
            types |= 131072;
        }

        if (policy.ImportTolerances)
        {
            if (dimensionPlan.IncludeTolerancedDimensions) types |= 16777216;
            // Geometric tolerances and datums need both their plan flag and the
            // geometric-tolerance policy; surface-finish symbols and toleranced dimensions need
            // only their flag.
            if (dimensionPlan.IncludeGeometricTolerances && GeometricTolerancePolicy.IsEnabled()) types |= 32;
            if (dimensionPlan.IncludeDatums && GeometricTolerancePolicy.IsEnabled()) types |= 2;
            if (dimensionPlan.IncludeSurfaceFinishSymbols) types |= 128;
        }
        return types;
    }

    /// <summary>
    /// Places the turned diameters and the envelope extents the drawing has not yet
    /// stated for the axes this view shows, and remembers which of them reached the sheet.
    /// </summary>
    private static void PlaceEnvelopeDimensions(
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        IView view,
        ViewDimensionTarget target,
        DimensionImportPlan dimensionPlan,
        RoundFaceAxes roundFaces,
        HashSet<EnvelopeDimensionWriter.ModelAxis> envelopePlaced,
        HashSet<double> turnedDiametersStated,
        List<IAnnotation> annotations,
        List<string> warnings,
        DimensionSupplyReport? supply,
        OverallSizeTolerancing? tolerancing)
    {
        // A view kind with no envelope axes gets neither turned diameters nor extents.
        if (EnvelopeDimensionWriter.AxesOf(target) is not { } viewAxes)
        {
            return;
        }

        // Turned diameters go first because OutstandingEnvelopeExtents zeroes any extent that a
        // stated diameter already gives.
        PlaceTurnedDiameters(drawingModelDoc, drawing, view, target, viewAxes, dimensionPlan, roundFaces,
            turnedDiametersStated, annotations, warnings, supply);

        var outstanding = OutstandingEnvelopeExtents(viewAxes, dimensionPlan.ModelExtentsMm,
            envelopePlaced, turnedDiametersStated);
        // Fewer than two entries only happens when the helper returned empty, i.e. no extents or
        // the view shows none. Zeroed entries still go to Apply as a pair.
        if (outstanding.Count < 2)
        {
            return;
        }

        var result = EnvelopeDimensionWriter.Apply(drawingModelDoc, drawing, view, target.ViewId, viewAxes,
            outstanding, roundFaces, warnings, dimensionPlan.RotationalEnvelope, dimensionPlan.SheetThicknessMm);
        // An axis is marked placed only when its extent was outstanding (positive) and Apply did
        // not report that value as still missing. A failed or zeroed axis stays open for a later
        // view.
        if (outstanding[0] > 0 && !result.StillMissing.Contains(outstanding[0]))
        {
            envelopePlaced.Add(viewAxes.Item1);
        }
        if (outstanding[1] > 0 && !result.StillMissing.Contains(outstanding[1]))
        {
            envelopePlaced.Add(viewAxes.Item2);
        }

        // Tolerancing is applied only to the dimensions just created here, not to imported ones.
        tolerancing?.Apply(drawingModelDoc, target.ViewId, target.Kind, result.Created, warnings);
        annotations.AddRange(result.Created);
        if (supply != null)
        {
            // Counts authored dimensions separately from imported ones in the supply report.
            supply.AuthoredFromGeometry += result.Created.Count;
        }
    }

    private static void PlaceSheetMetalDimensions(
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        IView view,
        ViewDimensionTarget target,
        SheetMetalDimensionStage? sheetMetal,
        List<IAnnotation> annotations,
        List<string> warnings,
        DimensionSupplyReport? supply)
    {
        // No stage means the plan has no sheet-metal sizes for this drawing; nothing is added.
        if (sheetMetal == null)
        {
            return;
        }

        // Whatever the stage creates joins this view's list, so it is deduplicated and seated with
        // the rest.
        var created = sheetMetal.Place(drawingModelDoc, drawing, view, target, warnings);
        annotations.AddRange(created);
        if (supply != null)
        {
            supply.AuthoredFromGeometry += created.Count;
        }
    }

    private static void PlaceTurnedDiameters(
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        IView view,
        ViewDimensionTarget target,
        (EnvelopeDimensionWriter.ModelAxis, EnvelopeDimensionWriter.ModelAxis) viewAxes,
        DimensionImportPlan dimensionPlan,
        RoundFaceAxes roundFaces,
        HashSet<double> turnedDiametersStated,
        List<IAnnotation> annotations,
        List<string> warnings,
        DimensionSupplyReport? supply)
    {
        // A missing or empty diameter list means no turned sizes are wanted.
        if (dimensionPlan.TurnedDiametersMm is not { Length: > 0 } diameters)
        {
            return;
        }

        // Drops diameters an earlier view already placed, so each turned diameter is written once
        // per drawing.
        var unstated = diameters.Where(diameter => !turnedDiametersStated.Contains(diameter)).ToList();
        if (unstated.Count == 0)
        {
            return;
        }

        var turned = EnvelopeDimensionWriter.ApplyTurnedDiameters(drawingModelDoc, drawing, view, target.ViewId,
            viewAxes, dimensionPlan.TurningAxis, unstated, roundFaces, warnings);
        // Only diameters the writer did not report as still missing are marked stated. A failed
        // one is retried on the next view that shows the axes.
        foreach (var diameter in unstated.Where(diameter => !turned.StillMissing.Contains(diameter)))
        {
            turnedDiametersStated.Add(diameter);
        }

        annotations.AddRange(turned.Created);
        if (supply != null)
        {
            supply.AuthoredFromGeometry += turned.Created.Count;
        }
    }

    /// <summary>
    /// True for any view kind that maps to a pair of model axes, i.e. a view that can carry
    /// envelope extents.
    /// </summary>
    internal static bool IsEnvelopeCarrier(string kind) =>
        EnvelopeDimensionWriter.ViewAxes(kind).HasValue;

    /// <summary>
    /// The two extents a view shows, each zeroed when its axis was already placed or a
    /// stated diameter already gives the same size. Empty when the view shows no
    /// envelope or the model reports no extents.
    /// </summary>
    internal static IReadOnlyList<double> OutstandingEnvelopeExtents(
        (EnvelopeDimensionWriter.ModelAxis, EnvelopeDimensionWriter.ModelAxis)? shown,
        double[]? extentsMm,
        IReadOnlyCollection<EnvelopeDimensionWriter.ModelAxis> alreadyPlaced,
        IReadOnlyCollection<double> diametersStated)
    {
        // Needs at least three extents and a known axis pair, otherwise nothing is outstanding.
        if (extentsMm is not { Length: >= 3 } || shown is not { } axes)
        {
            return [];
        }

        // Fewer than two visible extents gives the same empty result, so callers can test Count <
        // 2.
        var visible = EnvelopeDimensionWriter.ExtentsVisibleIn(axes, extentsMm);
        if (visible is not { Count: >= 2 })
        {
            return [];
        }

        // For example, extents [100, 50, 20] seen on X and Y give [100, 50]. With X already placed
        // this becomes [0, 50]; with a stated diameter of 50.2, 50 also becomes 0, since 0.2 is
        // within 0.5 % of 50.
        return [Outstanding(axes.Item1, visible[0]), Outstanding(axes.Item2, visible[1])];

        double Outstanding(EnvelopeDimensionWriter.ModelAxis axis, double extentMm) =>
            !alreadyPlaced.Contains(axis)
                && !diametersStated.Any(diameter => StatesTheSameSize(extentMm, diameter))
                ? extentMm
                : 0;
    }

    private static List<IAnnotation> InsertForView(
        IDrawingDoc drawing, int types, bool eliminateDuplicates)
    {
        // Non-array results become an empty list, and entries that are not annotations are
        // dropped. The returned set can therefore be smaller than what SolidWorks inserted.
        return [.. (drawing.InsertModelAnnotations3(
                0,
                types,
                false,
                eliminateDuplicates,
                false,
                false)
            as object[] ?? [])
            .OfType<IAnnotation>()];
    }

    /// <summary>
    /// The view's own display dimensions, read back after the insertion, plus the
    /// non-dimension annotations the insertion returned. Falls back to the returned set
    /// when the read-back fails.
    /// </summary>
    private static List<IAnnotation> ReconcileViewAnnotations(
        IView view, IReadOnlyCollection<IAnnotation> returned, string viewId, List<string> warnings)
    {
        // Only an exception during read-back falls back to the returned set; a view that simply
        // reports no dimensions counts as a successful, empty read.
        if (!TryReadDisplayDimensions(view, out var fromView))
        {
            warnings.Add($"{viewId}: dimension read-back failed — using the InsertModelAnnotations3 return set");
            return returned.ToList();
        }

        // For example, 4 dimensions returned while the view holds 6 gives a warning; the 6 read
        // back are used.
        int returnedDimensions = returned.Count(IsDisplayDimension);
        if (returnedDimensions != fromView.Count)
        {
            warnings.Add($"{viewId}: InsertModelAnnotations3 returned {returnedDimensions} dimension(s), "
                + $"but the view contains {fromView.Count}; the view read-back is authoritative");
        }

        // View dimensions plus returned callouts and other non-dimensions. With 6 read back and 2
        // returned callouts, the list has 8 entries.
        return fromView.Concat(returned.Where(annotation => !IsDisplayDimension(annotation))).ToList();
    }

    private static bool TryReadDisplayDimensions(IView view, out List<IAnnotation> annotations)
    {
        annotations = [];
        try
        {
            // A non-array result is treated as a view with no display dimensions, not as a
            // failure.
            if (view.GetDisplayDimensions() is not object[] displays)
            {
                return true;
            }

            foreach (var display in displays.OfType<IDisplayDimension>())
            {
                if (display.GetAnnotation() is IAnnotation annotation)
                {
                    annotations.Add(annotation);
                }
            }
            return true;
        }
        catch
        {
            // A partial read is discarded so the caller falls back to the insertion's set rather
            // than mixing both.
            annotations.Clear();
            return false;
        }
    }

    /// <summary>
    /// When nothing could be placed, states the model's measured extents as a note
    /// below the largest view so the sheet does not ship without any size.
    /// </summary>
    private static void WriteExtentsFallbackNote(
        IModelDoc2 drawingModelDoc,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        DimensionImportPlan dimensionPlan,
        double sheetW, double sheetH,
        List<string> warnings)
    {
        var unit = DocumentUnitsWriter.ReadLinearUnit(drawingModelDoc);
        // Null when the model gives no usable extents; the sheet is then left with no size and a
        // warning.
        string? note = ExtentsNoteComposer.Compose(dimensionPlan.ModelExtentsMm,
            DimensionDecimals.LinearPrinting(drawingModelDoc, unit), dimensionPlan.RotationalEnvelope, unit);
        if (note == null)
        {
            warnings.Add("no dimension could be placed on this sheet and the model reports no measured extents — "
                + "the sheet ships with no size on it and must be dimensioned in SolidWorks before release");
            return;
        }

        // Without a readable view outline the note is centred on the sheet; with one it is centred
        // under the largest view.
        double[]? largest = LargestViewOutline(viewsByPlannedId);
        double x = largest is { Length: >= 4 } ? (largest[0] + largest[2]) / 2 : sheetW / 2;
        // 0.02 m, i.e. 20 mm, below the largest outline's lower edge. The position is then kept no
        // lower than the sheet-edge margin.
        double y = largest is { Length: >= 4 } ? largest[1] - 0.02 : sheetH / 2;
        try
        {
            // Cleared first so the inserted note is not attached to a leftover selection.
            drawingModelDoc.ClearSelection2(true);
            if (drawingModelDoc.InsertNote(note) is not INote inserted
                || inserted.GetAnnotation() is not IAnnotation annotation)
            {
                warnings.Add($"no dimension could be placed on this sheet and the fallback size note (\"{note}\") "
                    + "could not be inserted — dimension the part in SolidWorks before release");
                return;
            }

            // The y value is raised to at least the sheet-edge margin, so a view near the bottom
            // edge does not push the note off the sheet.
            annotation.SetPosition2(x, Math.Max(AnnotationLaneSolver.SheetEdgeMarginMetres, y), 0);
            warnings.Add("no dimension could be placed on this sheet, so the measured size was stated as flagged "
                + $"reference text (\"{note}\") — the part still needs dimensioning in SolidWorks before release");
        }
        catch (Exception ex)
        {
            warnings.Add($"no dimension could be placed on this sheet and the fallback size note failed ({ex.Message}) "
                + "— dimension the part in SolidWorks before release");
        }
        finally
        {
            try { drawingModelDoc.ClearSelection2(true); } catch { }
        }
    }

    /// <summary>
    /// Picks the outline with the strictly largest area; on a tie the first view enumerated wins,
    /// and zero-area outlines are never chosen.
    /// </summary>
    private static double[]? LargestViewOutline(IReadOnlyDictionary<string, IView> viewsByPlannedId)
    {
        double[]? largest = null;
        double largestArea = 0;
        foreach (var view in viewsByPlannedId.Values)
        {
            try
            {
                if (view.GetOutline() is not double[] { Length: >= 4 } outline)
                {
                    continue;
                }

                // Area of the [x0, y0, x1, y1] outline; e.g. 0.2 by 0.1 m gives 0.02 m².
                double area = (outline[2] - outline[0]) * (outline[3] - outline[1]);
                if (area <= largestArea)
                {
                    continue;
                }

                largestArea = area;
                // Copies the four corners so a longer outline array is not kept.
                largest = [outline[0], outline[1], outline[2], outline[3]];
            }
            catch
            {
            }
        }
        return largest;
    }

    public static bool IsOblique(double dirX, double dirY)
    {
        // A zero-length direction is treated as horizontal/vertical rather than oblique.
        if (Math.Abs(dirX) < DirectionEpsilon && Math.Abs(dirY) < DirectionEpsilon)
        {
            return false;
        }

        // Absolute components fold every direction into the first quadrant. For example, (1, 1)
        // gives 45°, which is oblique; (1, 0.05) gives about 2.9°, which is not; (0, 1) gives 90°,
        // which is not.
        double angle = Math.Atan2(Math.Abs(dirY), Math.Abs(dirX)) * 180d / Math.PI;
        return angle > ObliqueToleranceDegrees && angle < 90d - ObliqueToleranceDegrees;
    }

    /// <summary>
    /// Tolerance scales with the first size. For a = 100, b = 100.4 is the same (0.4 ≤ 0.5) but
    /// 100.6 is not; a = 0 never matches. Swapping the arguments can change the answer near the
    /// edge.
    /// </summary>
    public static bool StatesTheSameSize(double a, double b) =>
        Math.Abs(a) > DirectionEpsilon && Math.Abs(a - b) <= Math.Abs(a) * SameValueTolerance;

    /// <summary>
    /// Any tolerance type other than these two values counts as explicit.
    /// </summary>
    internal static bool IsExplicitToleranceType(int toleranceType) =>
        toleranceType != 0 && toleranceType != 11;

    /// <summary>True when the annotation is a display dimension.</summary>
    internal static bool IsDisplayDimension(IAnnotation annotation)
    {
        // A failed type read counts as not a dimension, so an unreadable annotation is left out of
        // every dimension step.
        try { return annotation.GetType() == (int)swAnnotationType_e.swDisplayDimension; }
        catch { return false; }
    }

    private static void ApplyHorizontalRadialText(IModelDoc2 doc, List<string> warnings)
    {
        try
        {
            // A refused set and a thrown call both become warnings; the document keeps its
            // previous setting either way.
            if (!doc.Extension.SetUserPreferenceInteger(19, 0, 2))
            {
                warnings.Add("radial dimension text could not be set horizontal — it stays rotated along its leader");
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"radial dimension text could not be set horizontal ({ex.Message})");
        }
    }

    internal static void ApplyArrowConvention(IModelDoc2 doc, AnnotationPolicy policy, List<string> warnings)
    {
        // Both the arrowhead style and its placement follow the same path: a policy name mapped to
        // a SolidWorks enum value, written, then read back.
        ApplyArrowPreference(doc,
            swUserPreferenceIntegerValue_e.swDetailingArrowStyleForDimensions,
            SwEnumNames.ValueOf<swArrowStyle_e>(policy.DimensionArrowStyle),
            policy.DimensionArrowStyle, "arrowhead style", warnings);
        ApplyArrowPreference(doc,
            swUserPreferenceIntegerValue_e.swDetailingDimensionArrowPosition,
            SwEnumNames.ValueOf<swDimensionArrowsSide_e>(policy.DimensionArrowSide),
            policy.DimensionArrowSide, "arrowhead placement", warnings);
    }

    private static void ApplyArrowPreference(
        IModelDoc2 doc,
        swUserPreferenceIntegerValue_e preference,
        int? value,
        string? learnedName,
        string label,
        List<string> warnings)
    {
        // No mapped value means nothing is written. A warning is raised only when the policy did
        // learn a name that has no enum value.
        if (value is not int asked)
        {
            if (!string.IsNullOrWhiteSpace(learnedName))
            {
                warnings.Add($"the references draw a '{learnedName}' {label} that SolidWorks 2020 does not name — "
                    + "the template's convention was kept");
            }
            return;
        }

        try
        {
            // Written and then read back, because a successful call alone does not prove the
            // document holds the asked value.
            doc.Extension.SetUserPreferenceInteger((int)preference, 0, asked);
            int readBack = doc.Extension.GetUserPreferenceInteger((int)preference, 0);
            if (readBack != asked)
            {
                warnings.Add($"the references' {label} did not stick — asked for {learnedName}, "
                    + $"the document reads {readBack}");
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"the references' {label} could not be applied ({ex.Message}) — template default kept");
        }
    }

    /// <summary>
    /// Applies the learned dimension font and height, raising the height to the
    /// legibility floor when it sits below it. A failed set is reported and left alone.
    /// </summary>
    internal static void ApplyDimensionFont(IModelDoc2 doc, AnnotationPolicy policy, List<string> warnings)
    {
        try
        {
            // No text format from the document means there is nothing to adjust, and the method
            // returns without warning.
            ITextFormat? format = doc.Extension.GetUserPreferenceTextFormat(1, 0);
            if (format == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(policy.DimensionFontName))
            {
                format.TypeFaceName = policy.DimensionFontName;
            }

            // A non-positive or missing learned height leaves the template height in place.
            if (policy.DimensionFontHeightMm is double heightMm && heightMm > 0)
            {
                format.CharHeight = UnitConvert.MmToMeters(heightMm);
            }

            // The floor is checked after the learned height is applied, so a learned height below
            // the floor is raised too.
            double currentMm = UnitConvert.MetersToMm(format.CharHeight);
            double floorMm = DimensionTextMetrics.FloorMm(currentMm);
            if (currentMm < floorMm)
            {
                format.CharHeight = UnitConvert.MmToMeters(floorMm);
                warnings.Add($"dimension text was {currentMm:0.##} mm — raised to the {floorMm} mm legibility floor (ASME Y14.2M)");
            }

            // The whole format is written in one call, so a refusal keeps the template's font and
            // height alike.
            if (!doc.Extension.SetUserPreferenceTextFormat(1, 0, (TextFormat)format))
            {
                warnings.Add($"learned dimension font '{policy.DimensionFontName}' could not be applied — template default kept");
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"learned dimension font could not be applied ({ex.Message}) — template default kept");
        }
    }

    /// <summary>
    /// Removes the model's own dimensions whose typed text prints a size in another
    /// unit system than the sheet's, and returns the ones that were taken off.
    /// </summary>
    public static IReadOnlyList<ForeignUnitDimension> TakeOffForeignUnitText(
        IModelDoc2 doc,
        string viewId,
        List<IAnnotation> annotations,
        LinearUnitKind sheet,
        List<string> warnings)
    {
        // byIndex maps list positions to annotations so ApplyDeletions can find each planned
        // candidate by its Index.
        var byIndex = new Dictionary<int, IAnnotation>();
        var foreign = new List<(IAnnotation Annotation, DimensionReducer.Candidate Candidate, string Foreign)>();
        var plan = new DimensionReducer.ReductionPlan();
        for (int index = 0; index < annotations.Count; index++)
        {
            if (!IsDisplayDimension(annotations[index]))
            {
                continue;
            }

            var candidate = DescribeDimension(annotations[index], index);
            // Only dimensions whose full name the owner check confirms as the model's are judged;
            // an unknown owner is skipped.
            if (DimensionOwner.IsTheModel(candidate.FullName, null) is not true)
            {
                continue;
            }

            // The typed text is compared against the sheet unit; a null result means the text
            // prints no foreign-unit size.
            string? unit = ForeignUnitText.In(TypedTextOf(annotations[index]), sheet);
            if (unit == null)
            {
                continue;
            }

            byIndex[index] = annotations[index];
            foreign.Add((annotations[index], candidate, unit));
            plan.Deletions.Add(new DimensionReducer.Deletion
            {
                Candidate = candidate,
                Reason = $"{ForeignUnitReason}: {unit}",
            });
        }

        // A bare target carrying only the view id is enough, since ApplyDeletions uses it for
        // warning text.
        ApplyDeletions(doc, annotations, new ViewDimensionTarget { ViewId = viewId }, warnings, plan, byIndex);
        // Only dimensions the batch delete actually removed, i.e. those no longer in the list, are
        // returned. A failed delete returns none.
        return foreign
            .Where(each => !annotations.Contains(each.Annotation))
            .Select(each => new ForeignUnitDimension(viewId, Printed(each.Candidate), each.Foreign))
            .ToList();
    }

    private static string TypedTextOf(IAnnotation annotation)
    {
        // Non-dimension annotations, and dimensions whose specific annotation cannot be read,
        // yield an empty text.
        object? specific = ComRead.Attempt<object>("IAnnotation.GetSpecificAnnotation",
            () => annotation.GetSpecificAnnotation()).Value;
        if (specific is not IDisplayDimension display)
        {
            return "";
        }

        // Each typed part is read and joined with newlines, so a foreign unit in any part is seen.
        return string.Join("\n", DrawingDimensionEditOps.TypedParts
            .Select(part => DrawingDimensionEditOps.TextPart(display, part)));
    }

    /// <summary>
    /// Removes every dimension that points at nothing the view draws. Removals whose
    /// size another kept dimension still states are only warned about; the rest are
    /// returned so the caller can report the sizes the sheet lost.
    /// </summary>
    public static IReadOnlyList<OffThePart> SweepOffThePart(
        IModelDoc2 doc,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<string> warnings)
    {
        // Every view is judged before anything is removed, so the kept set below covers all views.
        var judged = viewsByPlannedId.SelectMany(view => JudgedIn(view.Key, view.Value, warnings)).ToList();
        var removed = new List<Offending>();
        // Only dimensions the clearance check says point at nothing are grouped, view by view, for
        // one batched delete each.
        foreach (var inView in judged
                     .Select(each => each.PointingAtNothing)
                     .OfType<Offending>()
                     .GroupBy(each => each.ViewId))
        {
            var annotations = inView.Select(each => each.Dimension.Annotation).ToList();
            var plan = new DimensionReducer.ReductionPlan();
            plan.Deletions.AddRange(inView.Select(each => new DimensionReducer.Deletion
            {
                Candidate = each.Dimension.Candidate,
                Reason = $"{OffThePartReason}: {each.Said}",
            }));
            // Indices come from each view's full annotation list, so byIndex is keyed by candidate
            // Index while the list here holds only the offenders.
            ApplyDeletions(doc, annotations, new ViewDimensionTarget { ViewId = inView.Key }, warnings, plan,
                inView.ToDictionary(each => each.Dimension.Candidate.Index, each => each.Dimension.Annotation));
            // An offender still in the list was not deleted and is not reported as removed.
            removed.AddRange(inView.Where(each => !annotations.Contains(each.Dimension.Annotation)));
        }

        // Everything judged and not removed, including dimensions whose clearance could not be
        // read.
        var kept = judged
            .Except(removed.Select(each => each.Dimension))
            .Select(each => each.Candidate)
            .ToList();
        // A removed dimension whose size a kept one states is only warned about, since the sheet
        // loses no size.
        foreach (var each in removed.Where(each => StatedBy(kept, each.Dimension.Candidate)))
        {
            warnings.Add($"{each.ViewId}: dimension {Printed(each.Dimension.Candidate)} removed — {each.Said} and "
                + "another dimension on the sheet states the same size");
        }

        // The rest are returned, because their size no longer appears anywhere on the sheet.
        return removed
            .Where(each => !StatedBy(kept, each.Dimension.Candidate))
            .Select(each => new OffThePart(each.ViewId, Printed(each.Dimension.Candidate), each.Said))
            .ToList();
    }

    public static bool StatedBy(IEnumerable<DimensionReducer.Candidate> kept, DimensionReducer.Candidate removed)
    {
        // Without a system value there is nothing to compare, so the removed dimension counts as
        // unstated.
        if (removed.SystemValueMm is not double size)
        {
            return false;
        }

        // Angles match only angles and lengths only lengths; e.g. a removed 25 mm length is not
        // stated by a kept 25° angle.
        return kept.Any(other => other.SystemValueMm is double otherSize
            && IsAnAngle(other) == IsAnAngle(removed)
            && StatesTheSameSize(size, otherSize));
    }

    private static bool IsAnAngle(DimensionReducer.Candidate candidate) =>
        candidate.Type == "angular";

    /// <summary>
    /// Falls back from the printed text to the dimension id, then the full name, then an empty
    /// string.
    /// </summary>
    private static string Printed(DimensionReducer.Candidate candidate) =>
        PrintedGlyphs.Of(PrintedGlyphs.Unformatted(
            candidate.Text ?? candidate.DimensionId ?? candidate.FullName ?? ""));

    private static IEnumerable<Judged> JudgedIn(string viewId, IView view, List<string> warnings)
    {
        // An unreadable outline skips the whole view with one warning, and its dimensions are
        // neither judged nor removed.
        if (!RectGeometry.TryReadViewOutline(view, out var outline, out var why))
        {
            warnings.Add($"{viewId}: its outline could not be read ({why}), so no dimension was checked against what it draws");
            return [];
        }

        // The view outline serves as the box of the part the view draws.
        var part = new SheetBox(outline[0], outline[1], outline[2], outline[3]);
        var annotations = ViewDimensions.AnnotationsOf(view);
        // Index is taken before filtering, so annotations[candidate.Index] maps back to the right
        // annotation. Ordinate dimensions are never judged.
        return annotations
            .Select((annotation, index) => (Annotation: annotation, Index: index))
            .Where(each => IsDisplayDimension(each.Annotation))
            .Select(each => DescribeDimension(each.Annotation, each.Index))
            .Where(candidate => candidate.Type != "ordinate")
            .Select(candidate => new Judged(viewId, annotations[candidate.Index], candidate,
                ClearanceOf(viewId, annotations[candidate.Index], candidate, part, warnings)))
            .ToList();
    }

    private static EndsOffThePart.Clearance? ClearanceOf(
        string viewId,
        IAnnotation annotation,
        DimensionReducer.Candidate candidate,
        SheetBox part,
        List<string> warnings)
    {
        // Lines are read for every dimension, arcs only for circle-measuring types; a failed read
        // leaves the dimension unjudged, with a warning.
        var lines = Read(AnnotationTextBoxReader.ReadDisplayLines(annotation), "lines", viewId, candidate, warnings);
        if (lines == null || ArcsOf(viewId, annotation, candidate, warnings) is not { } arcs)
        {
            return null;
        }

        var arrowheads = AnnotationTextBoxReader.Arrowheads(annotation);
        // Null means the drawn parts give no point where the dimension meets the view.
        var clearance = EndsOffThePart.Of(
            new EndsOffThePart.Drawn(candidate.Type, arrowheads, lines, arcs), part);
        if (clearance != null)
        {
            return clearance;
        }

        warnings.Add(NotChecked(viewId, candidate,
            $"its {arrowheads.Count} arrowhead(s) and {lines.Count} line(s) show no point where it meets the view"));
        return null;
    }

    private static List<DisplayArc>? ArcsOf(
        string viewId, IAnnotation annotation, DimensionReducer.Candidate candidate, List<string> warnings)
    {
        // Non-circle types get an empty arc list so the clearance check still runs.
        if (!EndsOffThePart.MeasuresACircle(candidate.Type))
        {
            return [];
        }

        return Read(AnnotationTextBoxReader.ReadDisplayArcs(annotation), "arcs", viewId, candidate, warnings);
    }

    private static T? Read<T>(
        ComRead<T> read, string what, string viewId, DimensionReducer.Candidate candidate, List<string> warnings)
        where T : class
    {
        // Returns the value or warns with the read's own diagnostic and returns null.
        if (read.Value is { } value)
        {
            return value;
        }

        warnings.Add(NotChecked(viewId, candidate, $"its {what} could not be read ({read.Diagnostic})"));
        return null;
    }

    private static string NotChecked(string viewId, DimensionReducer.Candidate candidate, string because) =>
        $"{viewId}: dimension {Printed(candidate)} — {because}, so it was not checked against what the view draws";

    /// <summary>
    /// Sets every dimension's arrow side and runs SolidWorks' own dimension
    /// auto-arrange over the view's dimensions.
    /// </summary>
    internal static void PolishPlacement(
        IModelDoc2 doc, List<IAnnotation> annotations, string viewId, List<string> warnings)
    {
        // Annotations that are not dimensions are neither touched nor selected.
        var dimensions = annotations.Where(IsDisplayDimension).ToList();
        if (dimensions.Count == 0)
        {
            return;
        }

        foreach (var annotation in dimensions)
        {
            try
            {
                if (annotation.GetSpecificAnnotation() is IDisplayDimension display)
                {
                    // A dimension whose arrow side cannot be set is left as it was; the others are
                    // still set.
                    display.ArrowSide = 2;
                }
            }
            catch
            {
            }
        }

        try
        {
            doc.ClearSelection2(true);
            // All dimensions are selected together with append. Auto-arrange runs only when at
            // least one selection succeeded, and a failure just keeps the default placement.
            bool anySelected = false;
            foreach (var annotation in dimensions)
            {
                try { anySelected |= annotation.Select3(true, null); }
                catch { }
            }

            if (anySelected && !doc.Extension.AlignDimensions(0, AutoArrangeSpacingMetres))
            {
                warnings.Add($"{viewId}: auto-arrange of imported dimensions reported failure — default placement kept");
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"{viewId}: dimension auto-arrange failed ({ex.Message}) — default placement kept");
        }
        finally
        {
            // The selection is cleared whether auto-arrange succeeded or threw.
            try { doc.ClearSelection2(true); } catch { }
        }
    }

    internal static void Seat(
        IModelDoc2 doc,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        string viewId,
        IView view,
        List<IAnnotation> annotations,
        IEnumerable<double[]> alsoClear,
        double sheetW, double sheetH,
        double? borderMarginMetres,
        List<string> warnings)
    {
        // Auto-arrange runs first and lane spacing then works from the positions it produced.
        PolishPlacement(doc, annotations, viewId, warnings);
        var otherViews = OtherViewOutlines(viewsByPlannedId, viewId);
        // Other view outlines act both as keep-outs (with the extra boxes) and as the list that
        // cramped texts must not land on. A missing border margin defaults to the sheet-edge
        // margin.
        ApplyLaneSpacing(doc, view, annotations, viewId, warnings, sheetW, sheetH,
            borderMarginMetres ?? AnnotationLaneSolver.SheetEdgeMarginMetres,
            otherViews.Concat(alsoClear).ToList(), otherViews);
    }

    private static List<double[]> OtherViewOutlines(
        IReadOnlyDictionary<string, IView> viewsByPlannedId, string exceptId)
    {
        var outlines = new List<double[]>();
        foreach (var (id, view) in viewsByPlannedId)
        {
            // The view's own id is excluded case-insensitively, so ids differing only by case
            // count as the same view.
            if (string.Equals(id, exceptId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                if (view.GetOutline() is double[] { Length: >= 4 } outline)
                {
                    outlines.Add([outline[0], outline[1], outline[2], outline[3]]);
                }
            }
            catch
            {
            }
        }
        return outlines;
    }

    /// <summary>
    /// Envelope dimensions always take rank 2 whatever their type; types 4, 5, 6 and 10 take rank 0
    /// and the rest rank 1. For example, type 7 gives 1.
    /// </summary>
    public static int LaneRankFor(int dimensionType, bool isEnvelope)
    {
        if (isEnvelope)
        {
            return 2;
        }

        return dimensionType switch
        {
            4 or 5 or 6 or 10 => 0,
            _ => 1,
        };
    }

    internal static int LaneRankOf(IAnnotation annotation)
    {
        try
        {
            // Non-dimension annotations and unreadable ones both take the middle rank 1.
            if (annotation.GetSpecificAnnotation() is not IDisplayDimension display)
            {
                return 1;
            }

            string fullName = display.IGetDimension()?.FullName ?? "";
            // Envelope is decided from the dimension's full name alone: the prefix, and the view
            // marker appearing after the first character.
            bool isEnvelope = fullName.StartsWith("RD", StringComparison.OrdinalIgnoreCase)
                && fullName.IndexOf("@Drawing View", StringComparison.OrdinalIgnoreCase) > 0;
            return LaneRankFor(display.Type2, isEnvelope);
        }
        catch
        {
            return 1;
        }
    }

    internal static AnnotationLaneSolver.Item LaneItem(
        string id, IAnnotation annotation, double[] position, IDisplayDimension? display = null)
    {
        // The text box is built at the given position, so a stale position gives a stale box.
        var box = AnnotationTextBoxReader.SheetMetreBox(annotation, position, display);
        return new AnnotationLaneSolver.Item
        {
            Id = id,
            Position = [position[0], position[1]],
            TextBox = box,
            Anchor = PlacementAnchor(annotation),
            NeedsRelocation = AnnotationTextBoxReader.TextIsCrammedBetweenArrowheads(
                box, AnnotationTextBoxReader.Arrowheads(annotation), 0.002),
            LaneRank = LaneRankOf(annotation),
            Span = AnnotationTextBoxReader.SpanOf(annotation),
        };
    }

    internal static double[]? PlacementAnchor(IAnnotation annotation)
    {
        try
        {
            // Only dimensions get a feature anchor; other annotations and read failures return
            // null.
            return annotation.GetSpecificAnnotation() is IDisplayDimension
                ? AnnotationTextBoxReader.FeatureAnchor(annotation)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only dimensions with a readable position and box contribute, so the result can be shorter
    /// than the input.
    /// </summary>
    internal static List<double[]> TextBoxesOf(IEnumerable<IAnnotation> annotations) =>
        ReadPlacedTexts(annotations.Where(IsDisplayDimension)).Select(text => text.Box).ToList();

    /// <summary>
    /// Lane-spaces one view's dimensions along its edges in up to three passes, then
    /// sweeps floating texts back beside their features, pulls cramped texts outside
    /// their extension lines, settles the texts that still collide, and reports what
    /// is left overlapping, off the sheet or over a view.
    /// </summary>
    internal static void ApplyLaneSpacing(
        IModelDoc2 drawingModelDoc,
        IView view,
        List<IAnnotation> annotations,
        string viewId,
        List<string> warnings,
        double sheetW, double sheetH,
        double borderMarginMetres,
        IReadOnlyList<double[]> keepOuts,
        IReadOnlyList<double[]> otherViews)
    {
        try
        {
            // Without an outline nothing on the view is moved or checked; the warning says so.
            if (view.GetOutline() is not double[] { Length: >= 4 } raw)
            {
                warnings.Add($"{viewId}: its outline could not be read, so none of its dimensions were lane-spaced or "
                    + "checked — any that SolidWorks left overlapping or off the sheet are still there");
                return;
            }

            double[] outline = [raw[0], raw[1], raw[2], raw[3]];
            var dims = annotations.Where(IsDisplayDimension).ToList();
            if (dims.Count == 0)
            {
                return;
            }

            // Barriers start as the caller's keep-outs with at least four values, plus the view's
            // own outline, so texts are kept off the view.
            var barriers = new List<double[]>(keepOuts.Where(k => k != null && k.Length >= 4)) { outline };
            // Paper inset by the border margin. It stays null when either sheet size is zero,
            // which disables the drawable-area checks.
            double[]? drawable = sheetW > 0 && sheetH > 0
                ? RectGeometry.Inset(RectGeometry.Paper(sheetW, sheetH), borderMarginMetres)
                : null;

            // Stranded texts are pulled back first, so the lane solver starts from positions next
            // to the spans they measure.
            int pulled = PullStrandedTextsOntoTheirDimensionLine(dims);
            if (pulled > 0)
            {
                warnings.Add($"{viewId}: {pulled} dimension text(s) were sitting clear of the span they measure "
                    + "and were pulled back onto their own dimension line — SolidWorks stacks a short dimension in "
                    + "the same row as a long one and centres both, which strands the short one");
            }

            // The seats and the guard are built from positions before any lane move. Seats later
            // counts moved and stuck texts against those starting positions.
            var seats = DimensionSeats.Of(dims);
            var guard = DimensionSeatGuard.Of(dims, outline, otherViews, drawable);
            // This first pass returns a count that is not reported; a second call after spacing
            // warns about what it moves.
            MoveCrampedTextsOutside(dims, sheetW, sheetH, otherViews);

            var overCapacity = new List<string>();
            int residualHits = 0;
            var moved = new HashSet<IAnnotation>(ReferenceEqualityComparer.Instance);
            var spaced = new List<IAnnotation>();
            foreach (var dim in dims)
            {
                // Dimensions without a readable position are neither spaced nor made into
                // barriers.
                if (dim.GetPosition() is not double[] { Length: >= 2 } position)
                {
                    continue;
                }

                // A leadered callout keeps its seat; its text box becomes a barrier.
                if (!IsLeaderedCallout(dim))
                {
                    spaced.Add(dim);
                    continue;
                }

                var box = AnnotationTextBoxReader.SheetMetreBox(dim, position, null);
                if (box is { Length: >= 4 })
                {
                    barriers.Add(box);
                }
            }

            // Counted on the dimensions the lanes will move; arrowhead-less ones can still be
            // spaced, but their leaders are not checked.
            int withoutArrowheads = spaced.Count(dim => AnnotationTextBoxReader.Arrowheads(dim).Count == 0);
            if (withoutArrowheads > 0)
            {
                warnings.Add($"{viewId}: {withoutArrowheads} of {spaced.Count} dimension(s) report no arrowheads at "
                    + "placement time, so nothing can tell where their text sits relative to what it measures — "
                    + "their leaders and cramping go unchecked");
            }

            // At most three solver passes. Each pass rebuilds items from current positions, and
            // the loop stops early once the solver proposes no moves.
            for (int pass = 0; pass < 3; pass++)
            {
                var byId = new Dictionary<string, IAnnotation>();
                var items = new List<AnnotationLaneSolver.Item>();
                for (int index = 0; index < spaced.Count; index++)
                {
                    if (spaced[index].GetPosition() is not double[] { Length: >= 2 } position)
                    {
                        continue;
                    }

                    // Ids are rebuilt each pass from the spaced list's order, so an id is only
                    // valid inside its own pass.
                    string id = $"dim-{index}";
                    byId[id] = spaced[index];
                    items.Add(LaneItem(id, spaced[index], position));
                }

                // No positioned items leaves the whole method, skipping the later sweeps and
                // reports.
                if (items.Count == 0)
                {
                    return;
                }

                var solution = AnnotationLaneSolver.Solve(outline, items, sheetW, sheetH, borderMarginMetres, barriers);
                // Over-capacity sides and residual hits come from the last pass only.
                overCapacity = solution.OverCapacitySides.ToList();
                residualHits = solution.ResidualKeepOutHits;
                if (solution.Moves.Count == 0)
                {
                    break;
                }

                var itemsById = items.ToDictionary(item => item.Id);
                foreach (var move in solution.Moves)
                {
                    if (!byId.TryGetValue(move.Id, out var dim))
                    {
                        continue;
                    }

                    var item = itemsById[move.Id];
                    var box = item.TextBox;
                    // Each move is checked as a translated text box; a move the guard refuses is
                    // skipped silently and the text stays put.
                    if (box is { Length: >= 4 }
                        && !guard.Allows(dim, RectGeometry.Translate(box,
                            move.NewPosition[0] - item.Position[0], move.NewPosition[1] - item.Position[1])))
                    {
                        continue;
                    }

                    // A text is marked as asked to move before SetPosition2 runs, so a failed set
                    // still counts as asked.
                    moved.Add(dim);
                    try { dim.SetPosition2(move.NewPosition[0], move.NewPosition[1], 0); }
                    catch { }
                }
            }

            int laneSpaced = seats.Moved();
            if (laneSpaced > 0)
            {
                warnings.Add($"{viewId}: lane-spaced {laneSpaced} of {seats.Count} dimension(s) along the view edges "
                    + "(overlap/leader-length repair)");
            }

            // Of the texts asked to move, those still at their starting seat are counted as stuck.
            int stuck = seats.Kept(moved);
            if (stuck > 0)
            {
                warnings.Add($"{viewId}: {stuck} dimension text(s) did not move when SetPosition2 asked them to, so they keep "
                    + "the seat SolidWorks gave them and any overlap or long leader on them is still there");
            }

            foreach (var side in overCapacity)
            {
                warnings.Add($"{viewId}: the {side} edge cannot hold its dimensions without overlap at this view size — "
                    + "delete a redundant dimension, move one to another view, or enlarge the view");
            }

            if (residualHits > 0)
            {
                warnings.Add($"{viewId}: {residualHits} dimension text(s) had no clear seat inside the view's annotation "
                    + "band — the lanes stop at the band rather than march across the sheet, so these still sit on "
                    + "something; move the view further from its neighbour or drop a dimension");
            }

            // Floating texts are swept after lane spacing with the same barriers and guard.
            SweepFloatingTexts(dims, outline, barriers, guard, viewId, warnings);

            // Runs again because lane seats can land a text between a short dimension's
            // arrowheads.
            int pulledOutside = MoveCrampedTextsOutside(dims, sheetW, sheetH, otherViews);
            if (pulledOutside > 0)
            {
                warnings.Add($"{viewId}: {pulledOutside} dimension text(s) were pulled back outside their own "
                    + "extension lines after spacing — a lane seats text near the feature it measures and does not "
                    + "know that a short dimension's arrowheads close around it");
            }

            // Section lines already on the sheet are passed in as fixed lines that texts must not
            // cross.
            SettleCollidingTexts(dims, outline, barriers, SectionLineReadback.OnTheSheet(view), drawable, guard,
                viewId, warnings);

            // The guard reports any moves it held back across all the steps above.
            if (guard.HeldReport(viewId) is { } held)
            {
                warnings.Add(held);
            }

            // The final check reads the boxes again, after every move, and reports what still
            // clashes.
            ReportResidualPlacement(dims, outline, barriers, viewId, warnings, sheetW, sheetH);
        }
        catch (Exception ex)
        {
            warnings.Add($"{viewId}: lane spacing skipped ({ex.Message}) — auto-arrange placement kept");
        }
    }

    /// <summary>
    /// Exactly one arrowhead marks a leadered callout; zero or two or more arrowheads count as
    /// spaced dimensions.
    /// </summary>
    internal static bool IsLeaderedCallout(IAnnotation annotation) =>
        AnnotationTextBoxReader.Arrowheads(annotation).Count == 1;

    internal static int PullStrandedTextsOntoTheirDimensionLine(IEnumerable<IAnnotation> annotations)
    {
        int pulled = 0;
        foreach (var annotation in annotations.Where(IsDisplayDimension))
        {
            object? raw;
            try { raw = annotation.GetPosition(); }
            catch { continue; }

            if (raw is not double[] { Length: >= 2 } position)
            {
                continue;
            }

            var arrowheads = AnnotationTextBoxReader.Arrowheads(annotation);
            // The on-line seat is tried first and the near-arrowhead seat only when it gives none.
            // Both are bounded by the maximum leader length, and null means the text is not
            // stranded or no seat fits.
            var seat = AnnotationTextBoxReader.OnDimensionLinePosition(position, arrowheads,
                           DrawingLayoutConstants.MaxLeaderMetres)
                       ?? AnnotationTextBoxReader.NearItsArrowheadPosition(position, arrowheads,
                           AnnotationTextBoxReader.SheetMetreBox(annotation, position, null),
                           DrawingLayoutConstants.MaxLeaderMetres);
            if (seat == null)
            {
                continue;
            }

            try
            {
                // Counted only when SetPosition2 reports success.
                if (annotation.SetPosition2(seat[0], seat[1], 0))
                {
                    pulled++;
                }
            }
            catch
            {
            }
        }
        return pulled;
    }

    internal static int MoveCrampedTextsOutside(
        IEnumerable<IAnnotation> annotations,
        double sheetWidth, double sheetHeight,
        IReadOnlyList<double[]> otherViews)
    {
        int moved = 0;
        foreach (var annotation in annotations.Where(IsDisplayDimension))
        {
            object? raw;
            try { raw = annotation.GetPosition(); }
            catch { continue; }

            if (raw is not double[] { Length: >= 2 } position)
            {
                continue;
            }

            var box = AnnotationTextBoxReader.SheetMetreBox(annotation, position, null);
            if (box is not { Length: >= 4 })
            {
                continue;
            }

            var span = AnnotationTextBoxReader.SpanOf(annotation);
            // Unknown sheet sizes become unbounded. Candidate seats reach 0.003 plus the span's
            // outside reach. A seat is dropped when the moved box is struck by its own span or
            // lands on another view; the first seat left is used.
            double[]? outside = AnnotationTextBoxReader.OutsideArrowPositions(
                    box,
                    AnnotationTextBoxReader.Arrowheads(annotation),
                    position,
                    sheetWidth > 0 ? sheetWidth : double.MaxValue,
                    sheetHeight > 0 ? sheetHeight : double.MaxValue,
                    0.003 + (span?.OutsideArrowheadReach ?? 0))
                .Select(side => (Seat: side, Box: RectGeometry.Translate(box, side[0] - position[0], side[1] - position[1])))
                .Where(side => span?.StrikesItsText(side.Box) != true)
                .Where(side => !AnnotationSeatRules.LandsOnAnotherView(box, side.Box, otherViews))
                .FirstOrDefault().Seat;
            // The default tuple's null seat means no candidate survived, and the text stays where
            // it is.
            if (outside == null)
            {
                continue;
            }

            try
            {
                if (annotation.SetPosition2(outside[0], outside[1], 0))
                {
                    moved++;
                }
            }
            catch
            {
            }
        }
        return moved;
    }

    private static List<PlacedText> ReadPlacedTexts(IEnumerable<IAnnotation> dims)
    {
        var texts = new List<PlacedText>();
        foreach (var annotation in dims)
        {
            object? raw;
            try { raw = annotation.GetPosition(); }
            catch { continue; }

            if (raw is not double[] { Length: >= 2 } position)
            {
                continue;
            }

            // Texts without a readable position or box are left out, which SettleCollidingTexts
            // counts as unreadable.
            var box = AnnotationTextBoxReader.SheetMetreBox(annotation, position, null);
            if (box is not { Length: >= 4 })
            {
                continue;
            }

            texts.Add(new PlacedText(annotation, [position[0], position[1]], box,
                AnnotationTextBoxReader.DisplayLines(annotation), AnnotationTextBoxReader.SpanOf(annotation)));
        }
        return texts;
    }

    /// <summary>
    /// Moves every text that still crowds something — off the drawable area, struck by
    /// its own span, crossed by a line, on a barrier or on another text — onto the
    /// nearest free slot in the view's annotation band.
    /// </summary>
    internal static void SettleCollidingTexts(
        List<IAnnotation> dims,
        double[] outline,
        IReadOnlyList<double[]> barriers,
        IReadOnlyList<DisplayLine> fixedLines,
        double[]? drawable,
        DimensionSeatGuard guard,
        string viewId,
        List<string> warnings)
    {
        // Any shortfall between dimensions and texts read is reported, because those texts cannot
        // be checked.
        var texts = ReadPlacedTexts(dims);
        if (texts.Count < dims.Count)
        {
            warnings.Add($"{viewId}: {dims.Count - texts.Count} dimension(s) report no readable text box, so nothing "
                + "could check where they print — verify them in SolidWorks before release");
        }

        if (texts.Count == 0)
        {
            return;
        }

        // Barriers with fewer than four values, or null, are dropped before any overlap test.
        var occupied = new List<double[]>(barriers.Where(b => b != null && b.Length >= 4));
        var crowding = new List<PlacedText>();
        var settled = new List<double[]>();
        for (int index = 0; index < texts.Count; index++)
        {
            // Every text is tested against its original neighbours, crowders included, and sorted
            // into crowding or settled.
            if (Crowds(texts, index, occupied, LinesCrossing(texts, index, fixedLines), drawable))
            {
                crowding.Add(texts[index]);
            }
            else
            {
                settled.Add(texts[index].Box);
            }
        }

        if (crowding.Count == 0)
        {
            return;
        }

        // Settled texts hold their ground, so the crowders must find slots around them.
        occupied.AddRange(settled);
        // Pitches are the largest box height or width plus 0.003. For example, a tallest box of
        // 0.0035 gives a row pitch of 0.0065.
        double rowPitch = 0.003 + texts.Max(placed => RectGeometry.Height(placed.Box));
        double columnPitch = 0.003 + texts.Max(placed => RectGeometry.Width(placed.Box));
        int laddered = 0, unmoved = 0;
        // Lower lane rank goes first, so envelope dimensions (rank 2) pick their slots last.
        foreach (var text in crowding.OrderBy(placed => LaneRankOf(placed.Annotation)))
        {
            var arrowheads = AnnotationTextBoxReader.Arrowheads(text.Annotation);
            // The anchor is the arrowheads' anchor, or the box centre when the arrowheads give
            // none. The count argument is at least three and grows with the number of texts. The
            // guard filters each candidate slot.
            double[]? free = AnnotationBandSlots.NearestFree(
                outline, text.Box, rowPitch, columnPitch, Math.Max(3, texts.Count),
                AnnotationTextBoxReader.AnchorOf(arrowheads) ?? RectGeometry.Centre(text.Box),
                drawable, occupied, LinesCrossing(texts, texts.IndexOf(text), fixedLines), text.Span,
                candidate => guard.Permits(text.Annotation, candidate));
            // No slot, or a slot the guard refuses, leaves the text where it is and tells the
            // guard it stayed.
            if (free == null || !guard.Allows(text.Annotation, free))
            {
                guard.ReportedUnmoved(text.Annotation);
                unmoved++;
                continue;
            }

            bool set = false;
            try
            {
                // The annotation position is shifted by the offset between the free slot's centre
                // and the box centre, because position and box centre need not coincide.
                set = text.Annotation.SetPosition2(
                    text.Position[0] + RectGeometry.CentreX(free) - RectGeometry.CentreX(text.Box),
                    text.Position[1] + RectGeometry.CentreY(free) - RectGeometry.CentreY(text.Box),
                    0);
            }
            catch
            {
            }

            if (!set)
            {
                unmoved++;
                continue;
            }

            // A seated slot becomes occupied, so later crowders avoid it.
            occupied.Add(free);
            laddered++;
        }

        if (laddered > 0)
        {
            warnings.Add($"{viewId}: laddered {laddered} dimension(s) onto a clear lane beside the view — they were "
                + "printing over the geometry, over another annotation or its lines, across their own extension line, "
                + "or outside the sheet border");
        }

        if (unmoved > 0)
        {
            warnings.Add($"{viewId}: {unmoved} dimension(s) have no clear lane at this view size and still print "
                + "over the view, another annotation or their own extension line — enlarge the view or move a "
                + "dimension to another view");
        }
    }

    /// <summary>
    /// Lines of every other text plus the fixed section lines; a text's own lines are excluded so
    /// it is never judged crossed by itself.
    /// </summary>
    private static List<DisplayLine> LinesCrossing(
        List<PlacedText> texts, int index, IReadOnlyList<DisplayLine> fixedLines) =>
        texts.Where((_, other) => other != index)
            .SelectMany(other => other.Lines)
            .Concat(fixedLines)
            .ToList();

    private static bool Crowds(
        List<PlacedText> texts,
        int index,
        IReadOnlyList<double[]> barriers,
        IReadOnlyList<DisplayLine> lines,
        double[]? drawable)
    {
        // Checks run in order and stop at the first hit: outside the drawable area, struck by its
        // own span, crossed by a line, on a barrier, on another text.
        double[] box = texts[index].Box;
        if (drawable is { Length: >= 4 } && !RectGeometry.Contains(drawable, box))
        {
            return true;
        }

        if (texts[index].Span?.StrikesItsText(box) ?? false)
        {
            return true;
        }

        if (LinesThroughText.Cross(box, lines))
        {
            return true;
        }

        foreach (var barrier in barriers)
        {
            if (RectGeometry.Intersect(box, barrier))
            {
                return true;
            }
        }

        for (int other = 0; other < texts.Count; other++)
        {
            if (other != index && RectGeometry.Intersect(box, texts[other].Box))
            {
                return true;
            }
        }

        return false;
    }

    private static void SweepFloatingTexts(
        List<IAnnotation> dims,
        double[] outline,
        IReadOnlyList<double[]> keepOuts,
        DimensionSeatGuard guard,
        string viewId,
        List<string> warnings)
    {
        var texts = ReadPlacedTexts(dims);
        if (texts.Count == 0)
        {
            return;
        }

        var byId = new Dictionary<string, PlacedText>();
        var items = new List<FloatingAnnotationSweep.Item>();
        for (int index = 0; index < texts.Count; index++)
        {
            string id = $"dim-{index}";
            byId[id] = texts[index];
            var arrowheads = AnnotationTextBoxReader.Arrowheads(texts[index].Annotation);
            items.Add(new FloatingAnnotationSweep.Item
            {
                Id = id,
                Position = texts[index].Position,
                TextBox = texts[index].Box,
                Anchor = AnnotationTextBoxReader.AnchorOf(arrowheads),
                FeatureOrigins = ExtensionLines.FeatureOrigins(arrowheads, texts[index].Lines),
                Span = texts[index].Span,
            });
        }

        // The band depth is derived from the largest width or height among all the texts.
        double largest = texts.Max(placed =>
            Math.Max(RectGeometry.Width(placed.Box), RectGeometry.Height(placed.Box)));
        var verdicts = FloatingAnnotationSweep.Sweep(outline, items, AnnotationLaneSolver.BandDepthMetres(largest),
            keepOuts, null, (item, seat) => guard.Permits(byId[item.Id].Annotation, seat));
        if (verdicts.Count == 0)
        {
            return;
        }

        int pulled = 0, left = 0;
        foreach (var verdict in verdicts)
        {
            if (!byId.TryGetValue(verdict.Id, out var text))
            {
                continue;
            }

            // A verdict without a new position means no free lane; the text stays where it is and
            // the guard is told.
            if (verdict.NewPosition is not { Length: >= 2 } newPosition)
            {
                guard.ReportedUnmoved(text.Annotation);
                left++;
                continue;
            }

            var box = RectGeometry.Translate(text.Box,
                newPosition[0] - text.Position[0], newPosition[1] - text.Position[1]);
            // A move refused by the guard is skipped without counting it as left.
            if (!guard.Allows(text.Annotation, box))
            {
                continue;
            }

            try
            {
                if (text.Annotation.SetPosition2(newPosition[0], newPosition[1], 0))
                {
                    pulled++;
                }
            }
            catch
            {
            }
        }

        if (pulled > 0)
        {
            warnings.Add($"{viewId}: pulled {pulled} dimension(s) back beside the feature they measure — they were "
                + "printing over empty sheet or on extension lines longer than the view's annotation band reaches");
        }

        if (left > 0)
        {
            warnings.Add($"{viewId}: {left} dimension(s) had no free lane beside the view and were left where they "
                + "are — a dimension states a size the part is made to, so it is never deleted to tidy a sheet. "
                + "Enlarge the view, drop its scale, or move a dimension to another view.");
        }
    }

    private static void ReportResidualPlacement(
        List<IAnnotation> dims,
        double[] outline,
        IReadOnlyList<double[]> keepOuts,
        string viewId,
        List<string> warnings,
        double sheetW, double sheetH)
    {
        // Only texts with readable boxes are checked.
        var boxes = TextBoxesOf(dims);
        // The off-sheet check needs a known sheet size; with zero sizes it is skipped.
        if (sheetW > 0 && sheetH > 0)
        {
            double[] sheet = RectGeometry.Paper(sheetW, sheetH);
            int offSheet = boxes.Count(box => !RectGeometry.Contains(sheet, box));
            if (offSheet > 0)
            {
                warnings.Add($"{viewId}: {offSheet} dimension(s) sit outside the sheet after lane spacing — "
                    + "they will not print, and the released drawing is missing those sizes");
            }
        }

        // Counts overlapping pairs, not texts; three mutually overlapping texts give 3.
        int overlaps = 0;
        for (int first = 0; first < boxes.Count; first++)
        {
            for (int second = first + 1; second < boxes.Count; second++)
            {
                if (RectGeometry.Intersect(boxes[first], boxes[second]))
                {
                    overlaps++;
                }
            }
        }

        if (overlaps > 0)
        {
            warnings.Add($"{viewId}: {overlaps} dimension text pair(s) still overlap after lane spacing — "
                + "the view is too small for this many dimensions");
        }

        // A text counts once even if it hits both the outline and a keep-out.
        int overViews = boxes.Count(box => RectGeometry.Intersect(box, outline)
            || keepOuts.Any(k => k != null && k.Length >= 4 && RectGeometry.Intersect(box, k)));
        if (overViews > 0)
        {
            warnings.Add($"{viewId}: {overViews} dimension text(s) still print over a view after lane spacing");
        }
    }

    /// <summary>
    /// Removes duplicate dimensions within each view, then — in view order — the
    /// dimensions another view already states and the diameters a hole callout on the
    /// sheet already gives. Returns how many dimensions were removed.
    /// </summary>
    public static int SweepDuplicates(
        IModelDoc2 doc,
        IReadOnlyDictionary<string, IView> viewsByPlannedId,
        List<string> warnings,
        IReadOnlySet<string> holeSizesCalledOut,
        IReadOnlyList<string>? viewOrder = null)
    {
        int removed = 0;
        // Listed views that exist come first, in the given order, and unlisted views follow. For
        // example, order [Front, Top] with views {Top, Front, Right} gives Front, Top, Right.
        var order = viewOrder is { Count: > 0 }
            ? viewOrder.Where(viewsByPlannedId.ContainsKey)
                .Concat(viewsByPlannedId.Keys.Where(k => !viewOrder.Contains(k, StringComparer.OrdinalIgnoreCase)))
                .ToList()
            : viewsByPlannedId.Keys.ToList();
        // Maps a cross-view identity to the first view that stated it. It is shared across the
        // loop, so earlier views win.
        var claimedGeometry = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var viewId in order)
        {
            if (!viewsByPlannedId.TryGetValue(viewId, out var view))
            {
                continue;
            }

            try
            {
                var annotations = ViewDimensions.AnnotationsOf(view);
                if (annotations.Count == 0)
                {
                    continue;
                }

                // A single annotation cannot hold a duplicate, so the in-view reduction is
                // skipped.
                if (annotations.Count > 1)
                {
                    removed += ReduceDuplicateDimensions(doc, annotations,
                        new ViewDimensionTarget { ViewId = viewId }, warnings);
                }

                // Views showing the flat blank neither claim identities nor lose dimensions to
                // other views.
                if (!FlatConfigurations.ShowsTheBlank(view))
                {
                    removed += RemoveAlreadyStatedElsewhere(doc, view, viewId, claimedGeometry,
                        holeSizesCalledOut, warnings);
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"{viewId}: the duplicate sweep could not read the view's dimensions ({ex.Message}); "
                    + "its dimensions were left as they are");
            }
        }
        return removed;
    }

    private static int RemoveAlreadyStatedElsewhere(
        IModelDoc2 doc,
        IView view,
        string viewId,
        Dictionary<string, string> claimedGeometry,
        IReadOnlySet<string> holeSizesCalledOut,
        List<string> warnings)
    {
        var annotations = ViewDimensions.AnnotationsOf(view);
        var byIndex = new Dictionary<int, IAnnotation>();
        var plan = new DimensionReducer.ReductionPlan();
        for (int index = 0; index < annotations.Count; index++)
        {
            if (!IsDisplayDimension(annotations[index]))
            {
                continue;
            }

            var candidate = DescribeDimension(annotations[index], index);
            // A diameter that a hole callout already states is removed before any identity is
            // checked, so it never claims one.
            if (SizesAHoleItsCalloutStates(candidate, holeSizesCalledOut))
            {
                byIndex[index] = annotations[index];
                plan.Deletions.Add(new DimensionReducer.Deletion
                {
                    Candidate = candidate,
                    Reason = TheHoleCalloutStatesIt,
                });
                continue;
            }

            // Dimensions with no cross-view identity are neither claimed nor removed.
            string? identity = DimensionReducer.CrossViewIdentity(candidate);
            if (identity == null)
            {
                continue;
            }

            // A later view's dimension with a claimed identity is planned for deletion. The claim
            // is made at planning time, even if the owning view's delete later fails.
            if (claimedGeometry.TryGetValue(identity, out var claimedBy))
            {
                byIndex[index] = annotations[index];
                plan.Deletions.Add(new DimensionReducer.Deletion
                {
                    Candidate = candidate,
                    Reason = $"already stated in '{claimedBy}'",
                });
            }
            else
            {
                claimedGeometry[identity] = viewId;
            }
        }

        return ApplyDeletions(doc, annotations, new ViewDimensionTarget { ViewId = viewId }, warnings, plan, byIndex);
    }

    /// <summary>
    /// A plain diameter dimension, not a callout, whose full name is in the called-out set.
    /// </summary>
    private static bool SizesAHoleItsCalloutStates(
        DimensionReducer.Candidate candidate, IReadOnlySet<string> holeSizesCalledOut) =>
        !candidate.IsHoleCallout
        && candidate.Type == "diameter"
        && candidate.FullName is { } fullName
        && holeSizesCalledOut.Contains(fullName);

    private static int ReduceDuplicateDimensions(
        IModelDoc2 doc, List<IAnnotation> annotations, ViewDimensionTarget target, List<string> warnings)
    {
        var byIndex = new Dictionary<int, IAnnotation>();
        var candidates = new List<DimensionReducer.Candidate>();
        for (int index = 0; index < annotations.Count; index++)
        {
            if (IsDisplayDimension(annotations[index]))
            {
                byIndex[index] = annotations[index];
                candidates.Add(DescribeDimension(annotations[index], index));
            }
        }

        // With fewer than two dimensions there is nothing to deduplicate.
        if (candidates.Count < 2)
        {
            return 0;
        }

        var plan = DimensionReducer.ReduceDuplicates(candidates);
        return ApplyDeletions(doc, annotations, target, warnings, plan, byIndex);
    }

    private static int ReduceSemantically(
        IModelDoc2 doc,
        IView view,
        List<IAnnotation> annotations,
        ViewDimensionTarget target,
        DimensionImportPlan dimensionPlan,
        List<string> warnings,
        int maxDims)
    {
        // The model-to-sheet transform feeds ShowsTheAngle for angular candidates.
        var modelToSheet = Toolbox.ViewRegions.ModelToSheet(view).Value;
        var byIndex = new Dictionary<int, IAnnotation>();
        var candidates = new List<DimensionReducer.Candidate>();
        for (int index = 0; index < annotations.Count; index++)
        {
            var annotation = annotations[index];
            if (IsDisplayDimension(annotation))
            {
                byIndex[index] = annotation;
                candidates.Add(DescribeDimension(annotation, index, modelToSheet));
            }
        }

        // Budget, observed types, plan sizes, emphasis and omissions, and whether the view shows
        // the blank all shape the plan; its warnings are prefixed with the view id.
        var plan = DimensionReducer.Reduce(candidates, maxDims, target.ObservedTypes,
            dimensionPlan.ModelExtentsDocUnits, dimensionPlan.HoleDiametersDocUnits,
            dimensionPlan.EmphasisedFeatures, dimensionPlan.OmittedFeatures,
            FlatConfigurations.ShowsTheBlank(view));
        foreach (var warning in plan.Warnings)
        {
            warnings.Add($"{target.ViewId}: {warning}");
        }

        return ApplyDeletions(doc, annotations, target, warnings, plan, byIndex);
    }

    /// <summary>
    /// Selects every planned deletion and removes them in one batched delete. Returns
    /// how many dimensions were removed; the removed ones leave <paramref name="annotations"/>.
    /// </summary>
    private static int ApplyDeletions(
        IModelDoc2 doc,
        List<IAnnotation> annotations,
        ViewDimensionTarget target,
        List<string> warnings,
        DimensionReducer.ReductionPlan plan,
        Dictionary<int, IAnnotation> byIndex)
    {
        // An empty plan touches nothing, not even the selection.
        if (plan.Deletions.Count == 0)
        {
            return 0;
        }

        var selected = new List<(IAnnotation Annotation, DimensionReducer.Deletion Deletion)>();
        int unselectable = 0;
        try
        {
            doc.ClearSelection2(true);
            foreach (var deletion in plan.Deletions)
            {
                // A deletion whose index is not in byIndex is skipped without counting as
                // unselectable.
                if (!byIndex.TryGetValue(deletion.Candidate.Index, out var annotation))
                {
                    continue;
                }

                try
                {
                    // Every planned annotation is added to one growing selection, so a single
                    // delete removes them together.
                    if (annotation.Select3(true, null))
                    {
                        selected.Add((annotation, deletion));
                    }
                    else
                    {
                        unselectable++;
                    }
                }
                catch
                {
                    unselectable++;
                }
            }

            if (selected.Count == 0)
            {
                if (unselectable > 0)
                {
                    warnings.Add($"{target.ViewId}: {unselectable} planned semantic reduction(s) could not be selected and were kept");
                }
                return 0;
            }

            // If the batched delete fails, nothing is removed from the list and the count is zero.
            if (!doc.Extension.DeleteSelection2(2))
            {
                warnings.Add($"{target.ViewId}: semantic reduction selected {selected.Count} dimension(s), but the batched deletion failed");
                return 0;
            }

            // Only after a successful delete do the removed annotations leave the caller's list,
            // which is how callers tell what went.
            foreach (var (annotation, _) in selected)
            {
                annotations.Remove(annotation);
            }

            warnings.Add($"{target.ViewId}: removed {selected.Count} dimension(s) in one semantic reduction "
                + $"({SummarizeReductionReasons(selected.Select(item => item.Deletion))})");
            if (unselectable > 0)
            {
                warnings.Add($"{target.ViewId}: {unselectable} planned semantic reduction(s) could not be selected and were kept");
            }
            return selected.Count;
        }
        catch (Exception ex)
        {
            warnings.Add($"{target.ViewId}: batched semantic reduction failed ({ex.Message}); selected dimensions were kept");
            return 0;
        }
        finally
        {
            try { doc.ClearSelection2(true); } catch { }
        }
    }

    /// <summary>
    /// Reasons are grouped by category and sorted ordinally. For example, "duplicate …", "duplicate
    /// …" and "… over the view budget" give "1 budget, 2 duplicate".
    /// </summary>
    internal static string SummarizeReductionReasons(IEnumerable<DimensionReducer.Deletion> deletions) =>
        string.Join(", ", deletions
            .GroupBy(deletion => ReductionReasonCategory(deletion.Reason))
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => $"{group.Count()} {group.Key}"));

    /// <summary>
    /// Checks run in order, so a reason starting with "duplicate" is filed as duplicate even if it
    /// also mentions "off-standard". Anything unmatched is "semantic".
    /// </summary>
    private static string ReductionReasonCategory(string reason)
    {
        if (reason.StartsWith("duplicate", StringComparison.OrdinalIgnoreCase))
        {
            return "duplicate";
        }
        if (reason.StartsWith("covered by", StringComparison.OrdinalIgnoreCase))
        {
            return "grouped-callout";
        }
        if (reason.IndexOf("off-standard", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "off-standard";
        }
        if (reason.IndexOf("over the view budget", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "budget";
        }
        if (reason.IndexOf("bounding diagonal", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "beyond-envelope";
        }
        if (reason.StartsWith(OffThePartReason, StringComparison.OrdinalIgnoreCase))
        {
            return "off-the-part";
        }
        if (reason.StartsWith(ForeignUnitReason, StringComparison.OrdinalIgnoreCase))
        {
            return "another unit";
        }
        return "semantic";
    }

    private static DimensionReducer.Candidate DescribeDimension(
        IAnnotation annotation, int index, double[]? modelToSheet = null)
    {
        string? dimensionId = null;
        string? fullName = null;
        string? type = null;
        string? text = null;
        double? value = null;
        double? systemValueMm = null;
        bool isHoleCallout = false;
        // Each read is guarded separately, so one failed property leaves the others filled.
        try { dimensionId = annotation.GetName(); } catch { }

        try
        {
            if (annotation.GetSpecificAnnotation() is IDisplayDimension display)
            {
                // Text falls back from the display text call to the joined format tokens, then to
                // the annotation's display text.
                try { text = NullIfBlank(display.GetText(0)); } catch { }
                text ??= EvaluatedText(display);
                text ??= NullIfBlank(AnnotationTextBoxReader.DisplayText(annotation));
                isHoleCallout = DimensionReducer.StatesAHoleCallout(text);
                try { type = DrawingReadVocabulary.DimensionType(display.Type2); } catch { }
                try
                {
                    if (display.GetDimension2(0) is IDimension dimension)
                    {
                        try { fullName = dimension.FullName; } catch { }
                        try { value = Math.Round(dimension.Value, DimensionValueRoundingDigits); } catch { }
                        // Converted from metres to millimetres and rounded. This call sits outside
                        // its own guard, so if it throws, systemValueMm stays null while the full
                        // name and value already read are kept.
                        systemValueMm = Math.Round(
                            UnitConvert.MetersToMm(dimension.GetSystemValue2("")), DimensionValueRoundingDigits);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        // Attachment uses the system value to key sketch segments, so it must come after that
        // value is read.
        var attachment = AttachmentOf(annotation, systemValueMm);
        return new DimensionReducer.Candidate
        {
            Index = index,
            DimensionId = dimensionId,
            FullName = fullName,
            OwningFeature = DrawingLayoutReader.ParseOwningFeature(fullName),
            Type = type,
            Value = value,
            Text = text,
            SystemValueMm = systemValueMm,
            IsHoleCallout = isHoleCallout,
            AttachmentKey = attachment.Key,
            LocatesASketchLine = attachment.LocatesASketchLine,
            HoleFeature = isHoleCallout ? AttachedHoleWizard(annotation) : null,
            ShowsItsAngle = type == "angular" && value is double degrees
                ? ShowsTheAngle(annotation, degrees, modelToSheet)
                : null,
        };
    }

    /// <summary>
    /// Whether an angular dimension between two straight attachments shows its angle
    /// in this view; null when that cannot be told.
    /// </summary>
    private static bool? ShowsTheAngle(IAnnotation annotation, double degrees, double[]? modelToSheet)
    {
        try
        {
            // Exactly two attached entities are required; anything else cannot be judged.
            if (annotation.GetAttachedEntities3() is not object[] { Length: AngleOperands } entities)
            {
                return null;
            }

            var owner = AttachmentOwner.Of(annotation);
            var attached = entities.Select(entity => AttachedEntityReader.Classify(entity, owner)).ToList();
            // Both attachments must be straight; otherwise the answer is null.
            return attached.All(Straight)
                ? ShownAngle.Shows(degrees, modelToSheet, attached[0].CurveParams, attached[1].CurveParams)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A sketch segment counts as straight when it has curve parameters; any other attachment
    /// counts only when its curve is a line.
    /// </summary>
    private static bool Straight(DdmAttachment attached) =>
        attached.Kind == "sketch_segment"
            ? attached.CurveParams != null
            : attached.Curve == "line";

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? EvaluatedText(IDisplayDimension displayDim)
    {
        try
        {
            // The tokens are joined with single spaces and blank ones are dropped; no tokens
            // yields null.
            displayDim.GetTextFormatItems(0, out _, out object items);
            if (items is not object[] { Length: > 0 } tokens)
            {
                return null;
            }

            return NullIfBlank(string.Join(" ", tokens
                .Select(token => token?.ToString()?.Trim())
                .Where(token => !string.IsNullOrWhiteSpace(token))));
        }
        catch
        {
            return null;
        }
    }

    private static string? AttachedHoleWizard(IAnnotation annotation)
    {
        try
        {
            var owner = AttachmentOwner.Of(annotation);
            // Only called for hole callouts; the attached entities are classified and the
            // hole-wizard feature is taken from them.
            return annotation.GetAttachedEntities3() is object[] entities
                ? DimensionReducer.HoleWizardFeatureOf(
                    entities.Select(entity => AttachedEntityReader.Classify(entity, owner)))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A key naming the geometry a dimension attaches to: each edge by its rounded
    /// curve parameters and each sketch segment by the dimension's value. Empty when
    /// any attachment is neither, or no edge is attached.
    /// </summary>
    private static Attachment AttachmentOf(IAnnotation annotation, double? systemValueMm)
    {
        try
        {
            // No attached entities gives the default attachment, with a null key.
            if (annotation.GetAttachedEntities3() is not object[] { Length: > 0 } entities)
            {
                return default;
            }

            var curves = new List<string>(entities.Length);
            var sketchLines = new List<string>();
            foreach (var entity in entities)
            {
                // A sketch segment is keyed by the dimension's size. Without a system value it
                // falls through to the edge test, which fails and gives the default.
                if (entity is ISketchSegment && systemValueMm is double valueMm)
                {
                    sketchLines.Add(SketchLineAtValue + valueMm.ToString("G", CultureInfo.InvariantCulture));
                    continue;
                }

                // Any attachment that is neither a valued sketch segment nor an edge with curve
                // parameters empties the whole key.
                if (entity is not IEdge edge || edge.GetCurveParams2() is not double[] { Length: > 0 } curveParams)
                {
                    return default;
                }

                curves.Add(string.Join(",", curveParams.Select(v =>
                    Math.Round(v, AttachmentRoundingDigits).ToString("G", CultureInfo.InvariantCulture))));
            }

            // Sketch segments alone give no key; at least one edge is needed.
            if (curves.Count == 0)
            {
                return default;
            }

            // Parts are sorted ordinally, so the same entities give the same key whatever order
            // they were attached in; e.g. "1,0,0|sketch@25".
            var parts = curves.Concat(sketchLines).OrderBy(part => part, StringComparer.Ordinal);
            return new Attachment(string.Join("|", parts), sketchLines.Count > 0);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// One model dimension taken off for printing another unit: its view, printed text and the unit
    /// found.
    /// </summary>
    public sealed record ForeignUnitDimension(string ViewId, string Printed, string Foreign);

    /// <summary>
    /// One removed dimension whose size no kept dimension still states, with the clearance check's
    /// explanation.
    /// </summary>
    public sealed record OffThePart(string ViewId, string Printed, string Why);

    /// <summary>
    /// A judged dimension with its clearance; a null clearance means it could not be checked.
    /// </summary>
    private sealed record Judged(
        string ViewId,
        IAnnotation Annotation,
        DimensionReducer.Candidate Candidate,
        EndsOffThePart.Clearance? Clear)
    {
        /// <summary>
        /// Only a clearance that points at nothing yields an offender.
        /// </summary>
        public Offending? PointingAtNothing =>
            Clear is { PointsAtNothing: true } clear ? new Offending(this, clear) : null;
    }

    /// <summary>
    /// Wraps a judged dimension with its clearance, exposing its view id and explanation for
    /// grouping and messages.
    /// </summary>
    private sealed record Offending(Judged Dimension, EndsOffThePart.Clearance Clear)
    {
        public string ViewId => Dimension.ViewId;

        public string Said => Clear.Said;
    }

    /// <summary>
    /// A dimension text as read at one moment: its position, sheet box, display lines and measured
    /// span.
    /// </summary>
    private readonly record struct PlacedText(
        IAnnotation Annotation,
        double[] Position,
        double[] Box,
        IReadOnlyList<DisplayLine> Lines,
        MeasuredSpan? Span);

    /// <summary>
    /// Key null means no usable attachment; LocatesASketchLine is true when any part came from a
    /// sketch segment.
    /// </summary>
    private readonly record struct Attachment(string? Key, bool LocatesASketchLine);
}
