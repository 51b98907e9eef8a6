using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>What <see cref="SymbolAnnotationStage.Apply"/> managed, per family: geometric-tolerance frames and
/// surface-roughness symbols are counted separately.</summary>
/// <param name="Frames">Geometric-tolerance frames inserted.</param>
/// <param name="Finishes">Surface-roughness symbols inserted.</param>
public readonly record struct SymbolAnnotationResult(int Frames, int Finishes);

/// <summary>
/// Places the plan's <b>feature control frames</b> and <b>roughness symbols</b> beside the views already built,
/// then settles each one clear of the other annotations on the sheet.
/// </summary>
public static class SymbolAnnotationStage
{
    /// <summary>How far, in metres, a symbol sits outside the view it belongs to.</summary>
    private const double SymbolOutsetMetres = 0.014;

    /// <summary>One symbol's lane height along the view, so several beside one view do not print one on the
    /// previous one.</summary>
    private const double LaneStepMetres = 0.012;

    /// <returns>
    /// How many frames and how many roughness symbols were inserted. Every symbol that could not be placed, found
    /// again or settled clear adds a warning instead.
    /// </returns>
    public static SymbolAnnotationResult Apply(
        IModelDoc2 drawingModelDoc,
        IDrawingDoc drawing,
        IReadOnlyList<IView> views,
        DrawingPlan plan,
        ModelGeometryIndex geometry,
        List<string> warnings,
        double[] drawableArea,
        SheetOccupancy occupancy)
    {
        // Frames and finishes share one lane counter, so a roughness symbol stacks below the
        // frames already placed rather than starting again at the top lane.
        int frames = 0;
        int finishes = 0;
        int placedSoFar = 0;

        foreach (PlannedGeometricTolerance frame in plan.GeometricTolerances ?? [])
        {
            // A frame with no host view is warned about and skipped, and it takes up no lane.
            IView? host = HostView(views, geometry, frame.TargetFeature);
            if (host is null)
            {
                warnings.Add($"geometric tolerance: no view was built that could carry the {Describe(frame)} " +
                            "frame, so it was not placed");
                continue;
            }

            (double x, double y) = Anchor(host, placedSoFar, drawableArea);
            // The names are captured before the insert, because SettleClear finds the new
            // annotation as the one missing from this set.
            HashSet<string> before = DrawingViewAnnotations.AnnotationNames(host, out int unnamedBefore);
            DrawingEditResult outcome = DrawingAnnotationInsertOps.AddGeometricTolerance(
                drawingModelDoc, drawing, DrawingViewNames.OrPlaceholder(host), [x, y],
                characteristic: frame.Characteristic,
                toleranceValue: Zone(frame),
                datums: frame.Datums,
                diameterZone: frame.DiameterZone,
                materialCondition: frame.MaterialCondition,
                // No attachment is passed for a frame that names no hole.
                attachToFeature: AttachTo(host, geometry, frame.TargetFeature));
            if (outcome.Success)
            {
                frames++;
                // The lane counter advances only on success, so a failed insert leaves no gap in
                // the stack.
                placedSoFar++;
                // A warning raised while settling does not undo the count: the frame is already on
                // the sheet.
                SettleClear(host, before, unnamedBefore, drawableArea, occupancy, $"the {Describe(frame)} frame", "geometric tolerance", warnings);
            }
            else
            {
                warnings.Add($"geometric tolerance: {outcome.Message}");
            }
        }

        foreach (PlannedSurfaceFinish finish in plan.SurfaceFinishes ?? [])
        {
            IView? host = HostView(views, geometry, finish.TargetFeature);
            if (host is null)
            {
                warnings.Add($"surface finish: no view was built that could carry the Ra {Format(finish.RoughnessRaMicrometres)} " +
                            "symbol, so it was not placed");
                continue;
            }

            (double x, double y) = Anchor(host, placedSoFar, drawableArea);
            HashSet<string> before = DrawingViewAnnotations.AnnotationNames(host, out int unnamedBefore);
            DrawingEditResult outcome = DrawingAnnotationInsertOps.AddSurfaceFinish(
                drawingModelDoc, drawing, DrawingViewNames.OrPlaceholder(host), [x, y],
                Format(finish.RoughnessRaMicrometres));
            if (outcome.Success)
            {
                finishes++;
                placedSoFar++;
                SettleClear(host, before, unnamedBefore, drawableArea, occupancy,
                    $"the Ra {Format(finish.RoughnessRaMicrometres)} symbol", "surface finish", warnings);
            }
            else
            {
                warnings.Add($"surface finish: {outcome.Message}");
            }
        }

        return new(frames, finishes);
    }

