using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.swconst;
using SWD = SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The pure-geometry reads of SolidWorks sketch entities — points and line end
/// points expressed in the model frame through the sketch's ModelToSketchTransform —
/// and the segment's COM kind and owning-sketch name.
/// </summary>
internal static class SketchGeometry
{
    // The COM kind name of a sketch line.
    public const string LineKind = "swSketchLINE";

    /// <summary>
    /// A model point needs x, y and z; shorter arrays are rejected.
    /// </summary>
    private const int PointLength = 3;

    /// <summary>
    /// A sketch point's position in the model frame, in meters — sketch points
    /// live in the sketch's own frame (a 3D sketch's is the model frame).
    /// </summary>
    public static double[]? PointInModel(SWD.ISketchPoint point) =>
        ComRead.Attempt("ISketchPoint.GetSketch", () => InModel(point.GetSketch(), point)).Value;

    /// <summary>
    /// A sketch line's end points in the model frame, in meters; null when the
    /// segment is not a line or either end is not a usable point.
    /// </summary>
    public static double[]? LineInModel(SWD.ISketchSegment segment) =>
        ComRead.Attempt<double[]?>("ISketchLine.GetStartPoint2", () =>
            segment is SWD.ISketchLine line
            && line.GetStartPoint2() is SWD.ISketchPoint start
            && line.GetEndPoint2() is SWD.ISketchPoint end
            && InModel(segment.GetSketch(), start) is { } startInModel
            && InModel(segment.GetSketch(), end) is { } endInModel
                ? [..startInModel, ..endInModel]
                : null).Value;

    /// <summary>A sketch segment's COM kind — the name of its swSketchSegments_e value.</summary>
    public static string? Kind(SWD.ISketchSegment segment) =>
        ComRead.Attempt("ISketchSegment.GetType", () => ((swSketchSegments_e)segment.GetType()).ToString()).Value;

    /// <summary>A sketch segment's owning sketch's feature name.</summary>
    public static string? SketchName(SWD.ISketchSegment segment) =>
        ComRead.Attempt("ISketchSegment.GetSketch",
            () => DdmReader.NullIfEmpty((segment.GetSketch() as SWD.IFeature)?.Name)).Value;

    /// <summary>
    /// Whether a sketch entity's GetSketch is the given sketch — the segment's
    /// own-versus-projected test (a projected segment belongs to another sketch).
    /// <paramref name="entity"/> is a sketch segment or sketch point; sketches are
    /// matched by feature name plus an identical model transform.
    /// </summary>
    public static bool DrawnIn(object entity, SWD.ISketch? own) =>
        own is not null && ComRead.Attempt("ISketch identity", () =>
            SketchOf(entity) is { } sketch && Same(sketch, own)).OrNull() == true;

    /// <summary>A sketch segment's construction flag; null when unreadable.</summary>
    public static bool? Construction(SWD.ISketchSegment segment) =>
        ComRead.Attempt("ISketchSegment.ConstructionGeometry", () => segment.ConstructionGeometry).OrNull();

    /// <summary>A model-frame point in the sketch's own frame, as sketch-plane coordinates.</summary>
    public static (double X, double Y) InSketch(SWD.ISketch sketch, double[] model)
    {
        // model must hold at least three values; only the sketch-plane x and y are returned and z
        // is dropped.
        var point = ComponentTransform.TransformPointMeters(Transform(sketch), new Vec3(model[0], model[1], model[2]));
        return (point.X, point.Y);
    }

    /// <summary>
    /// A sketch-frame point carried back into the model frame through the inverse of
    /// the sketch's transform, rounded; null when the point or the transform is not usable.
    /// </summary>
    public static double[]? OnTheSheet(SWD.ISketch sketch, double[]? inSketch)
    {
        // A transform with fewer than sixteen values is rejected before it is inverted.
        if (inSketch is not { Length: >= PointLength } point)
            return null;
        return ComRead.Attempt("ISketch.ModelToSketchTransform", () =>
            Transform(sketch) is not { Length: >= 16 } transform
                ? null
                : Rounded(ComponentTransform.InverseTransformPointMeters(transform, new Vec3(point[0], point[1], point[2])))).Value;
    }

    /// <summary>
    /// A point carried THROUGH a transform, rounded; null when the transform or the
    /// point is not usable.
    /// </summary>
    public static double[]? Carried(double[]? transform, double[]? point) =>
        transform is { Length: >= 16 } && point is { Length: >= PointLength }
            ? Rounded(ComponentTransform.TransformPointMeters(transform, new Vec3(point[0], point[1], point[2])))
            : null;

    private static double[] Rounded(Vec3 point) => DdmReader.RoundAll([point.X, point.Y, point.Z]);

    /// <summary>A sketch segment's or point's own sketch.</summary>
    private static SWD.ISketch? SketchOf(object entity) => entity switch
    {
        SWD.ISketchPoint point => point.GetSketch(),
        SWD.ISketchSegment segment => segment.GetSketch(),
        _ => null
    };

    private static bool Same(SWD.ISketch sketch, SWD.ISketch other)
    {
        // The names must match exactly, case included.
        var name = (sketch as SWD.IFeature)?.Name;
        if (!string.Equals(name, (other as SWD.IFeature)?.Name, StringComparison.Ordinal))
            return false;
        // Equal names alone are not enough; the transforms must match value for value too, and a
        // missing transform on either side means no match.
        var transform = Transform(sketch);
        var otherTransform = Transform(other);
        return transform is not null && otherTransform is not null && transform.SequenceEqual(otherTransform);
    }

    /// <summary>A sketch's model-to-sketch transform, or null.</summary>
    private static double[]? Transform(SWD.ISketch sketch) =>
        (sketch.ModelToSketchTransform as SWD.IMathTransform)?.ArrayData as double[];

    private static double[]? InModel(SWD.ISketch? sketch, SWD.ISketchPoint point)
    {
        if (sketch is null)
            return null;
        // The point's coordinates are in the sketch's own frame.
        var inSketch = new Vec3(point.X, point.Y, point.Z);
        // A 3D sketch's entities are already in the model frame, so read the point directly.
        var model = sketch.Is3D()
            ? inSketch
            : ComponentTransform.InverseTransformPointMeters(Transform(sketch), inSketch);
        // Six values for a line come from two such three-value results.
        return DdmReader.RoundAll([model.X, model.Y, model.Z]);
    }
}
