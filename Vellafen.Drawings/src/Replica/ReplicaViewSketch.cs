using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Constructed alignment geometry in the replica's views (RFC-0036): the critical
/// points and lines a view's own alignment sketch held in the reference, drawn in the
/// replica's sketch at the model coordinates the reference read, so dimensions can
/// select them.
/// </summary>
internal static class ReplicaViewSketch
{
    // The ordered endpoints of a drawn line in its [x1,y1,z1,x2,y2,z2] extent.
    public const int LineLength = 6;
    private const int PointLength = 3;

    /// <summary>Model coordinates to metres-scale comparison noise.</summary>
    private const double SamePlaceM = 1e-7;

    private const double NoDepth = 0.0;
    private const string How =
        "the view's own sketch entity drawn where the reference's is";

    /// <summary>
    /// Whether an attachment is the view's own sketch's entity. An absent
    /// <c>inViewSketch</c> counts as not.
    /// </summary>
    public static bool Holds(DdmAttachment attachment) =>
        attachment.InViewSketch == true;

    /// <summary>
    /// Draw whatever the reference's view sketch holds that the replica has not yet
    /// (RFC-0036): its critical points at their model coordinates, its lines at theirs,
    /// once only.
    /// </summary>
    public static void Draw(
        ReplicaContext context,
        IView view,
        IEnumerable<DdmAttachment> attachments)
    {
        foreach (var attachment in attachments.Where(Holds))
        {
            // Drawing only what Find misses keeps repeated Draw calls, or duplicate attachments,
            // from stacking a second entity at the same place.
            if (Find(context, view, attachment) == null)
                Create(context, view, attachment);
        }
    }

    /// <summary>
    /// A held line: the entity drawn there earlier, else one drawn now, as construction
    /// geometry when <paramref name="construction"/> is set.
    /// </summary>
    public static ISketchSegment? Line(ReplicaContext context, IView view, double[] line, bool? construction) =>
        FindLine(context, view, line) ?? CreateLine(context, view, line, construction);

    /// <summary>
    /// Register the line segments the view's sketch already holds, at their model
    /// coordinates, so later lookups find them instead of drawing them again.
    /// </summary>
    public static void Know(ReplicaContext context, IView view)
    {
        if (view.GetSketch() is not ISketch sketch ||
            sketch.GetSketchSegments() is not object[] segments)
            return;

        foreach (var segment in segments.OfType<ISketchSegment>())
        {
            var line = SketchGeometry.LineInModel(segment);
            // Segments whose model extent is shorter than six values are not lines here and are
            // left unregistered; FindLine also keeps a segment already known from being added
            // twice.
            if (line is { Length: >= LineLength } &&
                FindLine(context, view, line) == null)
            {
                // Only the first six values are kept, so every registered line has exactly
                // LineLength entries, the length the lookups test for.
                Drawn(context, view).Add(new DrawnSketchEntity(
                    segment,
                    line[..LineLength]));
            }
        }
    }

    /// <summary>
    /// Select the drawn entity a reference's sketch attachment names, or report the
    /// reason it is absent (RFC-0036). The entity appends to the existing selection
    /// when <paramref name="append"/> is set.
    /// </summary>
    public static ReplicaDimensions.Selected Select(
        ReplicaContext context, IView view, DdmAttachment attachment, bool append)
    {
        var entity = Find(context, view, attachment);
        // Anything that is neither a point nor a segment, including a missing entity, counts as
        // not selected.
        var chosen =
            entity is ISketchPoint point ? point.Select4(append, null)
            : entity is ISketchSegment segment ? segment.Select4(append, null)
            : false;
        // On failure the reason names the attachment's kind and the how-text is empty, so callers
        // can tell a miss from a hit.
        return chosen
            ? new ReplicaDimensions.Selected(null, How, false)
            : new ReplicaDimensions.Selected(
                "(" + attachment.Kind + " of the view's own sketch) was not " +
                    "drawn or could not be selected",
                "",
                false);
    }

    /// <summary>
    /// The entity drawn at an attachment's model place: a point by its coordinates (or
    /// a drawn line's end there), a line by its extent.
    /// </summary>
    private static object? Find(ReplicaContext context, IView view, DdmAttachment attachment)
    {
        var drawn = Drawn(context, view);

        // A point attachment wins over its curve: any PointM of three or more values is matched as
        // a point, and CurveParams is then never consulted.
        if (attachment.PointM is { Length: >= PointLength } point)
            return drawn
                .Where(entity => entity.At.Length == PointLength &&
                    SamePlace(entity.At, 0, point, 0))
                .Select(entity => entity.Entity)
                .Concat(
                    drawn.Where(entity => entity.At.Length == LineLength)
                        .SelectMany(entity => EndAt(entity, point)))
                .FirstOrDefault();

        var line = attachment.CurveParams;
        return line is { Length: >= LineLength }
            ? FindLine(context, view, line)
            : null;
    }

