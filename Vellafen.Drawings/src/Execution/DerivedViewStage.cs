using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The two derived view kinds that need a sketch on their parent: a detail
/// view is created from a sketched circle with CreateDetailViewAt4, and an
/// auxiliary view from a sketched fold line with CreateAuxiliaryViewAt2. This
/// stage owns the detail/auxiliary policy and their sketch hand-offs.
/// </summary>
internal static class DerivedViewStage
{
    // CreateDetailViewAt4 arguments: circle style, show type and shape
    // intensity at their first values, the second scale term fixed at 1 and
    // no outline options. The view's scale is the spec's when it has one and
    // the parent's otherwise.
    private const int DetailCircleStyle = 0;
    /// <summary>
    /// These constants are passed positionally; their order must follow the CreateDetailViewAt4
    /// argument list at the call below.
    /// </summary>
    private const int DetailShowType = 0;
    private const int DetailShapeIntensity = 0;
    /// <summary>
    /// Passed as the second scale term of the call, so a spec scale of 2 gives 2 : 1.
    /// </summary>
    private const double DetailScaleDenominator = 1.0;
    private const bool FullOutline = false;
    private const bool JaggedOutline = false;
    private const bool NoOutline = false;

    /// <summary>Floor on the sketched detail circle's radius, in sheet metres.</summary>
    private static readonly double MinimumDetailRadiusMetres = UnitConvert.MmToMeters(2);

    // CreateAuxiliaryViewAt2 arguments: not aligned, the arrow shown and not
    // flipped.
    private const bool AuxiliaryAligned = false;
    /// <summary>
    /// Passed positionally to CreateAuxiliaryViewAt2 below, in the order that call expects.
    /// </summary>
    private const bool AuxiliaryShowArrow = true;
    private const bool AuxiliaryFlip = false;

    /// <summary>
    /// Fold-line half length as a multiple of the parent's larger extent:
    /// long enough to cross the whole outline at any fold angle.
    /// </summary>
    private const double FoldLineHalfLengthFactor = 0.6;

    /// <summary>
    /// 10 mm to each side of the parent's centre, used when the outline cannot be read or is very
    /// small.
    /// </summary>
    private const double MinimumFoldLineHalfLengthMetres = 0.010;

