/*
 * Describes the model entity an annotation is attached to as a DdmAttachment. Classify picks which
 * reads to make from the entity's runtime interface, fills in the kind, curve, point, feature and
 * body fields, and reads the component last. Every SolidWorks call goes through ComRead.Attempt,
 * labelled with the member it calls, and only its Value is used. The AttachmentOwner passed in is
 * consulted for silhouette edges alone. MarkViewSketch adds the view-sketch flags to an attachment
 * on its own.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Reference.Ddm;


/// <summary>
/// Reads the geometry a dimension or note is attached to: its kind, curve, component,
/// owning feature and adjacent faces.
/// </summary>
internal static class AttachedEntityReader
{
    internal static DdmAttachment Classify(object entity, AttachmentOwner owner)
    {
        // An entity matching none of the cases keeps Kind "unknown" and gets only its component
        // read, and only if it is an IEntity.
        var attachment = new DdmAttachment { Kind = "unknown" };
        var subject = entity;

        switch (entity)
        {
            case IEdge edge:
                attachment.Kind = "edge";
                DescribeEdge(edge, attachment);
                break;
            case IFace2 face:
                attachment.Kind = "face";
                Own(face, attachment);
                break;
            case IVertex vertex:
                attachment.Kind = "vertex";
                attachment.PointM = DdmReader.RoundAll(ComRead.Attempt("IVertex.GetPoint", () => vertex.GetPoint() as double[]).Value);
                break;
            case ISilhouetteEdge silhouette:
                attachment.Kind = "silhouette";
                // A withheld silhouette returns with only its kind set, so no curve, face or
                // component read is made on it; the owner's reasons say those reads dereference a
                // drawing view the silhouette lacks.
                if (owner.Withholds(silhouette) is not null) return attachment;
                attachment.Curve = CurveKind(SilhouetteGeometry.Curve(silhouette));
                attachment.CurveParams = SilhouetteGeometry.Span(silhouette);
                if (SilhouetteGeometry.Face(silhouette) is { } owningFace)
                {
                    Own(owningFace, attachment);
                    // Switching the subject makes Locate read the component of the owning face
                    // rather than of the silhouette edge.
                    subject = owningFace;
                }
                break;
            case ISketchSegment segment:
                attachment.Kind = "sketch_segment";
                attachment.Curve = SketchGeometry.Kind(segment);
                attachment.CurveParams = SketchGeometry.LineInModel(segment);
                attachment.Sketch = SketchGeometry.SketchName(segment);
                break;
            case ISketchPoint point:
                attachment.Kind = "sketch_point";
                attachment.PointM = SketchGeometry.PointInModel(point);
                break;
        }

        if (subject is IEntity componentBearing) Locate(componentBearing, attachment);
        return attachment;
    }

    /// <summary>
    /// Marks a sketch entity as drawn in the view's own sketch, and a sketch segment's
    /// construction state with it.
    /// </summary>
    internal static void MarkViewSketch(DdmAttachment attachment, object entity, ISketch ownSketch)
    {
        // Leaves the attachment untouched unless the entity is drawn in the given sketch;
        // Construction is set only for segments.
        if (!SketchGeometry.DrawnIn(entity, ownSketch)) return;
        attachment.InViewSketch = true;
        if (entity is ISketchSegment segment) attachment.Construction = SketchGeometry.Construction(segment);
    }

    internal static string? CurveKind(ICurve? curve)
    {
        // Checks run in the order line, circle, ellipse, B-curve; a curve answering none of them
        // is "other", and a null curve gives null with no call made.
        return curve is null ? null : ComRead.Attempt("ICurve.Is*", () =>
            curve.IsLine() ? "line"
          : curve.IsCircle() ? "circle"
          : curve.IsEllipse() ? "ellipse"
          : curve.IsBcurve() ? "bcurve"
          : "other").Value;
    }

    private static void DescribeEdge(IEdge edge, DdmAttachment attachment)
    {
        attachment.Curve = CurveKind(ComRead.Attempt("IEdge.GetCurve", () => edge.GetCurve() as ICurve).Value);
        attachment.CurveParams = DdmReader.RoundAll(ComRead.Attempt("IEdge.GetCurveParams2", () => edge.GetCurveParams2() as double[]).Value);

        var faces = ComRead.Attempt("IEdge.GetTwoAdjacentFaces2", () => edge.GetTwoAdjacentFaces2() as object[]).Value;
        if (faces is null) return;

        foreach (var face in faces.OfType<IFace2>())
        {
            var (feature, featureType) = OwningFeature(face);
            // A face with no feature adds to neither list, and a missing type is stored as an
            // empty string so the two lists stay index-aligned; Body keeps the first non-null body
            // name among the faces.
            if (feature is not null) { attachment.AdjacentFeatures.Add(feature); attachment.AdjacentFeatureTypes.Add(featureType ?? ""); }
            attachment.Body ??= BodyName(face);
        }

        // The first face's feature stands for the edge: with faces owned by features A then B,
        // Feature is A and FeatureType is A's type, with the empty placeholder turned back into
        // null.
        attachment.Feature = attachment.AdjacentFeatures.FirstOrDefault();
        attachment.FeatureType = DdmReader.NullIfEmpty(attachment.AdjacentFeatureTypes.FirstOrDefault());
    }

    private static void Own(IFace2 face, DdmAttachment attachment)
    {
        (attachment.Feature, attachment.FeatureType) = OwningFeature(face);
        attachment.Body = BodyName(face);
    }

    private static (string? Feature, string? Type) OwningFeature(IFace2 face)
    {
        var feature = ComRead.Attempt("IFace2.GetFeature", () => face.GetFeature() as IFeature).Value;
        if (feature is null) return (null, null);
        return (DdmReader.NullIfEmpty(ComRead.Attempt("IFeature.Name", () => feature.Name).Value),
                DdmReader.NullIfEmpty(ComRead.Attempt("IFeature.GetTypeName2", () => feature.GetTypeName2()).Value));
    }

    private static string? BodyName(IFace2 face)
    {
        var body = ComRead.Attempt("IFace2.GetBody", () => face.GetBody() as IBody2).Value;
        return body is null ? null : DdmReader.NullIfEmpty(ComRead.Attempt("IBody2.Name", () => body.Name).Value);
    }

    private static void Locate(IEntity entity, DdmAttachment attachment)
    {
        var component = ComRead.Attempt("IEntity.GetComponent", () => entity.GetComponent() as IComponent2).Value;
        if (component is null) return;

        attachment.Component = DdmReader.NullIfEmpty(ComRead.Attempt("IComponent2.Name2", () => component.Name2).Value);
        // Only the file name of the component's path is kept; the folder is dropped.
        attachment.ComponentPath = DdmReader.NullIfEmpty(Path.GetFileName(ComRead.Attempt("IComponent2.GetPathName", () => component.GetPathName()).Value));
    }
}
