using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Inserts a hole table into a drawing view.
///
/// SOLIDWORKS draws the table from a selection, so the selection is made of four things: a corner
/// vertex as the origin, a flat face with holes in it, and the two model edges that leave that
/// corner - one along the view's horizontal axis, one along its vertical one. A layout that does not
/// lead to such a corner is refused rather than given a table measured from the wrong place.
///
/// It is also refused before anything is selected when no hole table template can be found, because
/// inserting a table without a template faults SOLIDWORKS.
/// </summary>
internal static class HoleTableWriter
{
    // Selection marks, one per thing the table reads off.
    private const int OriginMark = 1;
    private const int HoleFaceMark = 2;
    private const int XAxisMark = 4;
    private const int YAxisMark = 8;

    // Passed as the table's datum label.
    private const string TagsStartWhereTheTemplateSays = "";

    // How closely a face's normal has to point toward the viewer for the face to count as facing it.
    private const double FacingCosine = 0.99;

    // Two points are the same when every coordinate agrees to within this.
    private const double SamePointMetres = 1e-6;

    // The table corner placed at the insertion point.
    private const swBOMConfigurationAnchorType_e InsertedCorner = swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopLeft;

    /// <summary>
    /// Inserts the table with its top-left corner at <paramref name="topLeftM"/>, or says why it
    /// could not.
    /// </summary>
    public static HoleTableInsert Insert(
        ISldWorks swApp, IModelDoc2 doc, IView view, string viewKind, ViewAxisFrame? drawnIn, double[] topLeftM)
    {
        // Before the selection, because inserting a table without a template faults SOLIDWORKS.
        string? template = TableTemplateLocator.ResolveFor(swApp, TableTemplateLocator.Hole);
        // An empty path is refused the same way as no path.
        if (template == null || template.Length <= 0)
        {
            return HoleTableInsert.Refused("SOLIDWORKS lists no hole table template ("
                                           + TableTemplateLocator.Hole.Extension + ") under Options → File Locations, "
                                           + "and inserting one without a template faults SOLIDWORKS");
        }

        // Only a view with an axis frame has the normal and in-plane axes needed to pick a facing
        // face and a corner.
        if (drawnIn is not { } frame)
        {
            return HoleTableInsert.Refused("its view is a " + viewKind + " view, which does not look along a model axis");
        }

        // A face without holes in it is excluded rather than counted as an empty table.
        HoledFace? best = FaceWithTheMostHoles(view, frame);
        if (best == null)
        {
            return HoleTableInsert.Refused("its view shows no flat face with a hole in it");
        }

        // The corner to measure from, chosen by the view's own axis signs.
        Corner? corner = SquareCornerOf(best, frame);
        if (corner == null)
        {
            return HoleTableInsert.Refused("the face with the holes has no square corner to measure them from");
        }

        // Any selection the user left behind would otherwise be read by InsertHoleTable2 as part
        // of the table's input.
        doc.ClearSelection2(true);
        try
        {
            var manager = doc.SelectionManager as ISelectionMgr;
            // The origin is selected first without append, so it starts a fresh selection. The
            // other three are added onto it. The first refusal stops the rest, and the finally
            // block still clears whatever was selected.
            if (!ViewSelection.Select(manager, view, corner.Origin, OriginMark, append: false)
                || !ViewSelection.Select(manager, view, best.Face, HoleFaceMark, append: true)
                || !ViewSelection.Select(manager, view, corner.XAxis, XAxisMark, append: true)
                || !ViewSelection.Select(manager, view, corner.YAxis, YAxisMark, append: true))
            {
                return HoleTableInsert.Refused("SOLIDWORKS refused the origin, the face or an axis edge as a selection");
            }

            var inserted = ComRead.Attempt("IView.InsertHoleTable2", () =>
                (object)view.InsertHoleTable2(
                    false,
                    topLeftM[0], topLeftM[1],
                    (int)InsertedCorner,
                    TagsStartWhereTheTemplateSays,
                    template) as ITableAnnotation);
            // A null result, or a call that threw inside ComRead, becomes a refusal that carries
            // the failure's description instead of an exception.
            return inserted.Value is { } table
                ? new HoleTableInsert(table, Missing: null)
                : HoleTableInsert.Refused("InsertHoleTable2 gave no table (" + inserted.Describe() + ")");
        }
        finally
        {
            // Leave no selection behind for whatever runs next.
            doc.ClearSelection2(true);
        }
    }

    private static HoledFace? FaceWithTheMostHoles(IView view, ViewAxisFrame frame)
    {
        int towardTheViewer = StandardViewAxes.OutOfScreenSign(frame);
        return EntityResolver.VisibleOnceDrawn(view, swViewEntityType_e.swViewEntityType_Face)
                   .Entities.OfType<IFace2>()
                   .Where(face => IsPlanar(face) && Faces(face, frame.NormalAxis, towardTheViewer))
                   .Select(HoledFaceOf)
                   .Where(face => face.Holes > 0)
                   .OrderByDescending(face => face.Holes)
                   .FirstOrDefault();
    }

    private static HoledFace HoledFaceOf(IFace2 face)
    {
        IReadOnlyList<IEdge> edges = EdgesOf(face);
        // Every closed circular edge on the face counts as one hole. A face with only round outer
        // boundaries therefore still scores.
        int holes = edges.Count(edge => CircularEdge.ClosedParamsOf(edge) != null);
        return new HoledFace(face, edges, holes);
    }

