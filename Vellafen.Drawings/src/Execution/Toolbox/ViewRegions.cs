using System.Globalization;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The region a view opens in: a circle centred on an edge the caller named, or on a point the
/// caller gave, and the sketching and selecting of that circle.  Positions come from the view's
/// own projection, and every step declines with a refusal rather than guess, because a region on
/// a drawing is geometry and geometry has no fallback.
/// </summary>
internal static class ViewRegions
{
    /// <summary>
    /// The member names below double as the labels ComRead attaches to a failed call, so a refusal
    /// or log line names the API that failed; renaming them changes that text.
    /// </summary>
    public const string SketchMember = "ISketchManager.CreateCircleByRadius";

    public const string SelectMember = "ISketchSegment.Select4";

    public const string ProjectionMember = "IView.ModelToViewTransform";

    /// <summary>Sheet metres, printed to the millimetre.</summary>
    private const string SheetPointFormat = "0.###";

    /// <summary>Where in the view the region's centre sits and why it sits there, or the reason there is no centre.</summary>
    private sealed record ViewPoint(double X, double Y, string Anchor, string? Refusal);

    /// <summary>
    /// Resolve the caller's circle into view-local metres, along with the place it came from.  Each
    /// refusal names the tool, so the caller can pass it on as it stands.
    /// </summary>
    /// <remarks>
    /// An <c>entityId</c> wins over <c>regionCenterMm</c>: the logical id survives relayout, while
    /// the raw pair of numbers is what a caller who has not looked up the geometry would otherwise
    /// have had to invent.
    /// </remarks>
    public static ViewRegionResolution Resolve(ToolContext context, string tool, DrawingEditRequest request)
    {
        string? viewName = Supplied.Text(request.ViewName);
        if (viewName is null)
        {
            return Refused($"RC-NO-VIEW: {tool}: no view was named, and a region belongs to one view");
        }
        // The view is resolved with no component, so only the view's existence on the sheet is
        // checked here; component matching plays no part in placing a region.
        ViewTarget view = ViewTarget.Resolve(context.Drawing, tool, viewName, component: null);
        if (view.Refusal is not null)
        {
            return new ViewRegionResolution(null, view.Refusal);
        }
        // A resolution without a refusal is still checked for a view, so a null view never reaches
        // the sketching step.
        if (view.View is not { } viewObject)
        {
            return Refused($"RC-NO-VIEW: {tool}: '{viewName}' is not a view on this sheet");
        }

        double radiusMm;
        // There is no default radius: a missing size refuses rather than inventing one, and the
        // value is passed on unchecked, so zero or a negative radius reaches the sketch as given.
        if (request.RegionRadiusMm is { } supplied)
        {
            radiusMm = supplied;
        }
        else
        {
            return Refused($"RC-MISSING-ARGUMENT: {tool}: regionRadiusMm was not given, so the region has no size");
        }

        ViewPoint centre = Centre(tool, viewObject, viewName, request);
        if (centre.Refusal is not null)
        {
            return new ViewRegionResolution(null, centre.Refusal);
        }

        // Millimetres become metres here, so a 25 mm radius is sketched as 0.025.
        double radiusMetres = UnitConvert.MmToMeters(radiusMm);
        return new ViewRegionResolution(
            new ViewRegion(viewObject, viewName, centre.X, centre.Y, radiusMetres, centre.Anchor),
            null);
    }

    /// <summary>
    /// Draw the circle, select it, and state plainly what state the document was left in, both for
    /// the log and for the refusal a caller reads.
    /// </summary>
    /// <remarks>
    /// The selection is cleared before the circle is selected, so the circle is the only thing
    /// selected when this succeeds.
    /// </remarks>
    public static SketchedRegion SketchAndSelect(ISldWorks swApp, IModelDoc2 doc, string tool, ViewRegion region)
    {
        ComRead<ISketchSegment?> drawn = ComRead.Attempt<ISketchSegment?>(SketchMember, () =>
        {
            SketchManager sketches = doc.SketchManager;
            // The capture stays open only for the CreateCircleByRadius call and is disposed when
            // the lambda returns, before the selection step.
            using var db = SketchDbCapture.AtExactCoordinates(swApp, sketches);
            return sketches.CreateCircleByRadius(region.CentreViewX, region.CentreViewY, 0d, region.RadiusViewM);
        });
        // A failed or thrown call and a null segment are both treated as "not sketched", and no
        // circle is handed back in that case.
        ISketchSegment? circle = drawn.Value;
        if (circle is null)
        {
            return new SketchedRegion(null, $"{tool}: {region.Describe()} could not be sketched ({drawn.Describe()})");
        }

        ComRead<bool> selected = ComRead.Attempt(SelectMember, () =>
        {
            // Clearing first means that, on success, the circle is the only selection the next
            // call sees; Select4 with false does not append.
            doc.ClearSelection2(true);
            return circle.Select4(false, null);
        });
        if (!selected.ValueOr(false))
        {
            // The circle is returned even on failure, because it now exists in the document and
            // the caller may need to remove it.
            return new SketchedRegion(circle,
                $"{tool}: {region.Describe()} was sketched but could not be selected ({selected.WhyFalse()}), " +
                "so the call that consumes it would act on whatever was selected before");
        }
        return new SketchedRegion(circle, null);
    }

