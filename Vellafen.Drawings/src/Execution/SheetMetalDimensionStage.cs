using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The bend-line and sheet-thickness dimensions of a sheet-metal drawing.
///
/// Each bend line of a flat pattern is dimensioned to a straight outline edge that runs parallel to it.
/// A view that sees a bend edge-on states the thickness of the sheet, once for the whole drawing.
///
/// Every dimension placed is read back, and a call that is not placed is named in the warnings rather
/// than assumed. Which edge each bend line is measured to is decided in
/// <see cref="Model.BendLinePlacement"/>.
/// </summary>
public sealed class SheetMetalDimensionStage
{
    /// <summary>How far a read-back dimension may differ from the distance measured, in millimetres.</summary>
    public const double ReadBackToleranceMm = 0.01;

    /// <summary>The entity type a bend line's sketch segment is selected by with <c>SelectByID2</c>.</summary>
    private const string ModelSketchSegment = "EXTSKETCHSEGMENT";

    /// <summary>The six doubles <c>CurveParamsData</c> gives a straight line — two modelspace ends.</summary>
    private const int LineEnds = 6;

    /// <summary>Where a line's second end begins in those six doubles.</summary>
    private const int EndAt = 3;

    /// <summary>The seven doubles <c>CircleParams</c> gives a circle, its radius last.</summary>
    private const int CircleValues = 7;

    /// <summary>Where the axis sits in those seven doubles, its direction next and the radius last.</summary>
    private const int CircleAxisAt = 3;

    /// <summary>Where the radius sits in those seven.</summary>
    private const int CircleRadiusAt = 6;

    /// <summary>
    /// This halves a sum to give a midpoint.
    /// </summary>
    private const double Half = 0.5;

    /// <summary>The selection mark passed with each selection.</summary>
    private const int NoSelectOption = 0;

    /// <summary>
    /// When passed as the append flag, false means the new selection replaces the current one
    /// instead of adding to it.
    /// </summary>
    private const bool ReplaceSelection = false;

    private readonly SheetMetalDimensioning _wanted;
    private readonly double? _thicknessMm;
    private int _bendLinesTotal;
    private int _bendLinesPlaced;
    private bool _thicknessStated;

    public SheetMetalDimensionStage(DimensionImportPlan plan)
    {
        // A null plan leaves nothing wanted, so Place adds nothing and the shortfall stays at
        // zero.
        _wanted = plan?.SheetMetal;
        _thicknessMm = plan?.SheetThicknessMm;
    }

    /// <summary>A stage asking for bend lines alone, thickness not at all.</summary>
    public static SheetMetalDimensionStage ForBendLines() =>
        new(new DimensionImportPlan { SheetMetal = new SheetMetalDimensioning(true, false) });

    /// <summary>
    /// What was asked for along the way and not placed — the bend lines the drawing had views to carry
    /// and the thickness it expected but no view of it shows.
    /// </summary>
    public SheetMetalShortfall Shortfall
    {
        get
        {
            var missingBendLines = _bendLinesTotal - _bendLinesPlaced;
            var bendLinesExpected = _bendLinesTotal;
            // This repeats the condition under which Place tries the thickness, so the thickness
            // is expected exactly when it would have been attempted.
            var thicknessExpected = _wanted?.Thickness is true
                                    && _thicknessMm is { } mm && mm > 0;
            return new SheetMetalShortfall(missingBendLines, bendLinesExpected,
                                           thicknessExpected, _thicknessStated);
        }
    }

    /// <summary>
    /// What the sheet-metal part adds to one view — the bend-line dimensions of its flat pattern, or
    /// the one sheet thickness the drawing states.
    /// </summary>
    public IReadOnlyList<IAnnotation> Place(IModelDoc2 doc, IDrawingDoc drawing, IView view,
                                            ViewDimensionTarget target, List<string> warnings)
    {
        // With no sheet-metal request, neither bend lines nor thickness are attempted.
        if (_wanted is null)
        {
            return Array.Empty<IAnnotation>();
        }

        // A flat-pattern view only ever gets bend lines. The thickness is never stated on it.
        if (DrawingViewKinds.Is(target.Kind, "flat_pattern"))
        {
            return _wanted.BendLinePositions
                       ? PlaceBendLines(doc, drawing, view, target.ViewId, warnings)
                       : Array.Empty<IAnnotation>();
        }

        // The thickness is stated once for the whole drawing. The flag is set only after a
        // verified placement, so if placing fails, later views still try.
        if (_wanted.Thickness && !_thicknessStated && _thicknessMm is { } mm && mm > 0)
        {
            var stated = PlaceThickness(doc, drawing, view, target.ViewId, mm, warnings);
            if (stated is not null)
            {
                return new[] { stated };
            }
        }

        return Array.Empty<IAnnotation>();
    }