    /// <summary>
    ///   <para>Finds the annotation the insertion just wrote and settles it on a clear slot.</para>
    ///   <para>The new annotation is told apart from what was already in the view by <paramref name="before"/>.
    /// Anything that leaves the drawing unchecked or still overlapping is reported as a warning.</para>
    /// </summary>
    /// <param name="subject">who the symbol is — a frame or a roughness symbol — for the warning text.</param>
    /// <param name="family">the symbol family ("geometric tolerance", "surface finish"), for the warning text.</param>
    private static void SettleClear(
        IView host,
        HashSet<string> before,
        int unnamedBefore,
        double[] drawableArea,
        SheetOccupancy occupancy,
        string subject,
        string family,
        List<string> warnings)
    {
        // A nameless annotation cannot be told apart by name, so the wrong one may be settled;
        // this is warned about but still attempted.
        if (unnamedBefore > 0)
        {
            warnings.Add($"{family}: {unnamedBefore} annotation(s) already in the host view would not report a " +
                        $"name, so {subject} was matched against an incomplete before-picture and the symbol whose " +
                        "placement was checked may not be the one just inserted");
        }

        IAnnotation? inserted = DrawingViewAnnotations.NewestAnnotation(host, before);
        if (inserted is null)
        {
            warnings.Add($"{family}: {subject} was inserted but could not be found again to check its placement, " +
                        "so nothing verified whether it prints over a dimension or another symbol");
            return;
        }

        // The infinite limit places no bound on how far the settler may move the annotation.
        AnnotationSettler.Settled outcome = AnnotationSettler.Settle(
            inserted, DrawingViewAnnotations.Outline(host), drawableArea, occupancy,
            double.PositiveInfinity);

        // An outcome this switch does not list adds no warning at all.
        switch (outcome.Outcome)
        {
            case AnnotationSettler.Result.AlreadyClear:
            case AnnotationSettler.Result.Placed:
                return;

            case AnnotationSettler.Result.Unmeasurable:
                warnings.Add($"{family}: {subject} would not report its extent, so it was left " +
                            "where it landed and nothing checked whether it overlaps anything");
                return;

            case AnnotationSettler.Result.NoFreeSlot:
                warnings.Add($"{family}: {subject} overlaps something already on the sheet and no clear slot " +
                            "was free beside its view — move it by hand before releasing");
                return;

            case AnnotationSettler.Result.MoveRejected:
                warnings.Add($"{family}: {subject} needed to move clear of another annotation but " +
                            "SetPosition2 refused the move — it still overlaps");
                return;
        }
    }