    /// <summary>The view's sheet rectangle in sheet metres, or the reason there is none.</summary>
    public static ComRead<double[]?> Outline(IView view) =>
        ComRead.Attempt("IView.GetOutline", () => view.GetOutline() as double[]);

    /// <summary>A view's sheet position in metres.</summary>
    public static double[] Position(IView view) =>
        ComRead.Attempt("IView.Position", () => view.Position as double[]).Value!;

    /// <summary>The view's scale as a safe factor, read through <see cref="ViewSketchSpace.SafeScale"/>.</summary>
    public static double Scale(IView view) =>
        ViewSketchSpace.SafeScale(ComRead.Attempt("IView.ScaleDecimal", () => view.ScaleDecimal).ValueOr(0d));

    /// <summary>
    /// The view's own model-to-view transform, read off the view rather than reconstructed, or the
    /// reason it could not be read.
    /// </summary>
    public static ComRead<double[]?> ModelToSheet(IView view) => ComRead.Attempt(
        ProjectionMember,
        () =>
        {
            double[]? data = view.ModelToViewTransform?.ArrayData as double[];
            // A 4x4 transform needs 16 values; anything shorter is reported as unreadable instead
            // of being indexed past its end.
            return data is null || data.Length < 16 ? null : data;
        });

    /// <summary>
    /// <paramref name="modelXyz" /> (metres, model space) on the sheet under
    /// <paramref name="modelToSheet" />.
    /// </summary>
    public static SheetPoint OnSheet(double[] modelToSheet, double[] modelXyz)
    {
        // Only X and Y are kept, so a point's depth along the view direction is dropped when it
        // lands on the sheet.
        Vec3 mapped = ComponentTransform.TransformPointMeters(modelToSheet, new Vec3(modelXyz[0], modelXyz[1], modelXyz[2]));
        return new SheetPoint(mapped.X, mapped.Y);
    }

    private static ViewPoint Centre(string tool, IView view, string viewName, DrawingEditRequest request)
    {
        // The entity id is tried first, so a request carrying both an id and regionCenterMm
        // ignores the coordinates even if the id later refuses.
        if (Supplied.Text(request.EntityId) is { } entityId)
        {
            return EntityCentre(tool, view, viewName, entityId);
        }
        // Only the first two values are used, and fewer than two counts as no centre at all; the
        // numbers are taken as view-local millimetres, so [10, -5] becomes (0.01, -0.005) m.
        if (request.RegionCenterMm is { Length: >= 2 } mm)
        {
            return new ViewPoint(
                UnitConvert.MmToMeters(mm[0]),
                UnitConvert.MmToMeters(mm[1]),
                Anchor: $"[{Millimetres(mm[0])}, {Millimetres(mm[1])}] mm from the centre of '{viewName}'",
                Refusal: null);
        }
        return NoCentre(
            $"RC-NO-REGION: {tool}: send entityId — an edge from list_entities on " +
            $"'{viewName}' — or regionCenterMm; the region has no centre without one of them");
    }