    // -- bend lines --------------------------------------------------------------------------

    /// <summary>Each bend line dimensioned to the outline edge parallel to it, beside it.</summary>
    private IReadOnlyList<IAnnotation> PlaceBendLines(IModelDoc2 doc, IDrawingDoc drawing,
                                                      IView flat, string viewId, List<string> warnings)
    {
        var bendLines = BendLinesOf(flat);
        // A failed or null count reads as zero, and the segments actually read then decide.
        var counted = ComRead.Attempt("IView.GetBendLineCount", () => flat.GetBendLineCount()).OrNull() ?? 0;
        // Bend lines that are counted but whose segment could not be read still count as expected,
        // so they show up in the shortfall instead of quietly disappearing.
        var expected = Math.Max(bendLines.Count, counted);
        // This total adds up across every flat-pattern view the stage is given, not per view.
        _bendLinesTotal += expected;
        if (expected == 0)
        {
            return Array.Empty<IAnnotation>();
        }

        // The bend lines are read and counted before the orientation check, so an unreadable
        // orientation still counts them as missing.
        var orientation = ViewRegions.ModelToSheet(flat);
        var modelToSheet = orientation.Value;
        if (modelToSheet is null)
        {
            warnings.Add($"{viewId}: its {expected} bend line(s) were not dimensioned — the flat pattern's " +
                         $"orientation could not be read ({orientation.Describe()})");
            return Array.Empty<IAnnotation>();
        }

        // The placement is decided in the data: which straight edge each bend line runs parallel to and
        // gets its position dimension against, and what its value says.
        var edges = StraightEdgesOf(flat);
        // The bend lines and edges are compared as the view sees them, in its own plane in
        // millimetres, not in model space.
        var placement = BendLinePlacement.Place(
            bendLines.Select(line => Seen(modelToSheet, line.EndsM)).ToList(),
            edges.Select(edge => Seen(modelToSheet, edge.EndsM)).ToList());

        if (placement.WithoutAParallelEdge.Count > 0)
        {
            warnings.Add($"{viewId}: {placement.WithoutAParallelEdge.Count} bend line(s) have no outline " +
                         $"edge parallel to them, so their position was not dimensioned");
        }

        var viewName = DrawingViewNames.OrPlaceholder(flat);
        using var activated = ActiveViewScope.Activate(drawing, viewName, warnings);
        // If the view cannot be activated, the counted bend lines stay counted but none is placed,
        // so they appear in the shortfall.
        if (!activated.Activated)
        {
            warnings.Add($"{viewId}: '{viewName}' could not be activated, so none of its {expected} " +
                         $"bend line(s) was dimensioned");
            return Array.Empty<IAnnotation>();
        }

        // Read once, before any of these dimensions lands.
        var stated = ViewDimensionReadBack.Of(flat).Select(dimension => dimension.ValueMm).ToList();
        var selection = doc.SelectionManager as ISelectionMgr;
        var placed = new List<IAnnotation>();

        // Only distances that have a parallel edge arrive here. Bend lines without one were
        // already reported above and stay in the shortfall.
        foreach (var distance in placement.Placed)
        {
            // A distance the view already states counts as placed rather than being dimensioned twice.
            if (BendLinePlacement.TakeStated(stated, distance.DistanceMm, ReadBackToleranceMm))
            {
                _bendLinesPlaced++;
                continue;
            }

            // The placement indexes point into the bendLines and edges lists built above, so those
            // lists must not be reordered between the placement and this lookup.
            var bendLine = bendLines[distance.BendLine];
            var edge = edges[distance.Edge];
            var bendMidpoint = Midpoint(bendLine.EndsM);

            var dimension = AddVerified(doc, flat,
                // The bend line first, then the edge its position is measured from.
                () => SelectBendLine(doc, selection, flat, bendLine, modelToSheet)
                      && ViewSelection.Select(selection, flat, edge.Entity, NoSelectOption, true),
                TextBetween(modelToSheet, bendMidpoint, edge.EndsM), distance.DistanceMm,
                $"{viewId}: bend line {distance.BendLine + 1}", warnings);
            if (dimension is not null)
            {
                placed.Add(dimension);
                _bendLinesPlaced++;
            }
        }

        // This line is added even when every bend line was placed, as a record of how many this
        // view carries.
        warnings.Add($"{viewId}: dimensioned {placed.Count} of {expected} bend line(s) to the free edge " +
                     $"of the flange each forms — the reference dimensions its flat pattern's bend lines");
        return placed;
    }