    /// <summary>
    /// A detail rides ON its parent: the measured circle is sketched in the
    /// parent view, selected, and CreateDetailViewAt4 creates the detail at
    /// (<paramref name="x"/>, <paramref name="y"/>) with <paramref name="label"/>.
    /// A sketch left behind by a failed creation is removed.
    /// </summary>
    public static DrawingViewStage.ViewAttempt CreateDetailView(
        ISldWorks swApp,
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        IView parent,
        DrawingViewSpec spec,
        double x,
        double y,
        string label,
        List<string> warnings)
    {
        // Both the centre offset and the radius are required; with either missing nothing is
        // sketched and the attempt is rejected rather than refused.
        if (spec.DetailCenterOffset is not { Length: >= 2 } center || spec.DetailRadius is not double radius)
        {
            return DrawingViewStage.ViewAttempt.Rejected(
                "detail view has no measured circle — the plan carried no detailCenterOffset/detailRadius, " +
                "so there is nothing to enclose");
        }
        var parentName = DrawingViewNames.OrPlaceholder(parent);
        // Disposing the scope at the end of the method ends the parent's activation on every
        // return path, including failures.
        using var scope = ActiveViewScope.Activate(drawing, parentName);
        if (!scope.Activated)
        {
            return DrawingViewStage.ViewAttempt.Refused($"could not activate parent view '{parentName}' to sketch the detail circle");
        }
        // The parent is positioned in SHEET space but sketches in VIEW space.
        // Everything metric below is computed in sheet metres and converted
        // through the parent's own transform exactly once.
        var parentSheetPosition = parent.Position as double[] ?? [x, y];
        // The offset and radius are multiplied by the view's scale, so they are taken as
        // model-size values; an offset of 10 at scale 0.5 moves the centre 5 sheet units from the
        // parent's position.
        var sheetToView = ViewSketchSpace.SafeScale(parent.ScaleDecimal);
        var circleCentreSheetX = parentSheetPosition[0] + center[0] * sheetToView;
        var circleCentreSheetY = parentSheetPosition[1] + center[1] * sheetToView;
        // The floor is in sheet metres, so a very small radius still gives a circle of at least 2
        // mm on the sheet.
        var circleRadiusSheet = Math.Max(radius * sheetToView, MinimumDetailRadiusMetres);
        var (centerViewXMetres, centerViewYMetres) = ViewSketchSpace.SheetToView(
            circleCentreSheetX, circleCentreSheetY, parentSheetPosition, sheetToView);
        var (edgeViewXMetres, edgeViewYMetres) = ViewSketchSpace.SheetToView(
            circleCentreSheetX + circleRadiusSheet, circleCentreSheetY, parentSheetPosition, sheetToView);

        // Clearing first leaves the new circle as the only selection the creation call can pick
        // up.
        drawingModelDoc.ClearSelection2(true);
        ISketchSegment? circle;
        // Coordinates are written as given while this capture is open, so snapping cannot move the
        // circle onto nearby geometry.
        using (SketchDbCapture.AtExactCoordinates(swApp, drawingModelDoc.SketchManager))
        {
            circle = drawingModelDoc.SketchManager.CreateCircle(
                centerViewXMetres, centerViewYMetres, 0,
                edgeViewXMetres, edgeViewYMetres, 0);
        }
        if (circle is null)
        {
            return DrawingViewStage.ViewAttempt.Refused($"the detail circle could not be sketched on '{parentName}'");
        }
        // A failed selection only warns; creation is still attempted and its null result handles
        // the failure.
        try { circle.Select4(false, null); }
        catch (Exception selectException)
        {
            warnings.Add(
                $"detail '{label}': the detail circle could not be selected " +
                $"({selectException.GetType().Name}: {selectException.Message}) — CreateDetailViewAt4 may not find it");
        }
        // Without a spec scale the detail takes the parent's scale, drawing at the same size as
        // its parent.
        var scale = spec.Scale ?? sheetToView;
        var detail = drawing.CreateDetailViewAt4(
            x, y, 0, DetailCircleStyle, scale, DetailScaleDenominator, label, DetailShowType,
            FullOutline, JaggedOutline, NoOutline, DetailShapeIntensity) as IView;
        if (detail is null)
        {
            // The circle is removed only when no view was created; on success it stays as the
            // detail's boundary.
            DrawingViewStage.RemoveOrphanSketch(drawingModelDoc, circle, $"detail '{label}'", warnings);
            return DrawingViewStage.ViewAttempt.Refused("CreateDetailViewAt4 created no view from the sketched detail circle");
        }
        return DrawingViewStage.ViewAttempt.Created(detail);
    }

