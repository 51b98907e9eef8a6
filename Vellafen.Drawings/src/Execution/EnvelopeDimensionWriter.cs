using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The part's overall sizes as drawn dimensions: each envelope extent along a model axis, each turned
/// diameter, and a view's own overall width and height. Every span is read off the geometry the view
/// draws (<see cref="ViewExtremes"/>), dimensioned between the two entities farthest apart, set outside
/// the view's outline, and read back — a dimension that measured something else is taken off again.
/// Also the sums these sizes rest on: which model axes a view shows, and when a stated size states an extent.
/// </summary>
internal static class EnvelopeDimensionWriter
{
    /// <summary>The model's axes, in the order extents are listed (x, y, z).</summary>
    public enum ModelAxis
    {
        X = 0,
        Y = 1,
        Z = 2,
    }

    /// <summary>How far outside a view's outline an envelope dimension's text is set, sheet metres.</summary>
    public const double EnvelopeOffsetMetres = 0.010;

    /// <summary>How much further out each next overall dimension on the same side is set, sheet metres.</summary>
    public const double NextRowMetres = 0.008;

    /// <summary>Two sizes this close, in millimetres, are the same size.</summary>
    public const double MatchToleranceMm = 0.05;

    private const int NoMark = 0;

    /// <summary>What one call placed, and the sizes it was asked for that are still not on the sheet.</summary>
    public sealed record Result(IReadOnlyList<IAnnotation> Created, IReadOnlyCollection<double> StillMissing);

    // -- the sums -------------------------------------------------------------------------------

    /// <summary>Whether two sizes, in millimetres, are the same size.</summary>
    public static bool Matches(double oneMm, double otherMm) => Math.Abs(oneMm - otherMm) <= MatchToleranceMm;

    /// <summary>
    /// Whether a stated size states an extent: the same size, or — on sheet metal — the extent less one
    /// or two sheet thicknesses, the inside size of a flanged part.
    /// </summary>
    public static bool StatesTheExtent(double statedMm, double extentMm, double? sheetThicknessMm) =>
        Matches(statedMm, extentMm)
        || (sheetThicknessMm is > 0 and var thickness
            && (Matches(statedMm + thickness, extentMm) || Matches(statedMm + (2 * thickness), extentMm)));

    /// <summary>The unit direction of a model axis.</summary>
    public static Vec3 UnitVector(ModelAxis axis) => axis switch
    {
        ModelAxis.X => new Vec3(1, 0, 0),
        ModelAxis.Y => new Vec3(0, 1, 0),
        _ => new Vec3(0, 0, 1),
    };

    /// <summary>The two unit directions a diameter turned about model axis <paramref name="axis"/> (0, 1, 2) is measured across.</summary>
    public static IReadOnlyList<Vec3> AcrossTheAxis(int axis) =>
        Enum.GetValues(typeof(ModelAxis)).Cast<ModelAxis>().Where(other => (int)other != axis).Select(UnitVector).ToList();

    /// <summary>A sheet direction carried back through a view's model-to-sheet transform into the model, as a unit vector.</summary>
    public static Vec3 OnTheModel(double[] modelToSheet, Vec3 sheetDirection) =>
        ComponentTransform.InverseTransformDirection(modelToSheet, sheetDirection).Normalized();

    /// <summary>The model axes a standard view kind draws across and up the sheet; null for a view that is not one of the six.</summary>
    public static (ModelAxis, ModelAxis)? ViewAxes(string? kind) =>
        StandardViewAxes.For(kind) is { } frame ? ((ModelAxis)frame.HorizontalAxis, (ModelAxis)frame.VerticalAxis) : null;

    /// <summary>The axes a planned view draws across and up: the ones the plan worked out, else those of its kind.</summary>
    public static (ModelAxis, ModelAxis)? AxesOf(ViewDimensionTarget target) =>
        target.Shown is { } shown ? ((ModelAxis)shown.Across, (ModelAxis)shown.Up) : ViewAxes(target.Kind);