    // -- thickness ---------------------------------------------------------------------------

    /// <summary>
    /// The sheet the drawing is of, dimensioned once, and only off an edge that runs along it.
    /// </summary>
    /// <remarks>
    /// A view that sees no bend edge-on is passed over. One that does but offers no straight edge of the
    /// sheet's thickness names the reason rather than placing the dimension elsewhere.
    /// </remarks>
    private IAnnotation? PlaceThickness(IModelDoc2 doc, IDrawingDoc drawing, IView view, string viewId,
                                        double thicknessMm, List<string> warnings)
    {
        // When the orientation cannot be read, this view is passed over without a warning, and a
        // later view may still state the thickness.
        var modelToSheet = ViewRegions.ModelToSheet(view).Value;
        if (modelToSheet is null)
        {
            return null;
        }

        var geometry = VisibleViewGeometry.Read(view, VisibleViewGeometry.WholeView)
                                          .SelectMany(scope => scope.Edges).ToList();
        var bendArcs = geometry.Select(edge => ArcOf(edge.Entity)).OfType<BendArc>().ToList();
        var direction = ViewDirection.LookingThrough(modelToSheet);

        // A view that sees no bend edge-on never carries the thickness, even if it has an edge of
        // the right length.
        if (!SheetThicknessPlacement.SeesABendEdgeOn(bendArcs, direction, thicknessMm))
        {
            return null;
        }

        var straightEdges = geometry.Select(Straight).OfType<StraightEdge>().ToList();
        var index = SheetThicknessPlacement.EdgeOf(
            straightEdges.Select(edge => new SeenEdge(LengthMm(edge.EndsM),
                                                       Seen(modelToSheet, edge.EndsM).Length)).ToList(),
            thicknessMm);
        if (index is not { } chosen)
        {
            warnings.Add($"{viewId}: it sees a bend edge-on, but none of its straight edges is " +
                         $"{thicknessMm:0.###} mm long and seen at that length, so the sheet thickness " +
                         $"was not stated there");
            return null;
        }

        var viewName = DrawingViewNames.OrPlaceholder(view);
        using var activated = ActiveViewScope.Activate(drawing, viewName, warnings);
        if (!activated.Activated)
        {
            // If activation fails, nothing is stated and the thickness stays open for another
            // view.
            return null;
        }

        var edge = straightEdges[chosen];
        var selection = doc.SelectionManager as ISelectionMgr;
        var dimension = AddVerified(doc, view,
                                     () => ViewSelection.Select(selection, view, edge.Entity,
                                                                NoSelectOption, ReplaceSelection),
                                     OffsetFrom(ViewRegions.OnSheet(modelToSheet, Midpoint(edge.EndsM))),
                                     thicknessMm,
                                     $"{viewId}: the {thicknessMm:0.###} mm sheet thickness", warnings);
        if (dimension is null)
        {
            return null;
        }

        // The flag is set only here, after the read-back has matched.
        _thicknessStated = true;
        warnings.Add($"{viewId}: stated the {thicknessMm:0.###} mm sheet thickness once — the reference " +
                     $"states it");
        return dimension;
    }

    /// <summary>
    /// Selects the geometry, places the dimension there and — only once the view carries it — confirms
    /// SolidWorks measured the distance expected. A dimension that reads back a different value is
    /// deleted and the shortfall named, never left standing as a mis-measurement.
    /// </summary>
    private static IAnnotation? AddVerified(IModelDoc2 doc, IView view, Func<bool> select,
                                            SheetPoint at, double expectedMm, string what,
                                            List<string> warnings)
    {
        // The names are taken before anything is added, so the new dimension can be told apart by
        // a name not in this set. Names are compared ignoring case.
        var known = ViewDimensionReadBack.Of(view).Select(dimension => dimension.Name)
                                         .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The selection is cleared first so nothing left selected from earlier becomes part of
        // this dimension.
        doc.ClearSelection2(true);
        if (!select())
        {
            doc.ClearSelection2(true);
            warnings.Add($"{what} was not dimensioned — its geometry could not be selected");
            return null;
        }

        var created = ComRead.Attempt("IModelDoc2.AddDimension2",
                                      () => (object)doc.AddDimension2(at.X, at.Y, 0.0));
        // The selection is cleared whether or not a dimension was made, so the next call starts
        // from nothing.
        doc.ClearSelection2(true);
        if (created.Value is null)
        {
            warnings.Add($"{what} was not dimensioned — AddDimension2 made nothing ({created.Describe()})");
            return null;
        }

        // The first name not in the earlier set is taken as the dimension just placed.
        var added = ViewDimensionReadBack.Of(view).FirstOrDefault(dimension => !known.Contains(dimension.Name));
        if (added.Name is null)
        {
            warnings.Add($"{what} was not dimensioned — no new dimension read back from the view");
            return null;
        }

        // For example, with 25 mm expected, a read-back of 25.008 mm is kept and one of 25.02 mm
        // is deleted.
        if (Math.Abs(added.ValueMm - expectedMm) <= ReadBackToleranceMm)
        {
            return added.Annotation;
        }

        // A dimension that measured something else is removed, so the view never keeps a wrong
        // value.
        ViewDimensionReadBack.Delete(doc, added.Annotation);
        warnings.Add($"{what} was not dimensioned — the dimension read {added.ValueMm:0.###} mm where " +
                     $"{expectedMm:0.###} mm was measured, so it was deleted");
        return null;
    }