    /// <summary>
    /// The point of the edge an entity id names, carried through the view's own projection onto the
    /// sheet and from there into view-local space.  Declines, with the code and the next step, for
    /// a malformed id, another view's id, a stale or ambiguous one, or an edge whose position cannot
    /// be read or projected.
    /// </summary>
    private static ViewPoint EntityCentre(string tool, IView view, string viewName, string entityId)
    {
        if (!EntityHandle.TryParse(entityId, out EntityHandle handle))
        {
            return NoCentre(
                $"RC-BAD-ENTITY-ID: {tool}: '{entityId}' is not an entity id — " +
                $"list_entities names them as e:<view>:<n>{'~'}<fingerprint>, and the " +
                "fingerprint is what proves the id still names the same edge");
        }
        // The id carries its view's name, so an id copied from another view is refused before any
        // walk of this view's edges.
        if (!handle.IsIn(viewName))
        {
            return NoCentre(
                $"RC-BAD-ENTITY-ID: {tool}: entity '{entityId}' belongs to view " +
                $"'{handle.View}', not '{viewName}'");
        }
        // The walk is limited to edges and to at most 400 of them.
        EntityWalk walk = EntityResolver.Walk(view, viewName, component: null, swViewEntityType_e.swViewEntityType_Edge, 400);
        if (walk.Diagnostic is { } silent)
        {
            return NoCentre($"RC-NO-ENTITY: {tool}: {silent}");
        }
        EntityLookup found = EntityResolver.Find(walk.Entities, handle);
        if (found.Entity is not { } edge)
        {
            return NoCentre(Unresolved(tool, walk, handle, found.Ambiguous));
        }
        // Model metres, the unit the view's transform expects.
        ComRead<double[]?> modelPoint = edge.ModelPoint();
        if (modelPoint.Value is not { } xyz)
        {
            return NoCentre($"RC-NO-ENTITY: {tool}: the position of {edge.Id} could not be read " +
                $"({modelPoint.Describe()}) — anchor the region on an edge, or send regionCenterMm instead");
        }
        // The projection is this view's: another view of the same edge would put the circle over
        // the wrong part of the sheet.
        ComRead<double[]?> projection = ModelToSheet(view);
        if (projection.Value is not { } modelToSheet)
        {
            return NoCentre($"RC-NO-ENTITY: {tool}: {edge.Id} could not be projected onto the sheet " +
                $"({projection.Describe()}) — send regionCenterMm instead");
        }
        SheetPoint onSheet = OnSheet(modelToSheet, xyz);
        ComRead<double[]?> sheetRectangle = Outline(view);
        // The check runs only when the outline reads back with at least four values; an unreadable
        // outline lets the point through unchecked.
        if (sheetRectangle.Value is [_, _, _, _, ..] extent && !Encloses(extent, onSheet))
        {
            // A region centred outside the view would enclose none of it.
            return NoCentre(
                $"RC-REGION-OUTSIDE-VIEW: {tool}: {edge.Id} projects to {Sheet(onSheet.X, onSheet.Y)} m, outside the outline of '{viewName}' " +
                $"({Sheet(extent[0], extent[1])} to {Sheet(extent[2], extent[3])} m) — a region centred there " +
                "would enclose none of the view");
        }
        // Sheet coordinates are turned into view-local ones using the view's position and its safe
        // scale, because the circle is sketched in the view's own space.
        var (viewX, viewY) = ViewSketchSpace.SheetToView(onSheet.X, onSheet.Y, Position(view), Scale(view));
        return new ViewPoint(viewX, viewY, Anchor: edge.Id, Refusal: null);
    }

    private static string Unresolved(string tool, EntityWalk walk, EntityHandle handle, bool ambiguous)
    {
        // A non-ambiguous miss means no edge matched at all, so the advice is to re-read the view
        // rather than to choose between candidates.
        if (!ambiguous)
        {
            return $"RC-STALE-ENTITY: {tool}: no edge of '{walk.View}' is the one '{handle}' names " +
                $"(the view shows {walk.Total}) — the view has changed since list_entities read it; re-run it";
        }
        return $"RC-AMBIGUOUS-ENTITY: {tool}: '{handle}' describes more than one of the edges " +
            $"'{walk.View}' shows and none of them sits at index {handle.Index} any more — re-run list_entities " +
            "and take the id it prints now";
    }

    /// <summary>Whether a sheet point lies inside the closed sheet rectangle (corner order free).</summary>
    public static bool Encloses(double[] outline, SheetPoint point) =>
        point.X >= Math.Min(outline[0], outline[2]) && point.X <= Math.Max(outline[0], outline[2]) &&
        point.Y >= Math.Min(outline[1], outline[3]) && point.Y <= Math.Max(outline[1], outline[3]);

    private static ViewRegionResolution Refused(string refusal) => new(null, refusal);

    /// <summary>
    /// The zero coordinates and empty anchor are never used: a refusal stops the caller before the
    /// point is read.
    /// </summary>
    private static ViewPoint NoCentre(string refusal) => new(0d, 0d, "", refusal);

    /// <summary>
    /// Invariant culture keeps decimal points out of the locale, so refusals read the same on every
    /// machine.
    /// </summary>
    private static string Millimetres(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    private static string Sheet(double x, double y) =>
        $"({x.ToString(SheetPointFormat, CultureInfo.InvariantCulture)}, {y.ToString(SheetPointFormat, CultureInfo.InvariantCulture)})";
}