    /// <summary>The model's extents (x, y, z millimetres) a view shows, across first; null when the extents are short.</summary>
    public static IReadOnlyList<double>? ExtentsVisibleIn((ModelAxis, ModelAxis) axes, double[] extentsMm) =>
        extentsMm is { Length: >= 3 } ? [Math.Abs(extentsMm[(int)axes.Item1]), Math.Abs(extentsMm[(int)axes.Item2])] : null;

    /// <summary>
    /// The extents (x, y, z millimetres) none of the printed sizes states, read the way a sheet is read
    /// against its solid (<see cref="PrintedSizes"/>); empty when every extent is stated.
    /// </summary>
    public static IReadOnlyList<double> MissingExtents(
        IReadOnlyList<double> extentsMm, IEnumerable<PrintedSize> printed, RoundFaceAxes roundFaces,
        bool rotationalEnvelope, double? sheetThicknessMm) =>
        PrintedSizes.Read(printed, roundFaces, rotationalEnvelope, sheetThicknessMm).Missing(extentsMm);

    /// <summary>A length in <paramref name="unit"/> as millimetres; an unknown unit is taken as millimetres.</summary>
    public static double ToMillimetres(double value, LinearUnitKind unit) => value * MillimetresPer(unit);

    /// <summary>Millimetres as a length in <paramref name="unit"/>; an unknown unit is taken as millimetres.</summary>
    public static double FromMillimetres(double millimetres, LinearUnitKind unit) => millimetres / MillimetresPer(unit);

    private static double MillimetresPer(LinearUnitKind unit) => unit switch
    {
        LinearUnitKind.Inches or LinearUnitKind.InchesDecimal or LinearUnitKind.InchesFractional => 25.4,
        LinearUnitKind.Centimetres => 10.0,
        LinearUnitKind.Metres => 1000.0,
        LinearUnitKind.Feet or LinearUnitKind.FeetInches => 304.8,
        _ => 1.0,
    };

    // -- the writers ----------------------------------------------------------------------------

    /// <summary>
    /// The envelope extents outstanding on a view, the one along its across axis first: each is
    /// dimensioned between the view's farthest entities along that axis. A zero extent is not asked
    /// for. An extent as thick as the sheet is left to the sheet-metal stage, which states the
    /// thickness once; on a rotational envelope two equal extents are one diameter, stated once.
    /// </summary>
    public static Result Apply(
        IModelDoc2 drawingModelDoc, IDrawingDoc drawing, IView view, string viewId,
        (ModelAxis, ModelAxis) viewAxes, IReadOnlyList<double> outstanding, RoundFaceAxes roundFaces,
        List<string> warnings, bool rotationalEnvelope = false, double? sheetThicknessMm = null)
    {
        var created = new List<IAnnotation>();
        var missing = new List<double>();
        var axes = new[] { viewAxes.Item1, viewAxes.Item2 };
        var geometry = new ViewGeometry(view, viewId, warnings);
        for (int index = 0; index < Math.Min(axes.Length, outstanding.Count); index++)
        {
            double extentMm = outstanding[index];
            if (extentMm <= 0) continue;
            if (sheetThicknessMm is { } thickness && Matches(extentMm, thickness)) continue;
            if (index == 1 && rotationalEnvelope && outstanding[0] > 0 && Matches(outstanding[0], extentMm)
                && roundFaces.StatedByADiameter(extentMm) is not null)
            {
                continue;
            }
            bool horizontal = index == 0;
            var placed = PlaceSpan(drawingModelDoc, drawing, view, viewId, geometry, UnitVector(axes[index]), extentMm,
                horizontal, created.Count, $"{viewId}: the {extentMm:0.###} mm overall {axes[index]} extent", warnings);
            if (placed is null) missing.Add(extentMm);
            else created.Add(placed);
        }
        return new Result(created, missing);
    }