    /// <summary>
    /// Selects the bend line's own sketch segment in the view, and falls back to selecting a sketch
    /// segment at the bend line's middle on the sheet.
    /// </summary>
    private static bool SelectBendLine(IModelDoc2 doc, ISelectionMgr? manager, IView flat,
                                       BendLine bendLine, double[] modelToSheet)
    {
        // The bend line's own segment is tried first. Selecting by position at its midpoint is the
        // second way in.
        if (ViewSelection.Select(manager, flat, bendLine.Segment, NoSelectOption, ReplaceSelection))
        {
            return true;
        }

        var at = ViewRegions.OnSheet(modelToSheet, Midpoint(bendLine.EndsM));
        // Any exception thrown by SelectByID2 counts as not selected.
        return ComRead.Attempt("IModelDocExtension.SelectByID2",
                               () => doc.Extension.SelectByID2(string.Empty, ModelSketchSegment,
                                                               at.X, at.Y, 0.0, false, NoSelectOption,
                                                               null, 0)).ValueOr(false);
    }

    // -- seen and measured -------------------------------------------------------------------

    /// <summary>One bend line: its sketch segment and its two ends in metres, model space.</summary>
    private sealed record BendLine(ISketchSegment Segment, double[] EndsM);

    /// <summary>The bend lines of a flat pattern as segments on the sheet.</summary>
    internal static IReadOnlyList<PlaneSegment> BendLinesOnSheet(IView flat, double[] modelToSheet) =>
        BendLinesOf(flat).Select(line =>
        {
            var start = ViewRegions.OnSheet(modelToSheet, line.EndsM);
            // The second end starts at index 3 of the six doubles, so this slice holds the end's
            // x, y and z.
            var end = ViewRegions.OnSheet(modelToSheet, line.EndsM[EndAt..]);
            return new PlaneSegment(start.X, start.Y, end.X, end.Y);
        }).ToList();

    private static List<BendLine> BendLinesOf(IView flat) =>
        (ComRead.Attempt("IView.GetBendLines", () => flat.GetBendLines() as object[]).Value ?? Array.Empty<object>())
                .OfType<ISketchSegment>()
                .Select(segment =>
                {
                    var ends = SketchGeometry.LineInModel(segment);
                    // Segments whose ends cannot be read as a full line are dropped here. Such
                    // segments are still covered by the bend-line count.
                    return ends is null || ends.Length < LineEnds ? null : new BendLine(segment, ends);
                })
                .OfType<BendLine>()
                .ToList();

    /// <summary>One straight outline edge: the entity and its two ends in metres, model space.</summary>
    private sealed record StraightEdge(object Entity, double[] EndsM);

    /// <summary>Every straight edge the view sees across its whole scope.</summary>
    private static List<StraightEdge> StraightEdgesOf(IView view) =>
        VisibleViewGeometry.Read(view, VisibleViewGeometry.WholeView)
                           .SelectMany(scope => scope.Edges)
                           .Select(Straight)
                           .OfType<StraightEdge>()
                           .ToList();

    private static StraightEdge? Straight(EdgeGeometry edge)
    {
        var ends = edge.Ends;
        // An edge that has a circle is turned away before the COM curve is asked anything.
        if (ends is null || ends.Length < LineEnds || edge.Circle is not null)
        {
            return null;
        }

        // An edge without a circle may still be some other curve, so the curve itself is asked.
        return ComRead.Attempt("ICurve.IsLine",
                               () => (edge.Entity as IEdge)?.GetCurve() is ICurve curve && curve.IsLine()).ValueOr(false)
            ? new StraightEdge(edge.Entity, ends)
            : null;
    }

