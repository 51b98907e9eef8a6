/*
 * Builds a backend-neutral DrawingPlan from a company drawing standard and a model summary,
 * optionally shaped by a template, a request, a reference sheet and dating inputs. Plan first
 * settles sheet size, scale, projection and units through ordered fallback chains, with the
 * request and reference ahead of the standard. It then takes one of two paths: it follows a held
 * reference placement, or it builds views itself and fits them through ResolveSheet and
 * SheetSetSolver. After that it assembles the title block, parts list, balloons, revision and
 * carried tables into the plan, then adds dimensions, notes and QA checks in a fixed order.
 * Private helpers reserve table keep-out zones, place revision tables and restate sheets at their
 * scale; the statics at the end forward to other builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;
using Program = Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Qa;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Converts generated model context plus a company drawing standard into a backend-neutral DrawingPlan.
/// </summary>
public sealed class DrawingPlanner
{
    public const string FallbackGridReason = "fallback grid placement (no learned layout)";
    /// <summary>
    /// Marks every keep-out zone built by Zone below, so a table reservation carries a kind
    /// distinct from whatever kinds the declared layout zones use.
    /// </summary>
    public const string TableKeepOutKind = "table";

    /// <summary>
    /// Only standard and model are required; every later argument may be null, and each fallback
    /// chain below then falls through to the next source. A missing today becomes DateTime.Today,
    /// separately at the dates call and at the title-block call.
    /// </summary>
    public DrawingPlan Plan(
        CompanyDrawingStandard standard,
        ModelContextSummary model,
        TemplateResolution? template = null,
        DateTime? today = null,
        DrawingRequest? request = null,
        string? drawnBy = null,
        ReferenceSheet? reference = null,
        IReadOnlyList<string>? chosenDefaultViews = null,
        ReferenceNotesPlan? referenceNotes = null,
        DatingContext? dating = null)
    {
        if (standard is null) throw new ArgumentNullException(nameof(standard));
        if (model is null) throw new ArgumentNullException(nameof(model));

        // The normalized part type picks the standard's policies, and the "assembly" comparison
        // sets isAssembly, which switches most branches below between part and assembly handling.
        var partType = DrawingPartTypes.Normalize(model.PartTypeGuess);
        var policies = standard.PoliciesFor(partType);
        var rule = policies.Rule;
        var isAssembly = partType == "assembly";

        // The learned default arrangement: asked by the reference's views.
        var arranges = DefaultViewArrangement.Applies(standard, reference);
        // The part's own, learned views (DefaultViews).
        var learned = DefaultViews.Drawn(standard, reference, model, request);
        // A template that holds its own sheet: every drawer and every fit after it
        // plans as if no reference layout had been held.
        var templateHoldsItsSheet = template?.HoldsItsOwnSheet == true;
        // The request is replaced twice, and everything below reads the replaced value. When the
        // template holds its own sheet, the second overlay gets a null reference, so the request
        // is not reshaped by the reference's arrangement.
        request = DefaultViews.Honoured(request, arranges, isAssembly);
        request = ReferenceArrangement.Honoured(
            request, templateHoldsItsSheet ? null : reference, isAssembly);
        var requestedBaseViewKind = request?.BaseViewKind;
        var hints = policies.Hints;
        var layout = policies.Layout;
        var dimensionPolicy = policies.Dimensions;
        var fallbackStandardHints = standard.Common.GenerationHints;
        // An assembly with no learned rule passes no view hints, so view building then gets
        // neither the part's hints nor the fallback hints.
        var viewHints = isAssembly && rule is null ? null : hints;

        // ChoosesViews marks the author/request path; it also decides below whether derived views
        // are added automatically and whether an assembly gets the view that draws every part.
        var requestViewsAsk = request?.ChoosesViews == true;
        // Learned views always suppress the flat pattern. Otherwise it is drawn for a sheet_metal
        // part whose model makes one, or when the request chooses views, asks for a flat pattern
        // and the model has one.
        var flatRequested = !learned && ((partType == "sheet_metal" && model.MakesAFlatPattern)
            || (requestViewsAsk && DrawingRequestOverlay.AsksForFlatPattern(request) && model.HasFlatPattern));
        var decisions = DrawingDecisionEngine.Decide(model);
        // `requestViewsAsk` is the author/request path: a requested section still arrives.
        var requiresSectionView = !isAssembly && !learned
            && (requestViewsAsk
                ? DrawingRequestOverlay.AsksForSection(request)
                : (model.HasInternalFeatures || decisions.SectionRecommended)
                && ViewSpecBuilder.SectionPolicyAllows(rule, model.HasInternalFeatures));
        // A standard named by the request wins over the company standard's common value; the
        // normalized text then drives sheet defaults, the arrangement, scale ladders and
        // projection.
        var normalizedStandard = PlanMetaBuilder.NormalizeStandard(
            DrawingRequestOverlay.Standard(request) ?? Drafting.RuleValue.Text(standard.Common.Standard?.Value));

        // The arrangement's own ratios and its keep-out zones (DefaultViewArrangement).
        var arrangement = arranges ? DefaultViewArrangement.For(normalizedStandard) : null;
        var templateFormatSize = TemplateTier.BuiltInSheetSize(
            template?.TemplateSource, template?.TemplatePath);
        // The property pattern never matches a null template. The reference is stripped before the
        // assembly sheet and reference paper read it, so neither sees the dropped format.
        if (template is { KeepsTheReferencesFormat: false }) reference = reference?.WithoutItsFormat();
        // The assembly sheet is read only for an assembly whose template does not hold its own
        // sheet; it supplies paper, scale, projection, BOM and revision table ahead of the
        // reference's own values.
        var assemblySheet = isAssembly && !templateHoldsItsSheet
            ? ReferenceArrangement.AssemblySheet(reference, request) : null;
        var referencePaper = templateHoldsItsSheet ? null
            : assemblySheet?.PaperToken ?? reference?.PaperToken;
        var drawnPortraitOnLandscapeStock = SheetGeometry.TurnedLike(
            DrawingRequestOverlay.SheetSize(request), referencePaper);
        // The first non-null source decides: portrait-on-landscape request, reference paper,
        // template format, part hints, learned layout, then common hints. A null result means
        // nothing chose a size, which later lets the parts list pick a sheet and tells the fit its
        // seed was not chosen.
        var chosenSheetSize = drawnPortraitOnLandscapeStock
            ?? referencePaper
            ?? templateFormatSize
            ?? Supplied.Text(SheetGeometry.Oriented(hints?.SheetSizeClass, hints?.Orientation))
            ?? Supplied.Text(LearnedSheetPolicy.PaperOf(layout))
            ?? Supplied.Text(SheetGeometry.Oriented(fallbackStandardHints?.SheetSizeClass, fallbackStandardHints?.Orientation));
        // Used only when the whole chain above is empty: the default size for the normalized
        // standard.
        var sheetSize = chosenSheetSize ?? SheetGeometry.DefaultSizeTokenFor(normalizedStandard);
        // The requested scale is clamped into the standard's drawable range; any clamp warning is
        // the first candidate for the plan's SheetFitWarning.
        var requestedScale = PlanScaleResolver.ClampToDrawableRange(
            DrawingRequestOverlay.Scale(request), normalizedStandard, out var scaleClampWarning);
        // A requested scale silences the reference's scale entirely; otherwise the assembly
        // sheet's scale is preferred to the reference's, and PlanScaleResolver supplies the last
        // fallback.
        var referenceScale = requestedScale.HasValue ? null : assemblySheet?.Scale ?? reference?.Scale;
        var scale = requestedScale
            ?? referenceScale
            ?? PlanScaleResolver.ResolveScale(standard, partType);
        // Projection follows the same precedence: request, assembly sheet, reference, then the
        // standard's common value, resolved against the normalized standard.
        var projection = PlanMetaBuilder.ResolveProjection(
            DrawingRequestOverlay.Projection(request) ?? assemblySheet?.Projection
                ?? reference?.Projection ?? Drafting.RuleValue.Text(standard.Common.Projection?.Value),
            normalizedStandard);
        // Units come from the request or the standard, resolved against the model's own linear
        // unit.
        var units = PlanMetaBuilder.ResolveUnits(
            DrawingRequestOverlay.Units(request) ?? Drafting.RuleValue.Text(standard.Common.Units?.Value),
            model.LinearUnit);

        var notes = PlannedNotesBuilder.SelectNotes(standard, partType, out var notesNeedReview);
        // Because ?? binds tighter than ?:, the part hints' notes win only when non-empty;
        // otherwise the common hints' notes, else an empty list.
        var noteHints = hints?.Notes is { Count: > 0 } ? hints.Notes : fallbackStandardHints?.Notes
            ?? new List<NoteGenerationHint>();
        var notesBlock = layout?.NotesBlock;
        // LearnedTable returns null unless the standard is one reference's own, so only such a
        // standard reserves a revision band or corner below.
        var carriesARevisionTable = LearnedTable(standard, "revision") is not null;
        // The first table hint typed "bom" (case-insensitive), searching the part hints before the
        // common hints.
        var bomHint = (hints?.Tables ?? new List<TableGenerationHint>())
            .Concat(fallbackStandardHints?.Tables ?? new List<TableGenerationHint>())
            .FirstOrDefault(t => string.Equals(t.Type, "bom", StringComparison.OrdinalIgnoreCase));
        // Columns and form come from the BOM hint when it lists columns, else from the learned
        // layout (see LearnedBomColumns).
        var (bomColumns, bomForm) = LearnedBomColumns(bomHint, layout);
        // The learned parts-list column layout, shared by the rule and the table plan.
        var heldBom = PartsListHome.Of(reference, bomHint);
        // A parts-list rule exists only for an assembly that draws a parts list. Its BOM type
        // comes from the request, then the reference's carried BOM, then the layout, checked
        // against the model geometry.
        var partsListRule = isAssembly && AssemblyDrawingPolicy.DrawsAPartsList(reference, request)
            ? new PartsListRule(AssemblyBomPolicy.Asked(DrawingRequestOverlay.BomType(request) ?? reference?.Tables?.CarriedBom?.BomType ?? layout?.BomTableType, model.Geometry),
                                heldBom, model.Geometry, bomColumns, normalizedStandard)
            : null;
        // A parts list may pick its own sheet only when no source chose a size: the smallest
        // sheet, starting from sheetSize, that its rule accepts.
        var partsListSheet = chosenSheetSize is null ? partsListRule?.SmallestSheetFrom(sheetSize) : null;
        // With no rule the parts list is NotWanted; it is placed again at the sheet sizes settled
        // below, because its zone depends on the sheet.
        var partsList = partsListRule?.On(partsListSheet ?? sheetSize) ?? PartsListOnSheet.NotWanted;
        var drawsBalloons = isAssembly && AssemblyDrawingPolicy.DrawsBalloons(reference, request);
        // Set here from the first parts-list placement and recomputed at the end, after the parts
        // list has been re-placed on the final sheet.
        var balloonTable = DrawsBalloonTable(partsList);
        var keepOutZones = PlanMetaBuilder.BuildKeepOutZones(layout);
        // The reference placement is skipped when the template holds its sheet. For an assembly
        // its keep-outs add the parts-list zone without any revision band.
        var heldReferencePlacement = templateHoldsItsSheet ? null
            : ReferenceArrangement.Plan(
                reference, request, isAssembly, new ReferenceTarget(
                    model, flatRequested, decisions, requestedScale, scale, projection,
                    isAssembly ? WithTableZones(keepOutZones, partsList.Zone, false) : keepOutZones));
        // A quilted sheet is taken only when no template sheet and no reference placement hold the
        // layout. Its keep-outs are merged into the declared zones before either path reads them.
        var suppliedQuiltedSheet = templateHoldsItsSheet || heldReferencePlacement is not null ? null
            : isAssembly ? assemblySheet
            : ReferenceArrangement.FormatDrawnOn(reference, sheetSize);
        if (suppliedQuiltedSheet is not null)
            keepOutZones = ReferenceArrangement.KeepOutsOf(suppliedQuiltedSheet, keepOutZones);
        // The scale the held format drew at, used to raise the scale ceiling and to report
        // RaisedToRead. It is null under a requested scale; otherwise it comes from the placement,
        // the reference scale or the learned ceiling.
        double? heldScale = requestedScale.HasValue ? null
            : heldReferencePlacement is not null ? heldReferencePlacement.Followed.Scale
            : referenceScale ?? PlanScaleResolver.LearnedCeiling(standard, partType);
        var viewsNeedReview = false;
        double? sheetScaleCeiling;
        RequestedFitOutcome? fit = null;

        List<DrawingViewSpec> views;
        SheetAssignment sheetSetSelection;
        // Two paths set views, scale, sheet size and the sheet set: follow the reference's
        // placement, or build and fit views here.
        if (heldReferencePlacement is not null)
        {
            // Views by the reference's map (ReferenceArrangement).
            var placement = heldReferencePlacement;
            views = isAssembly
                ? AssemblyDrawingPolicy.KeepOnlyBalloonableViews(placement.Views)
                : placement.Views;
            // The placement's sheet overrides scale, size, projection and keep-outs, and the parts
            // list is re-placed on that sheet size.
            scale = placement.Sheet.Scale ?? scale;
            sheetSize = placement.Sheet.Size;
            partsList = partsListRule?.On(sheetSize) ?? partsList;
            projection = placement.Projection;
            sheetSetSelection = new SheetAssignment([placement.Sheet], placement.FitWarning);
            keepOutZones = placement.KeepOuts;
            sheetScaleCeiling = placement.Sheet.MaximumScale;
            // On this path the section flag reports what the placement actually drew, not the
            // earlier decision.
            requiresSectionView = views.Any(view => DrawingViewKinds.IsSection(view.Kind));
            // When the placement does not keep the reference's arrangement, each sheet is restated
            // at its own scale and the plan's views are read back from the sheets.
            if (!placement.HoldsTheReferencesArrangement)
            {
                sheetSetSelection = AtEachSheetsScale(sheetSetSelection, scale);
                views = sheetSetSelection.Sheets.SelectMany(sheet => sheet.Views).ToList();
            }
        }
        else
        {
            // Roles come from the default arrangement when one applies: learned default view
            // kinds, or the request's roles plus the pictorial. Without an arrangement the
            // request's roles stand alone.
            var roles = arrangement is not null
                ? learned
                    ? DefaultViews.Roles(DefaultViews.Kinds(chosenDefaultViews, model.Geometry, arrangement, projection))
                    : DefaultViews.WithThePictorial(DrawingRequestOverlay.Roles(request), arrangement)
                : DrawingRequestOverlay.Roles(request);
            // BuildViews may set viewsNeedReview through the ref argument. The learned sheet scale
            // prefers the assembly sheet, then the reference, then the standard's learned scale.
            views = ViewSpecBuilder.BuildViews(
                rule, viewHints, model, requiresSectionView, flatRequested, decisions.SectionReason, isAssembly, projection,
                ref viewsNeedReview, requestedBaseViewKind, layout?.IsoCorner, decisions.SectionPlane, model.Geometry?.Envelope, requestedRoles: roles,
                learnedSheetScale: assemblySheet?.Scale
                    ?? reference?.Scale
                    ?? PlanScaleResolver.LearnedScale(standard, partType));
            // Unlike chosenSheetSize, this chain skips the hints and ends at the standard's
            // prescribed size. A non-null value holds the sheet in RequestedFit and stops the
            // annotation raise in ResolveSheet.
            var heldSheetSize = drawnPortraitOnLandscapeStock ?? referencePaper ?? templateFormatSize
                ?? LearnedSheetPolicy.PrescribedSheetSize(standard, partType);
            // The phrase passed as heldBecause. It names the template only when the template size
            // was used and no reference paper exists; otherwise it names the reference drawings.
            var sheetSizeCame = drawnPortraitOnLandscapeStock is not null ? "was asked for"
                : referencePaper is null && templateFormatSize is not null
                    ? "is the size the VELLAFEN template is drawn on" : "is the size the reference drawings use";
            // The seed size and scale are captured before fitting changes sheetSize and scale.
            // Both fits start from them, and the local RaisedScaleCeiling measures against this
            // seed.
            var seedSheetSize = sheetSize;
            var drawnScale = scale;
            var seedSizeToStand = partsListSheet ?? seedSheetSize;
            // The seed counts as chosen when a source picked the size or the parts list chose its
            // own sheet.
            var standsOnSeedSize = chosenSheetSize is not null || partsListSheet is not null;
            var followsAReferenceSheet = ReferenceArrangement.FollowsAReferenceSheet(keepOutZones);
            // Computed once from the first parts-list placement. RaisedScaleCeiling captures this
            // list, so the later re-placement of partsList does not change the keep-outs it tests
            // against.
            var sheetKeepOuts = SheetKeepOutsOf(partsList);
            // The first fit sets the scale at which derived views are added; a second fit follows
            // because the view set changes.
            var resolved = ResolveSheet(
                views, model, seedSizeToStand, drawnScale, isAssembly, heldSheetSize,
                requestedScale: requestedScale, normalizedStandard: normalizedStandard,
                sheetSizeWasChosen: standsOnSeedSize, heldBecause: sheetSizeCame,
                scaleCeiling: RaisedScaleCeiling(views));
            scale = resolved.Scale;
            sheetSize = resolved.SheetSize;
            // Derived views are added only for parts, and added automatically only when neither
            // the request nor learned views chose the views; the request's own view edits are then
            // overlaid.
            views = DrawingRequestOverlay.Views(
                isAssembly
                    ? views
                    : ViewSpecBuilder.ApplyDerivedViews(views, model.Geometry, scale, projection,
                        StandardScaleLadder.ForStandard(normalizedStandard),
                        !requestViewsAsk && !learned, null),
                request, model.Geometry);
            // An assembly drawing exists to balloon its parts, so only balloon-able views place.
            if (isAssembly)
                views = AssemblyDrawingPolicy.KeepOnlyBalloonableViews(views);
            // Derived views need their parent views present, so parents are ensured after the
            // assembly filter has dropped non-balloonable views.
            views = ViewSpecBuilder.EnsureDerivedParents(views);
            if (isAssembly)
                views = AssemblyViewPolicy.ApplyExplodedSheet(
                    views, model.Geometry,
                    DrawingRequestOverlay.AsksForExplodedView(request),
                    requestViewsAsk,
                    reference?.DrawnExploded,
                    DrawingRequestOverlay.ViewScale(request, "isometric"));
            // The balloon-table view is added only when the request did not choose the views
            // itself.
            if (arrangement is not null) views = arrangement.ShowingThePictorial(views, request);
            if (balloonTable && !requestViewsAsk)
                views = AssemblyViewPolicy.WithAViewThatDrawsEveryPart(views, model);
            // Both calls below change the view specs in place and return nothing, so they run on
            // the final view list just before the second fit.
            ViewSpecBuilder.ShowTheBendNotesItsReferenceShows(
                views, rule, PlanningStandard.IsOneReferencesOwn(standard));
            ViewSpecBuilder.StateTheFlatSizeItsReferenceStates(
                views, reference?.Layout);

            // The ceiling is recomputed for the final view set and reused by the second fit, by
            // the solver and by the seed-size check below.
            var raisedCeiling = RaisedScaleCeiling(views);
            resolved = ResolveSheet(
                views, model, seedSizeToStand, drawnScale, isAssembly, heldSheetSize,
                requestedScale: requestedScale, normalizedStandard: normalizedStandard,
                sheetSizeWasChosen: standsOnSeedSize, heldBecause: sheetSizeCame,
                scaleCeiling: raisedCeiling);
            scale = resolved.Scale;
            sheetSize = resolved.SheetSize;
            // Kept so its warning can stand as the last fallback for SheetFitWarning; on the
            // reference path fit stays null.
            fit = resolved;
            // The parts list is re-placed on the fitted size, and its zone feeds the solver's
            // keep-outs.
            partsList = partsListRule?.On(sheetSize) ?? partsList;
            // Under a requested scale the solver honours that scale and gets no legibility or
            // fidelity floors; otherwise both floors bound the scale it picks.
            sheetSetSelection = SheetSetSolver.Solve(
                views,
                model.BoundingBoxMm,
                sheetSize: sheetSize,
                scale: scale,
                reservesAnnotationLane: true,
                draftingStandard: normalizedStandard,
                projection: projection,
                keepOuts: SheetKeepOutsOf(partsList),
                legibleScaleFloor: requestedScale.HasValue ? null : SheetSetSolver.LegibleScaleFloor(model.Geometry, views),
                honourScale: requestedScale.HasValue,
                standardFidelityFloor: requestedScale.HasValue ? null : PlanScaleResolver.StandardFidelityFloor(standard, partType),
                scaleCeiling: raisedCeiling,
                arrangement: arrangement?.Arranging(views));
            // The first sheet's scale becomes the plan scale when the solver set one; each sheet
            // without its own scale then prints at it.
            var solverSheetScale = sheetSetSelection.Sheets.Count > 0
                ? sheetSetSelection.Sheets[0].Scale : null;
            scale = solverSheetScale ?? scale;
            sheetSetSelection = AtEachSheetsScale(sheetSetSelection, scale);
            // The ceiling was measured on the seed sheet, so it is reported only when the fitted
            // sheet is still that size (case-insensitive); otherwise it is null.
            sheetScaleCeiling = string.Equals(
                sheetSize, seedSheetSize, StringComparison.OrdinalIgnoreCase) ? raisedCeiling : null;
            // The one sheet's views ARE every sheet's views (see AtEachSheetsScale).
            views = sheetSetSelection.Sheets.SelectMany(s => s.Views).ToList();

            // On a followed reference sheet the merged zones stand as they are; otherwise the
            // parts-list zone and, when a revision table is carried, its band or corner are added.
            IReadOnlyList<KeepOutZone> SheetKeepOutsOf(PartsListOnSheet list) =>
                followsAReferenceSheet
                    ? keepOutZones
                    : WithTableZones(keepOutZones, list.Zone, carriesARevisionTable);

            // Walks the standard's scale ladder, accepting a rung when the views fit in any
            // arrangement on the seed sheet with the table keep-outs, to raise the held scale
            // where the drawing would be too small to read.
            double? RaisedScaleCeiling(IReadOnlyList<DrawingViewSpec> planned) =>
                LegibleSheetScale.RaisedCeiling(
                    heldScale, ViewsSureToStay(planned, isAssembly), model.BoundingBoxMm,
                    seedSheetSize,
                    StandardScaleLadder.ForStandard(normalizedStandard),
                    rung => SheetFitEstimator.FitsAnyArrangement(
                        planned, model.BoundingBoxMm, rung, seedSheetSize, true, 0.0,
                        sheetKeepOuts));
        }
        var cov = PlanMetaBuilder.BuildCoverage(standard);

        // Review is required when the template asks for it, view building flagged it, or the
        // chosen notes need it.
        var requiresHumanReview = (template?.RequiresHumanReview == true) || viewsNeedReview || notesNeedReview;
        var centering = CenterGeometryPolicy.Resolve(model, isAssembly, request);

        // One set of dates for the whole document.
        var dates = TitleBlockPlanBuilder.DatesOf(
            model, standard.Common.Metadata, today ?? DateTime.Today, reference?.Dates,
            dating, arranges ? normalizedStandard : null);
        // The palette the reference itself prints with: the assembly sheet's
        // own statement, else the reference's.
        var documentStyle = heldReferencePlacement?.Style
            ?? (assemblySheet is not null && reference is not null
                ? reference.StyleOn(assemblySheet)
                : reference?.Style);
        // Built after both paths, so it prints the final scale and sheet size; the company name is
        // drawn from the selected note texts.
        var titleBlock = TitleBlockPlanBuilder.Build(model, scale, sheetSize, today ?? DateTime.Today, standard.Common.Metadata,
            SheetFormatPlaceholders.CompanyFromNoteTexts(notes.Select(n => n.Text)),
            drawnBy, request?.TitleBlock, standard.Common.TitleBlockFields?.Values,
            reference?.FirstIssue, dates, documentStyle);
        // Recomputed because partsList may have been re-placed at the final sheet size and can now
        // lack a type.
        balloonTable = DrawsBalloonTable(partsList);

        BomTablePlan? bomTable = null;
        BalloonPlan? balloons = null;
        if (isAssembly)
        {
            // Both Type and Zone must be non-null; otherwise no BOM table is planned and the
            // plan's BOM comes only from the carried tables.
            if (partsList is
                {
                    Type: { } partsListType,
                    Zone: { } partsListZone
                })
            {
                var referenceBom = assemblySheet?.Bom;
                // Without a BOM on the assembly sheet, the table is anchored where PartsListHome
                // puts it on this sheet, with positions rounded to four places. Otherwise the
                // reference's BOM is restated at the assembly sheet's millimetre size.
                bomTable = referenceBom is null ? new BomTablePlan
                {
                    Anchored = heldBom.IsTheDefault,
                    AnchorType = heldBom.AnchorType,
                    NormalizedPosition = heldBom.AnchorOn(sheetSize).Select(RoundNormalized).ToArray(),
                    BomType = partsListType,
                    Columns = bomColumns,
                    Form = bomForm,
                    ReservedZone = SheetLayoutPolicy.Rect(partsListZone)
                } : BomAsDrawnOn(
                    PartsListHome.HeldAt(referenceBom, heldBom,
                        assemblySheet!.WidthMm, assemblySheet.HeightMm),
                    partsListType, partsListZone);
            }
            // Prefer the front view; else the first non-reference view.
            var anchorView = views.FirstOrDefault(v =>
                    string.Equals(v.Kind, "front", StringComparison.OrdinalIgnoreCase))?.Id
                ?? views.FirstOrDefault(view => !view.ReferenceOnly)?.Id;
            // Balloons target the view AssemblyViewPolicy names, else the anchor view; a null
            // anchor leaves the target unset.
            if (balloonTable)
                balloons = new BalloonPlan { TargetViewId = AssemblyViewPolicy.BalloonTarget(views) ?? anchorView };
        }

        // Cosmetic threads follow the request, falling back to the decisions and the dimension
        // policy; the same flag feeds the model's held annotations and the annotation policy.
        var drawsCosmeticThreads = DrawingRequestOverlay.CosmeticThreads(request, decisions, dimensionPolicy);

        var modelDimensioning = ModelDimensionHabit.SourceFor(
            isAssembly, reference?.Dimensioning, dimensionPolicy,
            ModelHeldAnnotations.Of(model, drawsCosmeticThreads));

        // Revision-table precedence: the assembly sheet's table, then the placement's table, then
        // the learned table from the standard, which goes to the corner anchor on a built-in
        // template without a sheet-format file.
        RevisionTablePlan? revisionTable;
        if (assemblySheet is not null)
        {
            revisionTable = RevisionTableAsDrawnOn(assemblySheet.RevisionTable, titleBlock);
        }
        else
        {
            revisionTable = heldReferencePlacement is { } p
                ? RevisionTableAsDrawnOn(p.RevisionTable, titleBlock)
                : BuildRevisionTable(standard, reference, titleBlock, layout, sheetSize,
                    templateFormatSize != null && reference?.SheetFormatFile == null);
        }
        // Carried tables land on the followed sheet, or on the quilted sheet only when that sheet
        // names its own format file. The plan's Bom is taken from this carry, which receives the
        // BOM table built above.
        var carriedTables = ReferenceTableCarry.Carry(
            reference?.Tables, new TableCarryTarget(
                model, isAssembly, heldReferencePlacement?.Followed.Sheet ?? TheFormatsOwn(suppliedQuiltedSheet)?.Number,
                views, bomTable, revisionTable, template?.TemplateSource, dates));

        // SheetFitWarning prefers the scale-clamp warning, then the solver's reason, then the
        // fit's warning. QA checks for the BOM and balloons are dropped when the request drops
        // them or an assembly ends without a typed parts list or balloon table.
        var plan = new DrawingPlan
        {
            Meta = new DrawingMeta
            {
                SchemaVersion = 2,
                Purpose = $"{PlanMetaBuilder.DrawingTypeOf(partType)} drawing for {model.File ?? "model"} per {standard.OrgId} standard",
                DrawingType = PlanMetaBuilder.DrawingTypeOf(partType),
                Standard = normalizedStandard,
                Projection = projection,
                ArrangedByDefaults = arrangement is not null,
                Units = units,
                DefaultScale = scale,
                RequestedScale = requestedScale,
                TemplatePath = template?.TemplatePath,
                TemplateSource = template?.TemplateSource,
                TemplateArtifactId = template?.ArtifactId,
                TemplateChoice = template?.Choice,
                RequiresSectionView = requiresSectionView,
                RequiresFlatPattern = flatRequested,
                ModelMakesAFlatPattern = model.MakesAFlatPattern,
                FlatPatternAbsent = FlatPatternAbsence.Of(model),
                StandardId = standard.StandardId,
                StandardVersion = standard.Version,
                SourceReferenceFingerprints = standard.ReferenceFingerprints.Count == 0 ? null
                    : standard.ReferenceFingerprints.Keys
                        .OrderBy(value => value, StringComparer.Ordinal)
                        .ToList(),
                StandardConfidence = Supplied.Magnitude(rule?.Confidence),
                RequiresHumanReview = requiresHumanReview,
                StandardCoverage = cov,
                SheetFitWarning = scaleClampWarning
                    ?? sheetSetSelection.Reason ?? (fit.HasValue ? fit.Value.Warning : null),
                FollowsReference = heldReferencePlacement?.Followed,
                ModelConfiguration = model.DrawnConfiguration,
                RaisedToRead = LegibleSheetScale.Raise(
                    heldScale, scale, sheetScaleCeiling,
                    ViewsSureToStay(views, isAssembly),
                    model.BoundingBoxMm, sheetSize)
            },
            Requested = RequestedOutcome.From(request) is { AsksForNothing: false } requested
                ? requested : null,
            DatumScheme = GeometricTolerancePolicy.IsEnabled()
                ? DrawingRequestOverlay.Datums(
                    DatumSchemePlanBuilder.Build(model.Geometry, isAssembly),
                    request,
                    model.Geometry)
                : null,
            Sheets = sheetSetSelection.Sheets.ToList(),
            AnnotationPolicy = PlannedNotesBuilder.BuildAnnotationPolicy(dimensionPolicy, notes, noteHints, notesBlock,
                standard.Common.Typography, modelDimensioning,
                !isAssembly && centering.InsertCenterMarks,
                !isAssembly && centering.InsertCenterLines,
                drawsCosmeticThreads,
                request,
                layout?.AvgDimensionsPerView,
                ReferenceDimensionColour.Of(reference?.Recorded)),
            QaChecks = PlanMetaBuilder.WithoutDroppedArtefacts(
                PlanMetaBuilder.FilterQaChecks(standard.QaRules, requiresSectionView, flatRequested, isAssembly),
                DrawingRequestOverlay.DropsBom(request)
                    || isAssembly && partsList.Type is null,
                DrawingRequestOverlay.DropsBalloons(request)
                    || isAssembly && !balloonTable),
            TitleBlock = titleBlock,
            Dates = dates,
            RevisionTable = revisionTable,
            Bom = carriedTables.Bom,
            Balloons = balloons,
            PartsListFit = partsList.Unfit,
            CarriedTables = carriedTables.Plan,
            ReferenceStyle = documentStyle,
            ReferenceValues = ReferenceValuesPlanner.For(reference, documentStyle, model, titleBlock),
            ReferenceNotes = referenceNotes,
            ViewScaleLabels = ViewScaleLabelPolicy.For(reference, arranges, isAssembly),
            TolerancesTheFormatPrints = reference?.TolerancesPrintedOn(documentStyle)
        };
        // Carried notes are appended before dimension selection, so the selector's CustomNotes
        // already include them.
        if (plan.AnnotationPolicy is { } policyForNotes && referenceNotes is not null)
            PlannedNotesBuilder.AppendCarriedNotes(policyForNotes, referenceNotes);
        // Assembly never runs the part dimension selector.
        if (plan.AnnotationPolicy is { } weighedPolicy && !isAssembly)
        {
            // Parts only: dimensions are selected against the final views and scale and the
            // policy's font height. The reference's overall tolerances, hole callout placements
            // and sheet-metal dimensioning are then stored on the selected plan.
            weighedPolicy.DimensionPlan = DimensionSelector.Select(
                views, dimensionPolicy, decisions, weighedPolicy.MaxDimsPerView,
                weighedPolicy.CustomNotes, model, plan.Meta.Units, request, weighedPolicy.CosmeticThreads,
                new DrawnSheet(model.BoundingBoxMm, scale, weighedPolicy.DimensionFontHeightMm));
            weighedPolicy.DimensionPlan.OverallTolerances = reference?.OverallTolerances?.ToList();
            weighedPolicy.DimensionPlan.HoleCalloutPlacements = reference?.HoleCalloutPlacements?.ToList();
            weighedPolicy.DimensionPlan.SheetMetal = ReferenceSheetMetalDimensioning.ForThePart(
                reference?.SheetMetal, modelDimensioning, weighedPolicy.DimensionPlan);
        }

        plan.GeometricTolerances = GeometricTolerancePolicy.IsEnabled()
            ? DrawingRequestOverlay.GeometricTolerances(request) : null;
        plan.SurfaceFinishes = DrawingRequestOverlay.SurfaceFinishes(request);
        // The plan records the keep-outs from whichever path ran, including any merged
        // quilted-sheet or placement zones.
        plan.KeepOuts = keepOutZones;
        // Title-block-routed notes are suppressed before derived title-block notes are appended,
        // so the appended ones are not removed.
        PlannedNotesBuilder.SuppressTitleBlockRoutedNotes(plan);
        plan.Metadata = standard.Common.Metadata;
        // Adds the feature-callout check once, comparing case-insensitively against any check
        // already kept.
        if (views.Any(v => v.FeatureCallouts is { Count: > 0 })
            && !plan.QaChecks.Contains("HasFeatureCallouts", StringComparer.OrdinalIgnoreCase))
            plan.QaChecks.Add("HasFeatureCallouts");
        PlannedNotesBuilder.AppendDerivedTitleBlockNotes(plan, isAssembly, model, standard.Common.Metadata,
            request?.Annotations?.MassNote == true);
        PlannedNotesBuilder.AppendProcessNotes(plan, decisions);
        // The view filter runs last, after every view-dependent part of the plan has been built.
        DrawingViewFilter.Apply(plan, request);
        return plan;

        // Balloons need the assembly balloon flag, plus either a typed parts list or no parts-list
        // rule at all; a rule whose list found no type turns the balloon table off.
        bool DrawsBalloonTable(PartsListOnSheet list) =>
            drawsBalloons && (list.Type is not null || partsListRule is null);
    }

    // What the held format's views can hold: the views themselves, and, on an
    // assembly, the views kept whatever the balloons.
    private static IReadOnlyList<DrawingViewSpec> ViewsSureToStay(
        IReadOnlyList<DrawingViewSpec> planned, bool isAssembly) =>
        isAssembly ? AssemblyDrawingPolicy.KeptWhateverTheBalloons(planned) : planned;

    /// <summary>
    /// Fits the views at a seed sheet and scale, then lets RequestedFit hold the requested scale or
    /// held sheet size against that outcome.
    /// </summary>
    private static RequestedFitOutcome ResolveSheet(
        IReadOnlyList<DrawingViewSpec> views,
        ModelContextSummary model,
        string seedSheetSize,
        double scale,
        bool isAssembly,
        string? heldSheetSize,
        double? requestedScale,
        string normalizedStandard,
        bool sheetSizeWasChosen,
        string heldBecause,
        double? scaleCeiling)
    {
        // Annotation capacity raises the seed sheet only for a part whose sheet size is not held.
        var annotationMinimumSheet = seedSheetSize;
        // Stays false for assemblies and for held sheet sizes, where the seed is never raised.
        var raisedForAnnotations = false;
        if (!isAssembly && heldSheetSize is null)
        {
            // The annotation capacity may pick a larger sheet from the count of marked dimension
            // candidates and the view count.
            annotationMinimumSheet = AnnotationCapacityPolicy.ResolveMinimumSheet(
                seedSheetSize,
                model.DimensionCandidates?.MarkedForDrawingCount,
                views.Count);
            // Case-insensitive, so a size differing only in case does not count as raised.
            raisedForAnnotations = !string.Equals(
                annotationMinimumSheet, seedSheetSize, StringComparison.OrdinalIgnoreCase);
        }

        // A raised seed counts as chosen, so the estimator treats the annotation minimum like a
        // sheet someone picked.
        var fit = SheetFitEstimator.ResolveFitOutcome(
            annotationMinimumSheet, scale, views, model.BoundingBoxMm,
            true,
            raisedForAnnotations,
            normalizedStandard,
            sheetSizeWasChosen || raisedForAnnotations,
            scaleCeiling);
        return RequestedFit.Honour(
            fit, heldSheetSize, requestedScale, views, model.BoundingBoxMm,
            normalizedStandard, heldBecause, scaleCeiling: scaleCeiling);
    }

    // The learned table a standard measured for this kind, or null. It stands
    // only when the standard is one reference's own.
    private static TableGenerationHint? LearnedTable(CompanyDrawingStandard standard, string kind) =>
        !PlanningStandard.IsOneReferencesOwn(standard) ? null
        : standard.Common.GenerationHints?.Tables.FirstOrDefault(table =>
            DrawingTableKinds.Is(table.Type, kind));

    // The revision table the plan prints: at the learned position restated on this
    // sheet, or, on the built-in template, at the format's corner anchor.
    private static RevisionTablePlan? BuildRevisionTable(
        CompanyDrawingStandard standard, ReferenceSheet? reference, TitleBlockPlan titleBlock,
        LayoutPolicy? layout, string? sheetSize, bool onTheBuiltInTemplate)
    {
        // Null whenever the standard is not one reference's own or it learned no revision table;
        // no revision table is planned then.
        var revisionTable = LearnedTable(standard, "revision");
        if (revisionTable is null)
            return null;
        // The hint's own columns win; an empty hint falls back to the layout's revision columns,
        // or to none.
        var columns = revisionTable.Columns.Count > 0
            ? revisionTable.Columns.ToList()
            : (layout?.RevisionTableColumns ?? new List<string>()).ToList();
        // The first recorded form whose columns fit the chosen columns, trying the recipe's form
        // before the reference sheets' forms; null when none fits.
        var form = RecordedForms(revisionTable, reference).FirstOrDefault(recorded => recorded.Fits(columns));
        if (!onTheBuiltInTemplate)
        {
            // Off the built-in template, the learned fractional position is restated on this sheet
            // by OnThisSheet.
            return new RevisionTablePlan
            {
                Anchored = revisionTable.Anchored ?? false,
                AnchorType = Supplied.Text(revisionTable.AnchorType),
                NormalizedPosition = OnThisSheet(Supplied.Point(revisionTable.NormalizedPosition), sheetSize),
                Columns = columns,
                Form = form,
                InitialRevision = titleBlock.Revision
            };
        }
        // On the built-in template the table is unanchored and placed at the format's BOM corner
        // on this sheet; the anchor-type token is passed through as a literal.
        return new RevisionTablePlan
        {
            Anchored = false,
            AnchorType = "swBOMConfigurationAnchor_BottomLeft",
            NormalizedPosition = TableCornerAnchor(sheetSize),
            Columns = columns,
            Form = form,
            InitialRevision = titleBlock.Revision
        };
    }

    // The width forms the standard records for this table — its recipe's own, then
    // the forms its reference sheets carry, in sheet order.
    private static IEnumerable<TableForm> RecordedForms(
        TableGenerationHint recipe, ReferenceSheet? reference) =>
        new[] { recipe.Form }
            .Concat((reference?.Layout?.Sheets ?? Array.Empty<ReferenceLayoutSheet>())
                .OrderBy(sheet => sheet.Number).Select(sheet => sheet.RevisionTable?.Form))
            .OfType<TableForm>();

    // Revision table as the reference sheet drew it.
    private static RevisionTablePlan? RevisionTableAsDrawnOn(
        ReferenceTable? table, TitleBlockPlan titleBlock) =>
        table is null ? null : new RevisionTablePlan
        {
            Anchored = false,
            AnchorType = table.AnchorType,
            NormalizedPosition = table.Anchor,
            Columns = table.Columns.ToList(),
            Form = table.Form,
            InitialRevision = titleBlock.Revision,
            Size = table.Size
        };

    // Parts-list table as the reference drew it, with the planned reserved zone.
    private static BomTablePlan BomAsDrawnOn(
        ReferenceTable table, string bomType, SheetFormatCatalog.Zone reserved) => new()
        {
            Anchored = false,
            AnchorType = table.AnchorType,
            NormalizedPosition = table.Anchor,
            BomType = bomType,
            Columns = table.Columns.ToList(),
            Size = table.Size,
            ReservedZone = SheetLayoutPolicy.Rect(reserved)
        };

    /// <summary>
    /// Hint columns win only when the hint lists some, and then the hint's form goes with them.
    /// Otherwise both columns and form come from the layout, and columns may be an empty list.
    /// </summary>
    private static (List<string> Columns, TableForm? Form) LearnedBomColumns(
        TableGenerationHint? hint, LayoutPolicy? layout) =>
        hint is { Columns.Count: > 0 }
            ? (hint.Columns.ToList(), hint.Form)
            : ((layout?.BomTableColumns ?? new List<string>()).ToList(), layout?.BomTableForm);

    // The keep-outs the tables reserve: the parts list's own zone, plus the revision
    // band beside it, or the revision corner where no parts list is drawn.
    // No table = no reserved strip: the declared zones stand alone then.
    private static IReadOnlyList<KeepOutZone> WithTableZones(
        IReadOnlyList<KeepOutZone>? declared, SheetFormatCatalog.Zone? partsList, bool carriesARevisionTable)
    {
        // With neither table, the declared zones are returned as they are, or an empty list for
        // null.
        if (partsList is null && !carriesARevisionTable)
            return declared ?? new List<KeepOutZone>();
        var zones = new List<KeepOutZone>(declared ?? new List<KeepOutZone>());
        if (partsList is { } list)
        {
            // A parts list reserves its own zone, plus the revision band beside it when a revision
            // table is carried.
            zones.Add(Zone(in list));
            if (carriesARevisionTable)
                zones.Add(Zone(in SheetLayoutPolicy.RevisionBandZone));
        }
        else if (carriesARevisionTable)
        {
            // Without a parts list, a carried revision table reserves the revision corner instead.
            zones.Add(Zone(in SheetLayoutPolicy.RevisionCornerZone));
        }
        return zones;
    }

    /// <summary>
    /// The box is stored as left, bottom, right, top in normalized sheet coordinates.
    /// </summary>
    private static KeepOutZone Zone(in SheetFormatCatalog.Zone zone) => new()
    {
        Kind = TableKeepOutKind,
        NormalizedBbox = new[] { zone.Left, zone.Bottom, zone.Right, zone.Top }
    };

    // Every sheet prints at its own scale, or at the plan scale where it states none,
    // and its views are restated at that scale.
    private static SheetAssignment AtEachSheetsScale(SheetAssignment assignment, double planScale) =>
        assignment with
        {
            Sheets = assignment.Sheets.Select(sheet => sheet with
            {
                Scale = sheet.Scale ?? planScale,
                Views = ViewSpecBuilder.AtSheetScale(sheet.Views, sheet.Scale ?? planScale)
            }).ToList()
        };

    // A learned position is a fraction of the format it was drawn on; the planner
    // restates it on the sheet it prints for, inside the drawable band and the safe area.
    private static double[]? OnThisSheet(double[]? normalizedPosition, string? sheetSize)
    {
        // A missing or one-value position is returned unchanged. Otherwise each coordinate is
        // rounded, then clamped into the overlap of the safe area and the drawable area.
        if (normalizedPosition is null || normalizedPosition.Length < 2) return normalizedPosition;
        var drawable = DrawableAreaResolver.GenerationDrawableArea(sheetSize);
        var safe = SheetFormatCatalog.SafeArea(sheetSize);
        // For example, an x of 0.98 with a safe right edge of 0.95 and a drawable right edge of
        // 0.97 becomes 0.95.
        return new[]
        {
            Math.Clamp(RoundNormalized(normalizedPosition[0]),
                Math.Max(safe.Left, drawable.Left), Math.Min(safe.Right, drawable.Right)),
            Math.Clamp(RoundNormalized(normalizedPosition[1]),
                Math.Max(safe.Bottom, drawable.Bottom), Math.Min(safe.Top, drawable.Top))
        };
    }

    /// <summary>
    /// A sheet counts as the format's own only when it names a non-empty sheet-format file.
    /// </summary>
    private static ReferenceLayoutSheet? TheFormatsOwn(ReferenceLayoutSheet? sheet) =>
        sheet is { SheetFormatFile.Length: > 0 } ? sheet : null;

    // The corner a table is anchored to when no reference placement is held:
    // the BOM corner of the format's safe area on the sheet it prints for.
    private static double[] TableCornerAnchor(string? sheetSize) =>
        SheetLayoutPolicy.BomCorner(SheetFormatCatalog.SafeArea(sheetSize))
            .Select(RoundNormalized).ToArray();

    // Four decimal places keep the serialized plan compact without changing
    // where anything is drawn.
    private static double RoundNormalized(double value) => Math.Round(value, 4);

    /// <summary>
    /// The statics below forward unchanged to the builders that own the logic, keeping these names
    /// reachable on the planner.
    /// </summary>
    public static string ScaleDisplay(double scale) => PlanScaleResolver.ScaleDisplay(scale);

    public static string SanitizeDrawingNumberStem(string? stem) =>
        TitleBlockPlanBuilder.SanitizeDrawingNumberStem(stem);

    internal static string StandardViewName(string? orient) =>
        DrawingAddViewKinds.NamedOrientation(orient);

    internal static string AssemblyMainViewName(ModelContextSummary model) =>
        ViewSpecBuilder.AssemblyMainViewName(model);

    internal static string NormalizeStandard(string? value) => PlanMetaBuilder.NormalizeStandard(value);

    internal static string ResolveProjection(string? projectionValue, string normalizedStandard) =>
        PlanMetaBuilder.ResolveProjection(projectionValue, normalizedStandard);
}