    /// <summary>
    /// The turned diameters a view shows side-on — its turning axis lies in the view's plane — each
    /// dimensioned across the other in-plane axis and printed with the diameter sign, largest first.
    /// A view that looks along the turning axis, or a part with none, states none of them.
    /// </summary>
    public static Result ApplyTurnedDiameters(
        IModelDoc2 drawingModelDoc, IDrawingDoc drawing, IView view, string viewId,
        (ModelAxis, ModelAxis) viewAxes, int? turningAxis, IReadOnlyList<double> diametersMm,
        RoundFaceAxes roundFaces, List<string> warnings)
    {
        if (turningAxis is not { } turning
            || ((int)viewAxes.Item1 != turning && (int)viewAxes.Item2 != turning))
        {
            return new Result([], diametersMm.ToList());
        }

        // The diameter is measured across the in-plane axis that is not the turning axis.
        bool acrossIsHorizontal = (int)viewAxes.Item2 == turning;
        var across = acrossIsHorizontal ? viewAxes.Item1 : viewAxes.Item2;
        var created = new List<IAnnotation>();
        var missing = new List<double>();
        var geometry = new ViewGeometry(view, viewId, warnings);
        foreach (double diameter in diametersMm.OrderByDescending(value => value))
        {
            // A diameter no turned face shows is not a turned diameter of this part's axis.
            if (roundFaces != RoundFaceAxes.Unknown && roundFaces.StatedByADiameter(diameter) is null)
            {
                missing.Add(diameter);
                continue;
            }
            var placed = PlaceSpan(drawingModelDoc, drawing, view, viewId, geometry, UnitVector(across), diameter,
                acrossIsHorizontal, created.Count, $"{viewId}: the Ø{diameter:0.###} mm turned diameter", warnings);
            if (placed is null)
            {
                missing.Add(diameter);
                continue;
            }
            if (placed.GetSpecificAnnotation() is IDisplayDimension display
                && !ComRead.Attempt("IDisplayDimension.SetText",
                    () => display.SetText((int)swDimensionTextParts_e.swDimensionTextPrefix, "<MOD-DIAM>")).ValueOr(false))
            {
                warnings.Add($"{viewId}: the {diameter:0.###} mm turned diameter is dimensioned, but SolidWorks would not " +
                             "print the diameter sign before it — add it before release");
            }
            created.Add(placed);
        }
        return new Result(created, missing);
    }

    /// <summary>
    /// A view's own overall width and height, as the plan asked: the widest span its geometry reaches
    /// across the sheet and up it, dimensioned outside its outline.
    /// </summary>
    public static Result ApplyAcross(
        IModelDoc2 drawingModelDoc, IDrawingDoc drawing, IView view, string viewId, ViewOverallSize size,
        RoundFaceAxes roundFaces, List<string> warnings)
    {
        var created = new List<IAnnotation>();
        var missing = new List<double>();
        if (ViewRegions.ModelToSheet(view).Value is not { } modelToSheet)
        {
            warnings.Add($"{viewId}: its overall size was not stated — the view's orientation could not be read");
            return new Result(created, missing);
        }
        var geometry = new ViewGeometry(view, viewId, warnings);
        foreach (var (wanted, horizontal, sheetDirection) in new[]
                 {
                     (size.Horizontal, true, new Vec3(1, 0, 0)),
                     (size.Vertical, false, new Vec3(0, 1, 0)),
                 })
        {
            if (!wanted) continue;
            var along = OnTheModel(modelToSheet, sheetDirection);
            if (ViewExtremes.Widest(geometry.Whole, along, out var unmeasured) is not { } widest)
            {
                warnings.Add($"{viewId}: its overall {(horizontal ? "width" : "height")} was not stated — {unmeasured}");
                continue;
            }
            var placed = PlaceSpan(drawingModelDoc, drawing, view, viewId, geometry, along, widest.SpanMm, horizontal,
                created.Count, $"{viewId}: the {widest.SpanMm:0.###} mm overall {(horizontal ? "width" : "height")}", warnings);
            if (placed is null) missing.Add(widest.SpanMm);
            else created.Add(placed);
        }
        return new Result(created, missing);
    }

    // -- placing one span -----------------------------------------------------------------------

    /// <summary>A view's visible geometry, read per component and whole, each once and only when asked.</summary>
    private sealed class ViewGeometry
    {
        private readonly Lazy<List<ScopeGeometry>> _perComponent;
        private readonly Lazy<List<ScopeGeometry>> _whole;

