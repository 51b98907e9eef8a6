/*
 * Turns a drawing program's dimension intents into dimensions on visible view geometry, checks
 * each one, and reports an outcome for every intent. Apply walks the intents in order. It skips
 * kinds handled elsewhere and views that were not created, reads each view's visible edges once,
 * and dispatches by kind to Diameter, Location, Pitch or Length. Those methods pick the edges or
 * silhouettes to select and choose a text position, either from the intent or from a band row per
 * view. Each then hands a select-and-add closure to Author, which activates the view, runs the
 * closure, restores the sheet and reads the new dimension back. Author deletes the dimension if it
 * cannot be read, comes back dangling or misses the expected value, and the shared band-row
 * counter makes intent order decide placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Holds no state of its own; all working state lives in the locals of one Apply call and is passed
/// down to the helpers.
/// </summary>
public static class DimensionIntentAuthor
{
    /// <summary>
    /// Millimetre tolerance between an intent's value and the value read back from the created
    /// dimension; Length also uses it to match edge spacing.
    /// </summary>
    public const double ValueToleranceMm = 0.05;
    /// <summary>
    /// Millimetre tolerance for matching circle diameters, pitch spacing, silhouette spacing and
    /// the alignment of silhouette pairs.
    /// </summary>
    public const double CircleMatchToleranceMm = 0.05;
    /// <summary>
    /// Millimetre tolerance for an edge or silhouette to count as lying on the envelope's minimum
    /// plane.
    /// </summary>
    public const double CoordinateToleranceMm = 0.02;
    /// <summary>
    /// Sheet distance in metres, 12 mm, kept between diameter text and the view outline or the
    /// circle rim.
    /// </summary>
    internal const double DiameterOutsetMetres = 0.012;

    /// <summary>
    /// geometry may be null, which leaves Location without holes or a datum envelope;
    /// firstOffsetMetres and pitchMetres are sheet distances for band rows; warnings is only
    /// appended to.
    /// </summary>
    public static IntentAuthoringReport Apply(
        IModelDoc2 drawingModelDoc, IDrawingDoc drawing, DrawingProgram program,
        IReadOnlyDictionary<string, IView> viewsByPlannedId, ModelGeometryIndex? geometry,
        double firstOffsetMetres, double pitchMetres, List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(drawingModelDoc);
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(viewsByPlannedId);
        ArgumentNullException.ThrowIfNull(warnings);

        var intents = new List<AuthoredIntent>();
        int attempted = 0;
        // Per view id and orientation, the index of the last band row handed out; BandAnchor
        // advances it, so earlier intents sit closer to the view.
        var rows = new Dictionary<(string View, bool Horizontal), int>();
        // Edges are cached by view id, ignoring case, so a view's entities are read once per Apply
        // call however many intents use it.
        var edgeCache = new Dictionary<string, List<ViewEdge>>(StringComparer.OrdinalIgnoreCase);

        foreach (var intent in program.Dimensions)
        {
            // These kinds get no annotation, are not counted as attempted and raise no warning at
            // the end.
            if (intent.Kind is "callout" or "overall" or "angle" or "radius" or "chamfer" or "depth")
            {
                intents.Add(new AuthoredIntent(intent.Id, intent.View, null, null,
                    "not_authored_yet",
                    intent.Kind == "overall" ? "overall extents are authored by the envelope writer"
                    : intent.Kind == "callout" ? "hole callouts are inserted by the callout stage"
                    : intent.Kind + " intents are not authored on geometry yet"));
                continue;
            }

            // A view that was not created is likewise not counted as attempted and produces no
            // warning.
            if (!viewsByPlannedId.TryGetValue(intent.View, out var view))
            {
                intents.Add(new AuthoredIntent(intent.Id, intent.View, null, null, "no_view",
                    $"view {intent.View} was not created"));
                continue;
            }

            // attempted counts every intent that has a created view, including those whose edges
            // then turn out unreadable.
            attempted++;
            if (!edgeCache.TryGetValue(intent.View, out var edges))
            {
                // A failed read is cached as an empty list, so later intents in the same view go
                // straight to no_entities without another query.
                edges = ReadEdges(view) ?? new List<ViewEdge>();
                edgeCache[intent.View] = edges;
            }
            if (edges.Count == 0)
            {
                intents.Add(new AuthoredIntent(intent.Id, intent.View, null, null, "no_entities",
                    $"the visible edges of {intent.View} could not be read"));
                continue;
            }

            // GetOutline gives min x, min y, max x, max y of the view on the sheet in metres; it
            // may be null, and the anchor helpers then fall back to the view position.
            var outline = view.GetOutline() as double[];
            intents.Add(intent.Kind switch
            {
                "size_diameter" => Diameter(drawingModelDoc, drawing, view, intent, edges, outline, warnings),
                "location" => Location(drawingModelDoc, drawing, view, intent, edges, outline, geometry, rows, firstOffsetMetres, pitchMetres, warnings),
                "pitch" => Pitch(drawingModelDoc, drawing, view, intent, edges, outline, rows, firstOffsetMetres, pitchMetres, warnings),
                "size_linear" => Length(drawingModelDoc, drawing, view, intent, edges, outline, rows, firstOffsetMetres, pitchMetres, warnings),
                _ => new AuthoredIntent(intent.Id, intent.View, null, null, "not_authored_yet",
                        intent.Kind + " is not authored on geometry yet"),
            });
        }

        // Counts come from the collected outcomes; placed counts intents that carry an annotation
        // name.
        int verified = intents.Count(i => i.Outcome == "verified");
        int placed = intents.Count(i => i.Annotation != null);
        // Only failures of an actual authoring attempt become warnings; no_view and
        // not_authored_yet stay in the report alone.
        foreach (var i in intents.Where(i => i.Outcome is "no_entities" or "not_created" or "wrong_value" or "dangling"))
            warnings.Add($"dimension {i.IntentId} in {i.View} was not authored: {i.Reason}");

        return new IntentAuthoringReport(attempted, placed, verified, intents);
    }

    // ------------------------------------------------------------------
    // Geometry the views actually show.
    // ------------------------------------------------------------------

    /// <summary>Visible edges of a view with the feature they belong to, a circle match where
    /// there is one, and their curve parameters where they can be read.</summary>
    private static List<ViewEdge>? ReadEdges(IView view)
    {
        // Returns null only when the visible-entity query itself throws; failures on a single edge
        // just leave its feature or curve null.
        var edges = new List<ViewEdge>();
        object? raw;
        try
        {
            // Only true edges are asked for here; silhouettes of curved faces are read separately
            // by ReadLines.
            raw = view.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_Edge);
        }
        catch { return null; }
        foreach (var entity in (raw as object[] ?? Array.Empty<object>()).OfType<Entity>())
        {
            if (entity is not IEdge edge) continue;
            string? feature = null;
            try
            {
                // The feature comes from the first adjacent face that reports a named feature, so
                // an edge shared by two features takes whichever face is listed first.
                if (edge.GetTwoAdjacentFaces2() is object[] faces)
                    foreach (var face in faces.OfType<IFace2>())
                    {
                        if (face.GetFeature() is IFeature f && !string.IsNullOrEmpty(f.Name)) { feature = f.Name; break; }
                    }
            }
            catch { feature = null; }

            double[]? curve = null;
            // The first six curve values are later read as start and end points in model metres;
            // straight-edge filters skip edges that also have circle parameters.
            try { curve = edge.GetCurveParams2() as double[]; } catch { curve = null; }
            // Circle is set from the closed-circle parameters when there are any; code here reads
            // its indexes 0 to 2 as the centre and index 6 as the radius, in metres.
            edges.Add(new ViewEdge(edge, entity, feature, CircularEdge.ClosedParamsOf(edge), curve));
        }
        return edges;
    }

    /// <summary>A visible circle matching the intent: the right feature, the right diameter, and
    /// where a centre is known, the right centre.</summary>
    private static ViewEdge? Circle(List<ViewEdge> edges, string? feature, double? diameterMm, double[]? centreMm = null)
    {
        // Filters narrow step by step. The feature filter falls back to every circle when none
        // carries the feature, but the diameter filter has no fallback. With a centre the nearest
        // circle wins, otherwise the first in entity order.
        var candidates = edges.Where(e => e.Circle is { Length: >= 7 }).ToList();
        if (feature != null)
        {
            var byFeature = candidates.Where(e => string.Equals(e.Feature, feature, StringComparison.Ordinal)).ToList();
            if (byFeature.Count > 0) candidates = byFeature;
        }
        if (diameterMm is { } d)
            candidates = candidates.Where(e => Math.Abs(e.Circle![6] * 2000.0 - d) <= CircleMatchToleranceMm).ToList();
        if (centreMm is { Length: >= 3 })
            candidates = candidates.OrderBy(e => Distance(e.Circle!, centreMm)).ToList();
        return candidates.FirstOrDefault();
    }

    /// <summary>
    /// Compares a centre in model metres with one given in millimetres; the result is in
    /// millimetres.
    /// </summary>
    private static double Distance(double[] circle, double[] centreMm)
    {
        var dx = circle[0] * 1000.0 - centreMm[0];
        var dy = circle[1] * 1000.0 - centreMm[1];
        var dz = circle[2] * 1000.0 - centreMm[2];
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    // ------------------------------------------------------------------
    // Per-kind authoring.
    // ------------------------------------------------------------------

    private static AuthoredIntent Diameter(
        IModelDoc2 doc, IDrawingDoc drawing, IView view, DimensionIntent intent,
        List<ViewEdge> edges, double[]? outline, List<string> warnings)
    {
        // A circle of the feature and diameter is tried first; a revolved rim seen side-on is
        // tried second.
        var circle = Circle(edges, intent.Feature, intent.ValueMm);
        if (circle is not null)
        {
            // An explicit text position wins; otherwise the text goes up and right of both the rim
            // and the outline.
            var (x, y) = TextAnchor(view, intent) ?? LeaderAnchor(view, outline, circle.Circle!);
            return Author(doc, drawing, view, intent, warnings, () =>
            {
                // Select4 with append false replaces any leftover selection, so the diameter
                // applies to this edge alone.
                if (!circle.Entity.Select4(false, null)) return null;
                return doc.AddDiameterDimension2(x, y, 0);
            });
        }

        // A revolved body's rim draws as two straight outlines, never as a circle.
        if (intent.Axis is { } axis && intent.ValueMm is { } across)
        {
            // This fallback needs both an axis and a value; without them the generic no_entities
            // message below is returned.
            var pair = SilhouettePair(view, edges, intent.Feature, axis, across);
            if (pair != null)
            {
                // The third value is the axis the outlines are spaced across; if that axis runs
                // horizontally on the sheet, a horizontal dimension measures the gap.
                bool horizontal = IsHorizontalInView(view, pair.Value.Item3);
                double x, y;
                // With outline (0.10, 0.05, 0.30, 0.20) a horizontal gap gets text at (0.20,
                // 0.038), centred under the view 12 mm below its bottom edge.
                if (outline is { Length: >= 4 })
                    (x, y) = horizontal
                        ? ((outline[0] + outline[2]) / 2, outline[1] - DiameterOutsetMetres)
                        : (outline[0] - DiameterOutsetMetres, (outline[1] + outline[3]) / 2);
                else
                    (x, y) = (0, 0);
                var result = Author(doc, drawing, view, intent, warnings, () =>
                {
                    // The first line replaces the selection and the second is appended; if either
                    // fails, the closure returns null and Author reports not_created.
                    if (!pair.Value.First.Select(false)) return null;
                    if (!pair.Value.Second.Select(true)) return null;
                    return horizontal
                        ? doc.AddHorizontalDimension2(x, y, 0)
                        : doc.AddVerticalDimension2(x, y, 0);
                });
                // The diameter symbol is set only after verification, since a failed dimension has
                // already been deleted by then.
                if (result.Outcome == "verified") MarkDiametric(view, result.Annotation, warnings);
                return result;
            }
            return new AuthoredIntent(intent.Id, intent.View, null, null, "no_entities",
                $"no circle and no pair of outlines {across:0.##} mm apart across the axis of {intent.Feature ?? "the feature"} are visible in {intent.View}");
        }

        return new AuthoredIntent(intent.Id, intent.View, null, null, "no_entities",
            $"no circular edge of {intent.Feature ?? "the feature"} with ⌀{intent.ValueMm:0.##} is visible in {intent.View}");
    }

    /// <summary>
    /// Gathers straight lines from two sources: straight model edges, meaning those with endpoints
    /// and no circle, and silhouettes of curved faces. Each line carries a closure that reselects
    /// it.
    /// </summary>
    private static List<ViewLine> ReadLines(IView view, List<ViewEdge> edges)
    {
        var lines = new List<ViewLine>();

        foreach (var edge in edges.Where(e => e.Ends is { Length: >= 6 } && e.Circle is null))
        {
            var capture = edge;
            lines.Add(new ViewLine(append => capture.Entity.Select4(append, null), edge.Ends!, edge.Feature, false));
        }

        object? raw;
        // If the silhouette query throws, only the real straight edges are returned.
        try { raw = view.GetVisibleEntities2(null, (int)swViewEntityType_e.swViewEntityType_SilhouetteEdge); }
        catch { raw = null; }
        foreach (var silhouette in (raw as object[] ?? Array.Empty<object>()).OfType<ISilhouetteEdge>())
        {
            double[]? start = null, end = null;
            try
            {
                start = silhouette.GetStartPoint()?.ArrayData as double[];
                end = silhouette.GetEndPoint()?.ArrayData as double[];
            }
            catch { start = null; end = null; }
            // A silhouette without two three-value points cannot be placed and is skipped.
            if (start is not { Length: >= 3 } || end is not { Length: >= 3 }) continue;
            string? feature = null;
            try { feature = (silhouette.GetFace() as IFace2)?.GetFeature() is IFeature f ? f.Name : null; } catch { feature = null; }
            var capture = silhouette;
            // The two points are packed into the same six-value start and end layout straight
            // edges use, so SilhouettePair and DatumLine treat both alike.
            var seg = new[] { start[0], start[1], start[2], end[0], end[1], end[2] };
            lines.Add(new ViewLine(append => capture.Select2(append, null), seg, feature, true));
        }

        return lines;
    }

    private static (ViewLine First, ViewLine Second, int Axis)? SilhouettePair(
        IView view, List<ViewEdge> edges, string? feature, int axis, double diameterMm)
    {
        // Keeps lines that change by more than 1e-6 m along the axis and stay constant within 1e-6
        // m on the other two axes, which makes them parallel to it.
        var lines = ReadLines(view, edges).Where(l =>
            Math.Abs(l.Ends![axis + 3] - l.Ends[axis]) > 1e-6
            && GeometryAxis.All.Where(a => a != axis).All(a => Math.Abs(l.Ends[a + 3] - l.Ends[a]) < 1e-6)).ToList();
        // When some line names the feature, lines of other features are dropped, but lines without
        // a feature are kept alongside.
        if (feature != null && lines.Any(l => string.Equals(l.Feature, feature, StringComparison.Ordinal)))
            lines = lines.Where(l => string.Equals(l.Feature, feature, StringComparison.Ordinal) || l.Feature is null).ToList();

        // Across axes are tried in GeometryAxis.All order, and the first matching pair returns
        // with the across axis as its third value.
        foreach (var across in GeometryAxis.All)
        {
            if (across == axis) continue;
            foreach (var a in lines)
            {
                // With axis X and 20 mm wanted, lines at y 0.010 and y -0.010 with equal z differ
                // by 0.020 m, which is 20 mm, so the pair is matched with across Y.
                var other = lines.FirstOrDefault(other =>
                    other != a
                    && Math.Abs(Math.Abs(other.Ends![across] - a.Ends![across]) * 1000.0 - diameterMm) <= CircleMatchToleranceMm
                    && GeometryAxis.All.Where(x => x != axis && x != across)
                        .All(x => Math.Abs(other.Ends[x] - a.Ends![x]) * 1000.0 <= CircleMatchToleranceMm));
                if (other is not null) return (a, other, across);
            }
        }
        return null;
    }

    /// <summary>Mark the rim dimension as a diameter, so the drawing shows it with the diameter symbol.</summary>
    private static void MarkDiametric(IView view, string? name, List<string> warnings)
    {
        // A null name has nothing to match; if no display dimension in the view has that full
        // name, nothing changes and no warning is added.
        if (name == null) return;
        try
        {
            if (view.GetDisplayDimensions() is not object[] raw) return;
            foreach (var record in raw)
            {
                if (record is not IDisplayDimension d) continue;
                // Matched by the dimension's full name, the same name Read reports for a verified
                // dimension.
                if (!string.Equals(d.GetDimension2(0)?.FullName, name, StringComparison.Ordinal)) continue;
                d.Diametric = true;
                return;
            }
        }
        catch (Exception exception) { warnings.Add($"dimension {name} could not be marked diametric: {exception.GetType().Name}: {exception.Message}"); }
    }

    private static AuthoredIntent Location(
        IModelDoc2 doc, IDrawingDoc drawing, IView view, DimensionIntent intent,
        List<ViewEdge> edges, double[]? outline, ModelGeometryIndex? geometry,
        Dictionary<(string View, bool Horizontal), int> rows, double firstOffset, double pitch,
        List<string> warnings)
    {
        // Location dimensions run from the envelope's minimum side to a hole centre along the
        // axis, so the axis is required.
        if (intent.Axis is not { } axis)
            return new AuthoredIntent(intent.Id, intent.View, null, null, "no_entities",
                "the location intent names no axis");

        // Holes come from the model index by exact feature name and must have a position; with no
        // index the list is empty and the circle search uses the feature alone.
        var holes = geometry?.Holes.Where(h => h.FeatureName == intent.Feature && h.Position != null).ToList() ?? new List<IndexedHole>();
        // With several holes, a value and an envelope, the hole whose distance from the envelope
        // minimum is nearest the value wins. Holes 10 and 40 mm from the minimum with 38 wanted
        // differ by 28 and 2, so the 40 mm hole is chosen.
        var hole = holes.Count > 1 && intent.ValueMm is { } wanted && geometry?.Envelope is { } env
            ? holes.OrderBy(h => Math.Abs(Math.Abs(h.Position!.Along(axis) - DraftingGeometryMin(env, axis)) - wanted)).First()
            : holes.FirstOrDefault();
        var position = hole?.Position;
        var centre = position != null ? new[] { position.X, position.Y, position.Z } : null;

        // The chosen hole's diameter and centre narrow the circle search; without a hole both are
        // null.
        var circle = Circle(edges, intent.Feature, hole?.DiameterMm, centre);
        if (circle is null)
            return new AuthoredIntent(intent.Id, intent.View, null, null, "no_entities",
                "no circular edge of " + (intent.Feature ?? "the hole") + " is visible in " + intent.View);

        // A real outline edge on the minimum plane is preferred, and silhouette lines are read
        // only when there is none.
        var datumEdge = DatumEdge(edges, axis, geometry?.Envelope);
        var datumLine = datumEdge is null ? DatumLine(ReadLines(view, edges), axis, geometry?.Envelope) : null;
        if (datumEdge is null && datumLine is null)
            return new AuthoredIntent(intent.Id, intent.View, null, null, "no_entities",
                "no outline edge or silhouette on the datum side along " + GeometryAxis.Name(axis) + " is visible in " + intent.View);

        bool horizontal = IsHorizontalInView(view, axis);
        // TextAnchor short-circuits, so an intent with its own text position consumes no band row.
        var (x, y) = TextAnchor(view, intent) ?? BandAnchor(view, outline, horizontal, rows, intent.View, firstOffset, pitch);
        return Author(doc, drawing, view, intent, warnings, () =>
        {
            // The datum is selected first, replacing any selection, and the circle is appended; a
            // failed selection returns null and becomes not_created.
            if (!(datumEdge != null ? datumEdge.Entity.Select4(false, null) : datumLine!.Select(false))) return null;
            if (!circle.Entity.Select4(true, null)) return null;
            return horizontal ? doc.AddHorizontalDimension2(x, y, 0) : doc.AddVerticalDimension2(x, y, 0);
        });
    }

    private static AuthoredIntent Pitch(
        IModelDoc2 doc, IDrawingDoc drawing, IView view, DimensionIntent intent,
        List<ViewEdge> edges, double[]? outline, Dictionary<(string View, bool Horizontal), int> rows,
        double firstOffset, double pitch, List<string> warnings)
    {
        if (intent.Axis is not { } axis || intent.ValueMm is not { } pitchMm)
            return new AuthoredIntent(intent.Id, intent.View, null, null, "no_entities",
                "the pitch intent names no axis or value");

        // Keeps circles of the named feature plus circles with no feature; when the intent names
        // no feature, every circle counts.
        var circles = edges.Where(e => e.Circle is { Length: >= 7 }
                                       && (intent.Feature == null || string.Equals(e.Feature, intent.Feature, StringComparison.Ordinal) || e.Feature == null)).ToList();
        // Ordered pairs are tried in edge order. The first pair whose centres differ along the
        // axis by the pitch, and whose radii agree within 1e-6 m, wins. Centres at x 0.010 and
        // 0.035 m give 25 mm.
        var pair = circles.SelectMany(a => circles.Where(b => b != a).Select(b => (a, b)))
            .FirstOrDefault(p => Math.Abs(Math.Abs(p.a.Circle![axis] - p.b.Circle![axis]) * 1000.0 - pitchMm) <= CircleMatchToleranceMm
                                 && Math.Abs(p.a.Circle[6] - p.b.Circle[6]) < 1e-6);
        // With no match, FirstOrDefault yields the default tuple, whose first edge is null.
        if (pair.a is null)
            return new AuthoredIntent(intent.Id, intent.View, null, null, "no_entities",
                $"no two circles {pitchMm:0.##} mm apart along {GeometryAxis.Name(axis)} are visible in {intent.View}");

        bool horizontal = IsHorizontalInView(view, axis);
        var (x, y) = TextAnchor(view, intent) ?? BandAnchor(view, outline, horizontal, rows, intent.View, firstOffset, pitch);
        return Author(doc, drawing, view, intent, warnings, () =>
        {
            if (!pair.a.Entity.Select4(false, null)) return null;
            if (!pair.b.Entity.Select4(true, null)) return null;
            return horizontal ? doc.AddHorizontalDimension2(x, y, 0) : doc.AddVerticalDimension2(x, y, 0);
        });
    }

    private static AuthoredIntent Length(
        IModelDoc2 doc, IDrawingDoc drawing, IView view, DimensionIntent intent,
        List<ViewEdge> edges, double[]? outline, Dictionary<(string View, bool Horizontal), int> rows,
        double firstOffset, double pitch, List<string> warnings)
    {
        if (intent.Axis is not { } axis || intent.ValueMm is not { } lengthMm)
            return new AuthoredIntent(intent.Id, intent.View, null, null, "no_entities",
                "the length intent names no axis or value");

        // Only straight edges can bound a length; circular edges are left out.
        var straight = edges.Where(e => e.Ends is { Length: >= 6 } && e.Circle is null).ToList();
        var own = straight.Where(e => intent.Feature == null || string.Equals(e.Feature, intent.Feature, StringComparison.Ordinal)).ToList();
        // Both edges must be constant along the axis, that is, lying across it, and their
        // positions along it must differ by the length. Edges at x 0.005 and 0.045 m bound 40 mm.
        static bool Bounds(ViewEdge a, ViewEdge b, int axis, double lengthMm) =>
            Math.Abs(Math.Abs(a.Ends![axis] - b.Ends![axis]) * 1000.0 - lengthMm) <= ValueToleranceMm
            && Math.Abs(a.Ends![axis] - a.Ends![axis + 3]) < 1e-6
            && Math.Abs(b.Ends![axis] - b.Ends![axis + 3]) < 1e-6;
        // The feature's own edges are paired first.
        var pair = own.SelectMany(a => own.Where(b => b != a).Select(b => (a, b)))
            .FirstOrDefault(p => Bounds(p.a, p.b, axis, lengthMm));
        // When the feature's own edges give no pair, the search widens to every straight edge, so
        // the bounding edges may belong to neighbouring features.
        if (pair.a is null && own.Count > 0)
            pair = straight.SelectMany(a => straight.Where(b => b != a).Select(b => (a, b)))
                .FirstOrDefault(p => Bounds(p.a, p.b, axis, lengthMm));

        // The widening also applies when the named feature shows no straight edges at all.
        if (pair.a is null && intent.Feature != null)
            pair = straight.SelectMany(a => straight.Where(b => b != a).Select(b => (a, b)))
                .FirstOrDefault(p => Bounds(p.a, p.b, axis, lengthMm));

        if (pair.a is null)
            return new AuthoredIntent(intent.Id, intent.View, null, null, "no_entities",
                $"no two edges {lengthMm:0.##} mm apart along {GeometryAxis.Name(axis)} bound {intent.Feature ?? "the feature"} in {intent.View}");

        bool horizontal = IsHorizontalInView(view, axis);
        var (x, y) = TextAnchor(view, intent) ?? BandAnchor(view, outline, horizontal, rows, intent.View, firstOffset, pitch);
        return Author(doc, drawing, view, intent, warnings, () =>
        {
            if (!pair.a.Entity.Select4(false, null)) return null;
            if (!pair.b.Entity.Select4(true, null)) return null;
            return horizontal ? doc.AddHorizontalDimension2(x, y, 0) : doc.AddVerticalDimension2(x, y, 0);
        });
    }

    /// <summary>A straight outline edge lying on the drafting envelope's minimum plane along an
    /// axis; the longest such edge.</summary>
    private static ViewEdge? DatumEdge(List<ViewEdge> edges, int axis, ExtentsMm? envelope)
    {
        // Without an envelope there is no datum plane; its millimetre minimum is turned into
        // metres to compare with edge endpoints.
        if (envelope is null) return null;
        var datum = (axis == 0 ? envelope.MinX : axis == 1 ? envelope.MinY : envelope.MinZ) / 1000.0;
        // Both endpoints must be within 0.02 mm of the plane, so the edge lies in it; the longest
        // such edge is returned.
        return edges.Where(e => e.Ends is { Length: >= 6 } && e.Circle is null
                                && Math.Abs(e.Ends[axis] - datum) * 1000.0 <= CoordinateToleranceMm
                                && Math.Abs(e.Ends[axis + 3] - datum) * 1000.0 <= CoordinateToleranceMm)
            .OrderByDescending(e => Length3(e.Ends!)).FirstOrDefault();
    }

    /// <summary>The envelope minimum plane along an axis, in millimetres.</summary>
    private static double DraftingGeometryMin(ExtentsMm envelope, int axis) =>
        axis == 0 ? envelope.MinX : axis == 1 ? envelope.MinY : envelope.MinZ;

    private static ViewLine? DatumLine(List<ViewLine> lines, int axis, ExtentsMm? envelope)
    {
        // The same test as DatumEdge, applied to lines that may be silhouettes.
        if (envelope is null) return null;
        var datum = (axis == 0 ? envelope.MinX : axis == 1 ? envelope.MinY : envelope.MinZ) / 1000.0;
        return lines.Where(l => Math.Abs(l.Ends![axis] - datum) * 1000.0 <= CoordinateToleranceMm
                                && Math.Abs(l.Ends[axis + 3] - datum) * 1000.0 <= CoordinateToleranceMm)
            .OrderByDescending(l => Length3(l.Ends!)).FirstOrDefault();
    }

    private static double Length3(double[] ends)
    {
        // Straight distance from start to end, used only to rank datum candidates.
        var dx = ends[3] - ends[0];
        var dy = ends[4] - ends[1];
        var dz = ends[5] - ends[2];
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>Does a model axis run horizontally in this view? Read from the view's
    /// model-to-view transform; without one, every axis but Y counts as horizontal.</summary>
    private static bool IsHorizontalInView(IView view, int axis)
    {
        double[]? matrix = null;
        try { matrix = view.ModelToViewTransform?.ArrayData as double[]; } catch { matrix = null; }
        // A missing or short transform makes Y vertical and X and Z horizontal.
        if (matrix == null || matrix.Length < 9) return axis != 1;
        // Takes the first two values of the three-value group at offset three times the axis, read
        // as where that model axis points in sheet x and y.
        var column = axis switch { 0 => new[] { matrix[0], matrix[1] }, 1 => new[] { matrix[3], matrix[4] }, _ => new[] { matrix[6], matrix[7] } };
        // Ties count as horizontal; (0.7, 0.7) is horizontal and (0.2, -0.9) is vertical.
        return Math.Abs(column[0]) >= Math.Abs(column[1]);
    }

    /// <summary>The text position the intent names, relative to the view's position.</summary>
    private static (double X, double Y)? TextAnchor(IView view, DimensionIntent intent)
    {
        // Null when the intent names no position or the view has no position, so the caller falls
        // back to its own anchor.
        if (intent.TextAtMm is not { Length: >= 2 } text) return null;
        if (view.Position is not double[] position || position.Length < 2) return null;
        // With the view at (0.20, 0.15) and text at (30, -10) mm, the text lands at (0.23, 0.14).
        return (position[0] + text[0] / 1000.0, position[1] + text[1] / 1000.0);
    }

    /// <summary>A band row outside the view outline: below the bottom edge for a horizontal
    /// dimension, left of the west edge for a vertical one, one pitch further out per row.</summary>
    private static (double X, double Y) BandAnchor(
        IView view, double[]? outline, bool horizontal,
        Dictionary<(string View, bool Horizontal), int> rows, string viewId,
        double firstOffset, double pitch)
    {
        var key = (viewId, horizontal);
        // The first use of a key stores row 0, then 1, 2 and so on for that view and orientation.
        rows[key] = rows.TryGetValue(key, out var n) ? n + 1 : 0;
        // With firstOffset 0.010 and pitch 0.007, rows 0, 1 and 2 sit 10, 17 and 24 mm outside the
        // outline.
        var offset = firstOffset + rows[key] * pitch;
        if (outline is { Length: >= 4 })
        {
            return horizontal
                ? ((outline[0] + outline[2]) / 2, outline[1] - offset)
                : (outline[0] - offset, (outline[1] + outline[3]) / 2);
        }
        // Without an outline, the offsets are measured from the view's position.
        var pos = view.Position as double[] ?? new[] { 0.0, 0.0 };
        return horizontal ? (pos[0], pos[1] - offset) : (pos[0] - offset, pos[1]);
    }

    /// <summary>Just outside the circle's own rim and the view outline.</summary>
    private static (double X, double Y) LeaderAnchor(IView view, double[]? outline, double[] circle)
    {
        // The centre starts at the view's position and is replaced by the projected circle centre
        // only when the transform has at least 16 values.
        var pos = view.Position as double[] ?? new[] { 0.0, 0.0 };
        double scale = view.ScaleDecimal;
        double[]? matrix = null;
        try { matrix = view.ModelToViewTransform?.ArrayData as double[]; } catch { matrix = null; }
        double cx = pos[0], cy = pos[1];
        if (matrix is { Length: >= 16 })
        {
            // The circle centre in model metres is projected into sheet coordinates by the view's
            // transform.
            var projected = ComponentTransform.TransformPointMeters(matrix, new Vec3(circle[0], circle[1], circle[2]));
            cx = projected.X;
            cy = projected.Y;
        }
        // On-sheet radius is model radius times view scale, plus the outset; a 5 mm radius at
        // scale 1 gives 0.005 + 0.012 = 0.017.
        double radius = circle[6] * scale + DiameterOutsetMetres;
        // Without an outline, the circle's own extent stands in for the view's far corner.
        double outerX = outline is { Length: >= 4 } ? outline[2] : cx + radius;
        double outerY = outline is { Length: >= 4 } ? outline[3] : cy + radius;
        // Up and to the right, clear of the rim in both axes.
        return (Math.Max(outerX, cx + radius) + 0.006, Math.Max(outerY, cy + radius) + 0.006);
    }

    // ------------------------------------------------------------------
    // The only authorship path: activate, add, read back, keep or remove.
    // ------------------------------------------------------------------

    private static AuthoredIntent Author(
        IModelDoc2 doc, IDrawingDoc drawing, IView view, DimensionIntent intent, List<string> warnings, Func<object?> add)
    {
        object? result;
        try
        {
            // If the view cannot be activated, add is never called; the finally block still runs.
            if (!drawing.ActivateView(DrawingViewNames.OrPlaceholder(view)))
                return new AuthoredIntent(intent.Id, intent.View, null, null, "not_created",
                    $"ActivateView refused {DrawingViewNames.OrPlaceholder(view)}, so the dimension would not have landed in it");
            // Clearing first stops selections left by earlier steps from joining this dimension.
            doc.ClearSelection2(true);
            // A null result means a selection in the closure failed or the add call created
            // nothing.
            result = add();
        }
        catch (Exception exception)
        {
            // Any exception from activation or the closure becomes not_created, with its type and
            // message.
            return new AuthoredIntent(intent.Id, intent.View, null, null, "not_created", exception.GetType().Name + ": " + exception.Message);
        }
        finally
        {
            // Runs on every path: it clears the selection and reactivates the current sheet, so
            // the next intent starts from the sheet. Failures here only add warnings.
            try { doc.ClearSelection2(true); } catch (Exception exception) { warnings.Add("ClearSelection2: " + exception.GetType().Name); }
            try
            {
                if (drawing.GetCurrentSheet() is ISheet sheet) drawing.ActivateSheet(sheet.GetName());
            }
            catch (Exception exception) { warnings.Add("ActivateSheet: " + exception.GetType().Name); }
        }

        // Only a display dimension can be read back; any other result, or none, counts as
        // not_created.
        if (result is not IDisplayDimension display)
            return new AuthoredIntent(intent.Id, intent.View, null, null, "not_created",
                result == null ? "the dimension call returned nothing" : "the dimension call returned " + result.GetType().Name + ", not a display dimension");

        var read = Read(display, intent.View, intent.Id);
        if (read is null)
        {
            // Read failed, so the annotation is fetched directly to remove the unverified
            // dimension.
            Delete(doc, Annotation(display), warnings);
            return new AuthoredIntent(intent.Id, intent.View, null, null, "not_created",
                "the dimension was created but could not be read back, so it was removed rather than left unverified");
        }
        // A dangling dimension is removed, but its read value is kept in the report.
        if (read.Value.Dangling)
        {
            Delete(doc, read.Value.Annotation, warnings);
            return new AuthoredIntent(intent.Id, intent.View, null, read.Value.ValueMm, "dangling",
                "the dimension came back dangling and was removed");
        }
        // The value is checked only when the intent gives one; without it, any readable
        // non-dangling dimension is verified.
        if (intent.ValueMm is { } expected && Math.Abs(read.Value.ValueMm - expected) > ValueToleranceMm)
        {
            Delete(doc, read.Value.Annotation, warnings);
            return new AuthoredIntent(intent.Id, intent.View, null, read.Value.ValueMm, "wrong_value",
                $"read {read.Value.ValueMm:0.###} mm, expected {expected:0.###} mm; removed");
        }
        return new AuthoredIntent(intent.Id, intent.View, read.Value.Name, read.Value.ValueMm, "verified", null);
    }

    private static IAnnotation? Annotation(IDisplayDimension display)
    {
        // Null when the annotation cannot be obtained; Delete then does nothing.
        try { return display.GetAnnotation() as IAnnotation; } catch { return null; }
    }

    /// <summary>
    /// Returns null only when there is no dimension object or a call throws; a failing IsDangling
    /// counts as not dangling.
    /// </summary>
    private static DimensionOnView? Read(IDisplayDimension display, string? ownerView, string? intentId)
    {
        try
        {
            var dimension = display.GetDimension2(0);
            if (dimension is null) return null;
            var annotation = Annotation(display);
            bool dangling = false;
            try { dangling = annotation != null && annotation.IsDangling(); } catch { dangling = false; }
            // A blank full name becomes view#intent, with sheet and dimension standing in for a
            // missing view or id.
            return new DimensionOnView(
                string.IsNullOrWhiteSpace(dimension.FullName) ? (ownerView ?? "sheet") + "#" + (intentId ?? "dimension") : dimension.FullName,
                UnitConvert.MetersToMm(dimension.GetSystemValue2("")),
                annotation, dangling);
        }
        catch { return null; }
    }

    private static void Delete(IModelDoc2 doc, IAnnotation? annotation, List<string> warnings)
    {
        if (annotation is null) return;
        try
        {
            doc.ClearSelection2(true);
            // Deletes only if the annotation was selected; swDelete_Children removes its dependent
            // items too.
            if (annotation.Select3(false, null)) doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
        }
        catch (Exception exception) { warnings.Add("deleting a dimension we authored: " + exception.GetType().Name + ": " + exception.Message); }
        finally
        {
            try { doc.ClearSelection2(true); } catch (Exception exception) { warnings.Add("ClearSelection2: " + exception.GetType().Name); }
        }
    }

    /// <summary>
    /// Entity is the selectable handle, Circle is set only for closed circular edges, and Ends
    /// holds curve parameters whose first six are start and end.
    /// </summary>
    private sealed record ViewEdge(IEdge Edge, Entity Entity, string? Feature, double[]? Circle, double[]? Ends);

    /// <summary>A straight view line (a real edge, or a silhouette of a revolved body) that can
    /// be selected again by a closure rather than by its entity handle.</summary>
    private sealed record ViewLine(Func<bool, bool> Select, double[] Ends, string? Feature, bool Silhouette);

    /// <summary>
    /// The value read back in mm, the annotation kept so a rejected dimension can be deleted, and
    /// the dangling flag.
    /// </summary>
    private readonly record struct DimensionOnView(string Name, double ValueMm, IAnnotation? Annotation, bool Dangling);
}