    /// <summary>The hole the plan hangs a feature control frame off, found by the feature name the plan gave it.
    /// Only a hole with a diameter and a position is returned; null when the name matches none.</summary>
    internal static IndexedHole? BoreNamed(ModelGeometryIndex? geometry, string? targetFeature)
    {
        if (geometry is null || string.IsNullOrWhiteSpace(targetFeature))
        {
            return null;
        }

        string name = targetFeature.Trim();
        // A hole with a zero diameter or without a position is passed over even if its name
        // matches, because the edge selector needs both.
        return geometry.Holes.FirstOrDefault(hole =>
            hole.DiameterMm > 0.0 && hole.Position is not null &&
            string.Equals(hole.FeatureName, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>How a frame selects the circular edge its leader lands on — supplied only when the plan named a
    /// hole and the host view has known axes. <c>null</c> otherwise: nothing is selected and nothing attached.
    /// The returned function answers 1 when the edge was selected and 0 when it was not.</summary>
    private static System.Func<string, int>? AttachTo(IView host, ModelGeometryIndex? geometry, string? targetFeature)
    {
        IndexedHole? bore = BoreNamed(geometry, targetFeature);
        if (bore is null)
        {
            return null;
        }

        // The horizontal and vertical model axes of this view, used to find the hole's edge in it.
        ViewAxisFrame? frame = StandardViewAxes.For(DrawingReadVocabulary.Orientation(OrientationOf(host)) ?? "");
        if (frame is null)
        {
            return null;
        }

        // The view name passed in is ignored; the selection uses the captured host view, so this
        // result only holds for that view.
        return viewName => ViewCircularEdgeSelector.SelectCircularEdgeAt(
            host, bore.DiameterMm, bore.Position!, frame.HorizontalAxis, frame.VerticalAxis, append: false)
            ? 1
            : 0;
    }

    /// <summary>The frame's tolerance zone as text.</summary>
    private static string? Zone(PlannedGeometricTolerance frame) => Format(frame.ToleranceMm);

    private static string Describe(PlannedGeometricTolerance frame)
    {
        var datums = frame.Datums ?? [];
        // For example, flatness 0.05 with datums A and B reads "Flatness 0.05 | A | B"; with no
        // datums the part after the tolerance is left off.
        return frame.Characteristic + " " + Format(frame.ToleranceMm) + (datums.Count > 0 ? " | " + string.Join(" | ", datums) : "");
    }

    /// <summary>
    /// The view a symbol is fixed to: the first built view that carries centre geometry <i>and</i> looks along
    /// the axis the feature is thinnest in. Falls back to the first carrying view, then to any built view, then to
    /// none.
    /// </summary>
    /// <param name="geometry">the derived index, from which to read the feature's extents; may be null, in which
    /// case the first carrying view is used.</param>
    private static IView? HostView(IReadOnlyList<IView> views, ModelGeometryIndex? geometry, string? targetFeature)
    {
        // Each view is read once here; a view whose orientation cannot be read yields an empty
        // name.
        List<IView> carrying = views.Where(v => ViewDisplayModes.CarriesCenterGeometry(OrientationOf(v))).ToList();

        // With no view carrying centre geometry, the recipe falls back to whichever view it has rather than
        // placing nothing at all.
        if (carrying.Count == 0)
        {
            // The list is copied so that the fallback never aliases the caller's list.
            carrying = [.. views];
        }

        if (carrying.Count == 0)
        {
            return null;
        }

        int? normalAxis = FeatureNormalAxis(geometry, targetFeature);
        if (normalAxis is null)
        {
            return carrying[0];
        }

        // When no carrying view looks along the feature's thin axis, the first carrying view is
        // used.
        return carrying.FirstOrDefault(v => ViewNormalAxis(v) == normalAxis) ?? carrying[0];
    }

    /// <summary>The model axis a feature is thinnest in (0/1/2 = X/Y/Z). Null when the index carries no extents
    /// for the feature.</summary>
    private static int? FeatureNormalAxis(ModelGeometryIndex? geometry, string? targetFeature)
    {
        if (geometry is null || string.IsNullOrWhiteSpace(targetFeature))
        {
            return null;
        }

        ExtentsMm? extents = geometry.Features.FirstOrDefault(f =>
            string.Equals(f.Name, targetFeature.Trim(), StringComparison.OrdinalIgnoreCase))?.Extents;
        if (extents is null)
        {
            return null;
        }

        // Ties go to Z first, then to X over Y; for extents 10, 10, 10 the answer is 2.
        if (extents.LengthZ <= extents.LengthX && extents.LengthZ <= extents.LengthY)
        {
            return 2;
        }

        return extents.LengthX <= extents.LengthY ? 0 : 1;
    }

    private static string OrientationOf(IView view)
    {
        try
        {
            // A leading asterisk is stripped and the name is lower-cased, so "*Front" and "front"
            // match alike.
            return (view.GetOrientationName() ?? "").TrimStart('*').ToLowerInvariant();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>The model axis a built view looks down the normal of (0/1/2 = X/Y/Z), or null for a view it cannot name.</summary>
    private static int? ViewNormalAxis(IView view)
    {
        string? orientation = DrawingReadVocabulary.Orientation(OrientationOf(view));
        if (orientation is null)
        {
            return null;
        }

        return StandardViewAxes.For(orientation)?.NormalAxis;
    }

    /// <summary>Where a symbol is put: beside its view, stacked downward a lane per symbol, and clamped into the
    /// drawable area so it is not pushed off the paper.</summary>
    private static (double X, double Y) Anchor(IView view, int placedSoFar, double[] drawableArea)
    {
        (double x, double y) = Beside(view, placedSoFar);
        if (drawableArea is null || drawableArea.Length < 4)
        {
            return (x, y);
        }

        // This clamp assumes the area is given as [minX, minY, maxX, maxY]. For example, x = -0.01
        // with a minimum of 0.01 becomes 0.01.
        x = Math.Min(Math.Max(x, drawableArea[0]), drawableArea[2]);
        y = Math.Min(Math.Max(y, drawableArea[1]), drawableArea[3]);
        return (x, y);
    }

    /// <summary>Where a symbol is put: off and beside its view — outset from the left edge, one lane per symbol
    /// placed so far — so symbols on the same view do not print one on another.</summary>
    private static (double X, double Y) Beside(IView view, int placedSoFar)
    {
        // GetOutline is [minX, minY, maxX, maxY] in sheet metres.
        try
        {
            if (view.GetOutline() is double[] outline && outline.Length >= 4)
            {
                // Lane n sits n × 12 mm below the top edge, 14 mm left of the view; the third
                // symbol, with placedSoFar = 2, is at maxY − 0.024.
                return (outline[0] - SymbolOutsetMetres, outline[3] - placedSoFar * LaneStepMetres);
            }
        }
        catch
        {
            // Fall through to the recorded Position.
        }

        if (view.Position is double[] position && position.Length >= 2)
        {
            return (position[0] - SymbolOutsetMetres, position[1] - placedSoFar * LaneStepMetres);
        }

        // With neither an outline nor a position, every symbol lands on the same point near the
        // sheet origin and the lanes are not applied.
        return (SymbolOutsetMetres, SymbolOutsetMetres);
    }

    private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