    /// <summary>
    /// An auxiliary view is projected from a FOLD LINE sketched through the
    /// parent: the line runs through the parent's centre at the plan's fold
    /// angle, reaching <see cref="FoldLineHalfLength"/> to either side. It is
    /// selected and CreateAuxiliaryViewAt2 creates the view at
    /// (<paramref name="x"/>, <paramref name="y"/>), not aligned, with the
    /// arrow shown and not flipped. A sketch left behind by a failed creation
    /// is removed.
    /// </summary>
    public static DrawingViewStage.ViewAttempt CreateAuxiliaryView(
        ISldWorks swApp,
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        IView parent,
        DrawingViewSpec spec,
        double x,
        double y,
        string label,
        List<string> warnings)
    {
        // Without a fold angle no sketch is made and the attempt is rejected.
        if (spec.AuxiliaryFoldAngleDegrees is not double foldAngleDegrees)
        {
            return DrawingViewStage.ViewAttempt.Rejected(
                "auxiliary view has no measured fold angle — the plan carried no auxiliaryFoldAngleDegrees, " +
                "so the projection direction is unknown");
        }
        var parentName = DrawingViewNames.OrPlaceholder(parent);
        using var scope = ActiveViewScope.Activate(drawing, parentName);
        if (!scope.Activated)
        {
            return DrawingViewStage.ViewAttempt.Refused($"could not activate parent view '{parentName}' to sketch the fold line");
        }
        // Sheet anchor beside view-space geometry: the fold-line endpoints are
        // computed around the parent's sheet centre in METRES and converted
        // through the parent's own transform once.
        var parentSheetPosition = parent.Position as double[] ?? [x, y];
        var sheetToView = ViewSketchSpace.SafeScale(parent.ScaleDecimal);
        // Measured in sheet units and applied on both sides of the centre, so the full line is
        // twice this length.
        var halfLengthSheet = FoldLineHalfLength(parent);
        // The angle is taken in degrees counter-clockwise from the sheet's x axis; 90 gives a
        // vertical fold line.
        var foldAngle = foldAngleDegrees * Math.PI / 180;
        var directionX = Math.Cos(foldAngle) * halfLengthSheet;
        var directionY = Math.Sin(foldAngle) * halfLengthSheet;
        var (x0, y0) = ViewSketchSpace.SheetToView(
            parentSheetPosition[0] - directionX, parentSheetPosition[1] - directionY,
            parentSheetPosition, sheetToView);
        var (x1, y1) = ViewSketchSpace.SheetToView(
            parentSheetPosition[0] + directionX, parentSheetPosition[1] + directionY,
            parentSheetPosition, sheetToView);
        // Clearing first leaves the fold line as the only selection CreateAuxiliaryViewAt2 can
        // use.
        drawingModelDoc.ClearSelection2(true);
        ISketchSegment? foldLine;
        using (SketchDbCapture.AtExactCoordinates(swApp, drawingModelDoc.SketchManager))
        {
            foldLine = drawingModelDoc.SketchManager.CreateLine(x0, y0, 0, x1, y1, 0);
        }
        if (foldLine is null)
        {
            return DrawingViewStage.ViewAttempt.Refused($"the auxiliary fold line could not be sketched on '{parentName}'");
        }
        // A selection failure only warns; the creation call's null result decides the outcome.
        try { foldLine.Select4(false, null); }
        catch (Exception selectException)
        {
            warnings.Add(
                $"auxiliary '{label}': the fold line could not be selected " +
                $"({selectException.GetType().Name}: {selectException.Message}) — CreateAuxiliaryViewAt2 may not find it");
        }
        var auxiliary = drawing.CreateAuxiliaryViewAt2(x, y, 0, !AuxiliaryAligned, label, AuxiliaryShowArrow, AuxiliaryFlip) as IView;
        if (auxiliary is null)
        {
            // The line is removed only on failure; a created auxiliary view keeps its fold line.
            DrawingViewStage.RemoveOrphanSketch(drawingModelDoc, foldLine, $"auxiliary '{label}'", warnings);
            return DrawingViewStage.ViewAttempt.Refused("CreateAuxiliaryViewAt2 created no view from the sketched fold line");
        }
        return DrawingViewStage.ViewAttempt.Created(auxiliary);
    }

    /// <summary>The fold line's half length: the parent's larger extent times the factor, never below the floor.</summary>
    private static double FoldLineHalfLength(IView parent)
    {
        try
        {
            // A factor of 0.6 on the larger extent gives a full line 1.2 times that extent, longer
            // than the outline's diagonal unless the sides differ by less than about a third.
            if (parent.GetOutline() is double[] outline && outline.Length >= 4)
            {
                var width = Math.Abs(outline[2] - outline[0]);
                var height = Math.Abs(outline[3] - outline[1]);
                return Math.Max(
                    Math.Max(width, height) * FoldLineHalfLengthFactor,
                    MinimumFoldLineHalfLengthMetres);
            }
        }
        catch
        {
            // The outline is best-effort; the floor still gives a usable fold line.
        }
        // Reached both when the outline cannot be read and when it has fewer than four values.
        return MinimumFoldLineHalfLengthMetres;
    }
};