    /// <summary>The drawn line at a model place, whichever way it runs.</summary>
    private static ISketchSegment? FindLine(ReplicaContext context, IView view, double[] line) =>
        Drawn(context, view)
            .FirstOrDefault(entity => entity.At.Length == LineLength &&
                SameLine(entity.At, line))
            ?.Entity as ISketchSegment;

    private static void Create(ReplicaContext context, IView view, DdmAttachment attachment)
    {
        if (attachment.PointM is { Length: >= PointLength } point)
        {
            CreatePoint(context, view, point);
            return;
        }

        var line = attachment.CurveParams;
        if (line is { Length: >= LineLength })
            CreateLine(context, view, line, attachment.Construction);
    }

    /// <summary>A critical point at its model coordinates.</summary>
    private static void CreatePoint(
        ReplicaContext context, IView view, double[] point) =>
        InTheSketch<ISketchPoint>(context, view, (sketch, manager) =>
        {
            // The point is placed at depth NoDepth in the sketch plane; only the sketch x and y
            // carry its model position.
            var (x, y) = SketchGeometry.InSketch(sketch, point);
            if (manager.CreatePoint(x, y, NoDepth) is not ISketchPoint created)
                return null;

            // The registry keeps the model coordinates, not the sketch ones, because attachments
            // are matched by where the reference read them.
            Drawn(context, view).Add(new DrawnSketchEntity(
                created, point[..PointLength]));
            return created;
        });

    /// <summary>
    /// A line at its own endpoints, construction geometry when
    /// <paramref name="construction"/> is set (RFC-0036).
    /// </summary>
    private static ISketchSegment? CreateLine(
        ReplicaContext context, IView view, double[] line, bool? construction) =>
        InTheSketch(context, view, (sketch, manager) =>
        {
            var (x1, y1) = SketchGeometry.InSketch(
                sketch, line[..PointLength]);
            var (x2, y2) = SketchGeometry.InSketch(
                sketch, line[PointLength..LineLength]);
            if (manager.CreateLine(x1, y1, NoDepth, x2, y2, NoDepth) is not ISketchSegment created)
                return null;

            // An absent construction flag leaves the line as ordinary geometry.
            if (construction == true)
                created.ConstructionGeometry = true;
            // Registering only after CreateLine succeeds means a failed draw leaves nothing
            // behind, and a later call tries again.
            Drawn(context, view).Add(new DrawnSketchEntity(created, line[..LineLength]));
            return created;
        });

    /// <summary>Run a sketch edit inside the view's own sketch, at exact coordinates.</summary>
    private static T? InTheSketch<T>(
        ReplicaContext context, IView view,
        Func<ISketch, ISketchManager, T?> draw) where T : class
    {
        // A view without its own sketch draws nothing and yields null, which Draw ignores and Line
        // passes on to its caller.
        if (view.GetSketch() is not ISketch sketch)
            return null;

        var manager = context.Doc.SketchManager;
        // The capture scope ends only after the draw has run, so every entity is created at the
        // exact coordinates given rather than moved by the sketcher.
        using var capture = FeatureEngine.Context.SketchDbCapture.AtExactCoordinates(context.Sw, manager);
        return draw(sketch, manager);
    }

    /// <summary>The view's drawn-entity registry, keyed by its own stable name.</summary>
    private static List<DrawnSketchEntity> Drawn(ReplicaContext context, IView view)
    {
        // The registry is shared across calls through the context, so entities stay remembered for
        // as long as the view keeps this name.
        var name = view.GetName2();
        if (!context.ViewSketch.TryGetValue(name, out var drawn))
            context.ViewSketch[name] = drawn = [];
        return drawn;
    }

    /// <summary>
    /// The start or end point of a drawn line that lies at the given point.
    /// </summary>
    private static IEnumerable<object> EndAt(DrawnSketchEntity line, double[] point)
    {
        // Only drawn entities that are ISketchLine have ends to offer; any other registered
        // segment contributes none.
        if (line.Entity is not ISketchLine sketchLine)
            yield break;

        // A zero-length line whose ends coincide can yield both its start and its end, and the
        // caller then takes the first.
        if (SamePlace(line.At, 0, point, 0) &&
            sketchLine.GetStartPoint2() is ISketchPoint start)
            yield return start;
        if (SamePlace(line.At, PointLength, point, 0) &&
            sketchLine.GetEndPoint2() is ISketchPoint end)
            yield return end;
    }

    /// <summary>Two drawn lines are one place whichever way each is oriented.</summary>
    private static bool SameLine(double[] drawn, double[] line) =>
        SamePlace(drawn, 0, line, 0) && SamePlace(drawn, PointLength, line, PointLength) ||
        SamePlace(drawn, 0, line, PointLength) && SamePlace(drawn, PointLength, line, 0);

    /// <summary>
    /// Each of the three axes must agree within SamePlaceM, so points 5e-8 apart on every axis
    /// match, while a 2e-7 gap on any one axis does not.
    /// </summary>
    private static bool SamePlace(double[] a, int from, double[] b, int at) =>
        Enumerable.Range(0, PointLength).All(axis =>
            Math.Abs(a[from + axis] - b[at + axis]) <= SamePlaceM);
}