        public ViewGeometry(IView view, string viewId, List<string> warnings)
        {
            _perComponent = new Lazy<List<ScopeGeometry>>(
                () => VisibleViewGeometry.Read(view, VisibleViewGeometry.Scopes(view, viewId, warnings)));
            _whole = new Lazy<List<ScopeGeometry>>(() => VisibleViewGeometry.Read(view, VisibleViewGeometry.WholeView));
        }

        public List<ScopeGeometry> PerComponent => _perComponent.Value;

        public List<ScopeGeometry> Whole => _whole.Value;
    }

    /// <summary>
    /// Finds the two entities a span of <paramref name="wantedMm"/> runs between along
    /// <paramref name="along"/>, selects them, adds a horizontal or vertical dimension outside the
    /// outline (<paramref name="row"/> rows out) and keeps it only when it reads back the wanted size.
    /// </summary>
    private static IAnnotation? PlaceSpan(
        IModelDoc2 doc, IDrawingDoc drawing, IView view, string viewId, ViewGeometry geometry, Vec3 along,
        double wantedMm, bool horizontal, int row, string what, List<string> warnings)
    {
        var extremes = ViewExtremes.Spanning(geometry.PerComponent, () => geometry.Whole, along, wantedMm);
        if (extremes is not { } span || !Matches(span.SpanMm, wantedMm))
        {
            extremes = ViewExtremes.PairSpanning(geometry.PerComponent, along, wantedMm, out var why);
            if (extremes is not { } pair)
            {
                warnings.Add($"{what} was not dimensioned — no two entities the view draws lie that far apart" +
                             (why is null ? "" : $" ({why})"));
                return null;
            }
            span = pair;
        }
        if (DrawingViewAnnotations.Outline(view) is not { Length: >= 4 } outline)
        {
            warnings.Add($"{what} was not dimensioned — the view's outline could not be read");
            return null;
        }

        var known = ViewDimensionReadBack.Of(view).Select(dimension => dimension.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        double offset = EnvelopeOffsetMetres + (row * NextRowMetres);
        var (x, y) = horizontal
            ? (RectGeometry.CentreX(outline), outline[1] - offset)
            : (outline[0] - offset, RectGeometry.CentreY(outline));
        object? added;
        using (var activation = ActiveViewScope.Activate(drawing, DrawingViewNames.OrPlaceholder(view), warnings))
        {
            if (!activation.Activated)
            {
                warnings.Add($"{what} was not dimensioned — the view could not be activated");
                return null;
            }
            doc.ClearSelection2(true);
            var manager = doc.SelectionManager as ISelectionMgr;
            if (!ViewSelection.Select(manager, view, span.Min, NoMark, false)
                || !ViewSelection.Select(manager, view, span.Max, NoMark, true))
            {
                doc.ClearSelection2(true);
                warnings.Add($"{what} was not dimensioned — its two ends could not be selected");
                return null;
            }
            added = ComRead.Attempt(horizontal ? "IModelDoc2.AddHorizontalDimension2" : "IModelDoc2.AddVerticalDimension2",
                () => horizontal ? (object)doc.AddHorizontalDimension2(x, y, 0) : doc.AddVerticalDimension2(x, y, 0)).Value;
            doc.ClearSelection2(true);
        }
        if (added is null)
        {
            warnings.Add($"{what} was not dimensioned — SolidWorks made no dimension between its two ends");
            return null;
        }

        var read = ViewDimensionReadBack.Of(view).FirstOrDefault(dimension => !known.Contains(dimension.Name));
        if (read.Name is null || read.Annotation is null)
        {
            warnings.Add($"{what} was not dimensioned — no new dimension read back from the view");
            return null;
        }
        if (!Matches(read.ValueMm, wantedMm))
        {
            ViewDimensionReadBack.Delete(doc, read.Annotation);
            warnings.Add($"{what} was not dimensioned — the dimension read {read.ValueMm:0.###} mm, so it was taken off again");
            return null;
        }
        return read.Annotation;
    }
}