    /// <summary>
    /// The corner where a straight edge along the view's horizontal axis meets one along its vertical
    /// axis. Of all such corners, the one lowest along the view's horizontal and vertical signs wins.
    /// </summary>
    private static Corner? SquareCornerOf(HoledFace face, ViewAxisFrame frame)
    {
        var segments = face.Edges.Select(SegmentOf).OfType<Segment>().ToList();
        List<Segment> yEdges = segments.Where(segment => RunsAlong(segment, frame.VerticalAxis)).ToList();

        // Each horizontal edge offers both ends; an end counts as a corner only when a vertical
        // edge starts or ends there. The corner with the smallest signed sum wins. With both signs
        // +1, end (0.02, 0.01) scores 0.03 and beats (0.05, 0.01) at 0.06.
        return segments.Where(segment => RunsAlong(segment, frame.HorizontalAxis))
                       .SelectMany(x => x.Ends(), (x, end) => new { x, end })
                       .Select(pair => new { pair, y = yEdges.FirstOrDefault(candidate => candidate.Touches(pair.end.Item2)) })
                       .Where(a => a.y is not null)
                       .OrderBy(a =>
                           (frame.HorizontalSign * a.pair.end.Item2[frame.HorizontalAxis]) +
                           (frame.VerticalSign * a.pair.end.Item2[frame.VerticalAxis]))
                       .Select(a => new Corner(a.pair.end.Item1, a.pair.x.Edge, a.y!.Edge))
                       .FirstOrDefault();
    }

    /// <summary>
    /// Whether the edge's travel is along one model axis and not the others.
    /// </summary>
    private static bool RunsAlong(Segment segment, int axis)
    {
        double[] delta = GeometryAxis.All.Select(index => segment.EndPoint[index] - segment.StartPoint[index]).ToArray();
        // The edge must move more than SamePointMetres along the axis and no more than that along
        // the other two. A slightly skewed edge is not taken as an axis edge.
        return Math.Abs(delta[axis]) > SamePointMetres
               && GeometryAxis.All.Where(index => index != axis).All(index => Math.Abs(delta[index]) <= SamePointMetres);
    }

    /// <summary>
    /// Whether two three-number points name the same spot.
    /// </summary>
    private static bool Same(double[] a, double[] b) =>
        GeometryAxis.All.All(index => Math.Abs(a[index] - b[index]) <= SamePointMetres);

    /// <summary>
    /// A straight edge with its two vertices and their points, or null for anything else.
    /// </summary>
    private static Segment? SegmentOf(IEdge edge)
    {
        // Anything that is not a straight line, including arcs and an edge whose curve cannot be
        // read, is dropped here. This leaves only line segments as axis edge candidates.
        if (!ComRead.Attempt("ICurve.IsLine", () => edge.GetCurve() is ICurve curve && curve.IsLine()).ValueOr(false))
        {
            return null;
        }

        IVertex? start = ComRead.Attempt("IEdge.GetStartVertex", () => edge.GetStartVertex() as IVertex).Value;
        IVertex? end = ComRead.Attempt("IEdge.GetEndVertex", () => edge.GetEndVertex() as IVertex).Value;
        // Closed edges can have no start or end vertex, so they never become segments.
        if (start == null || end == null)
        {
            return null;
        }

        if (PointOf(start) is not { } startPoint || PointOf(end) is not { } endPoint)
        {
            return null;
        }

        return new Segment(edge, start, startPoint, end, endPoint);
    }

    private static double[]? PointOf(IVertex vertex)
    {
        double[]? point = ComRead.Attempt("IVertex.GetPoint", () => vertex.GetPoint() as double[]).Value;
        // Fewer than three coordinates would break the per-axis indexing in RunsAlong and Same.
        return point != null && point.Length >= 3 ? point : null;
    }

    /// <summary>
    /// An unreadable edge list yields an empty list. Such a face counts zero holes and is excluded.
    /// </summary>
    private static IReadOnlyList<IEdge> EdgesOf(IFace2 face) =>
        ComRead.Attempt("IFace2.GetEdges", () => face.GetEdges() as object[]).Value
               ?.OfType<IEdge>().ToList() ?? new List<IEdge>();

    private static bool IsPlanar(IFace2 face) =>
        ComRead.Attempt("ISurface.IsPlane", () => face.GetSurface() is ISurface surface && surface.IsPlane()).ValueOr(false);

    private static bool Faces(IFace2 face, int axis, int sign)
    {
        double[]? normal = ComRead.Attempt("IFace2.Normal", () => face.Normal as double[]).Value;
        // The face counts only when the normal component along the view axis, times the
        // out-of-screen sign, reaches 0.99. That is about 8 degrees of tilt at most. A face turned
        // away from the viewer scores negative and is dropped.
        return normal != null && normal.Length >= 3 && normal[axis] * sign >= FacingCosine;
    }

    private sealed record HoledFace(IFace2 Face, IReadOnlyList<IEdge> Edges, int Holes);

    private sealed record Segment(IEdge Edge, IVertex Start, double[] StartPoint, IVertex End, double[] EndPoint)
    {
        public IEnumerable<(IVertex Vertex, double[] Point)> Ends()
        {
            yield return (Start, StartPoint);
            yield return (End, EndPoint);
        }

        public bool Touches(double[] point) => Same(StartPoint, point) || Same(EndPoint, point);
    }

    private sealed record Corner(IVertex Origin, IEdge XAxis, IEdge YAxis);
}