    /// <summary>A bend edge's arc: its centre and radius in millimetres, its axis a unit vector.</summary>
    private static BendArc? ArcOf(object entity)
    {
        int valuesPerCurve = CircleValues;
        var circle = ComRead.Attempt("ICurve.CircleParams", () => (entity as IEdge)?.GetCurve() is ICurve curve
                                                                  && curve.IsCircle()
                                                                      ? curve.CircleParams as double[] : null).Value;
        // Fewer than seven values cannot hold a centre, an axis and a radius, so no arc is made.
        // Only the centre and the radius are converted to millimetres, because the axis is a
        // direction.
        return circle is null || circle.Length < valuesPerCurve
                   ? null
                   : new BendArc(new Vec3(UnitConvert.MetersToMm(circle[0]),
                                          UnitConvert.MetersToMm(circle[1]),
                                          UnitConvert.MetersToMm(circle[2])),
                                 new Vec3(circle[CircleAxisAt], circle[CircleAxisAt + 1], circle[CircleAxisAt + 2]),
                                 UnitConvert.MetersToMm(circle[CircleRadiusAt]));
    }

    /// <summary>A modelspace line in the view's own plane, in millimetres.</summary>
    private static PlaneSegment Seen(double[] modelToSheet, double[] endsM)
    {
        // The first end starts at index 0 of the six doubles and the second at EndAt.
        var (x1, y1) = ViewDirection.InPlaneMm(modelToSheet, endsM, 0);
        var (x2, y2) = ViewDirection.InPlaneMm(modelToSheet, endsM, EndAt);
        return new PlaneSegment(x1, y1, x2, y2);
    }

    /// <summary>An edge's length from its two model-space ends, in millimetres.</summary>
    private static double LengthMm(double[] endsM) =>
        UnitConvert.MetersToMm(new Vec3(endsM[0], endsM[1], endsM[2])
                                   .DistanceTo(new Vec3(endsM[EndAt], endsM[EndAt + 1], endsM[EndAt + 2])));

    /// <summary>
    /// For example, ends at (0, 0, 0) and (0.1, 0.02, 0) metres give a midpoint of (0.05, 0.01, 0).
    /// </summary>
    private static double[] Midpoint(double[] endsM) =>
        new[] { (endsM[0] + endsM[EndAt]) * Half, (endsM[1] + endsM[EndAt + 1]) * Half,
                (endsM[2] + endsM[EndAt + 2]) * Half };

    // -- placement ---------------------------------------------------------------------------

    /// <summary>
    /// Where a dimension between a bend line and an edge is placed — halfway between the bend line's
    /// middle and the foot of that point on the edge's line.
    /// </summary>
    private static SheetPoint TextBetween(double[] modelToSheet, double[] bendMidpointM, double[] edgeEndsM)
    {
        var bend = ViewRegions.OnSheet(modelToSheet, bendMidpointM);
        var edgeStart = ViewRegions.OnSheet(modelToSheet, edgeEndsM);
        var edgeEnd = ViewRegions.OnSheet(modelToSheet, edgeEndsM[EndAt..]);
        // An edge whose two ends coincide on the sheet has no direction to normalise.
        var along = new Vec3(edgeEnd.X - edgeStart.X, edgeEnd.Y - edgeStart.Y, 0).Normalized();
        var foot = new Vec3(bend.X - edgeStart.X, bend.Y - edgeStart.Y, 0);
        // This is how far along the edge's line the bend midpoint's foot falls. It may be negative
        // or longer than the edge, because the line is treated as unbounded.
        double parameter = foot.Dot(along);
        var onLine = new SheetPoint(edgeStart.X + (along.X * parameter), edgeStart.Y + (along.Y * parameter));
        // For example, with an edge from (0, 0) to (0.2, 0) and the bend midpoint at (0.05, 0.03),
        // the foot is (0.05, 0) and the text lands at (0.05, 0.015).
        return new SheetPoint((bend.X + onLine.X) * Half, (bend.Y + onLine.Y) * Half);
    }

    /// <summary>
    /// A thickness dimension's text point: the given point moved by the envelope dimensions' offset
    /// along both sheet axes.
    /// </summary>
    private static SheetPoint OffsetFrom(SheetPoint point) =>
        new(point.X + EnvelopeDimensionWriter.EnvelopeOffsetMetres,
            point.Y + EnvelopeDimensionWriter.EnvelopeOffsetMetres);
}
