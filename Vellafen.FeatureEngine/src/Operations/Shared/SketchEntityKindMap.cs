using Vellafen.FeatureEngine.Operations.SketchCreate;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>The agent-facing name vocabulary for sketch entities, mapped to their
/// canonical <see cref="SketchEntityKind"/>. The single source of truth for the kind names
/// accepted by both <c>create_sketch</c> and <c>edit_sketch</c>.</summary>
public static class SketchEntityKindMap
{
    /// <summary>The name → kind lookup, case-insensitive at lookup.</summary>
    public static readonly IReadOnlyDictionary<string, SketchEntityKind> Names = new Dictionary<string, SketchEntityKind>(StringComparer.OrdinalIgnoreCase)
        {
            ["line"] = SketchEntityKind.Line, ["segment"] = SketchEntityKind.Line,
            ["centerline"] = SketchEntityKind.Centerline, ["centre_line"] = SketchEntityKind.Centerline,
            ["center_line"] = SketchEntityKind.Centerline, ["construction_line"] = SketchEntityKind.Centerline,
            ["constructionline"] = SketchEntityKind.Centerline,
            ["midline"] = SketchEntityKind.Midline, ["mid_line"] = SketchEntityKind.Midline,
            ["rectangle"] = SketchEntityKind.Rectangle, ["rect"] = SketchEntityKind.Rectangle,
            ["box"] = SketchEntityKind.Rectangle, ["cornerrectangle"] = SketchEntityKind.Rectangle,
            ["corner_rectangle"] = SketchEntityKind.Rectangle,
            ["centerrectangle"] = SketchEntityKind.CenterRectangle, ["center_rectangle"] = SketchEntityKind.CenterRectangle,
            ["centrerectangle"] = SketchEntityKind.CenterRectangle, ["centre_rectangle"] = SketchEntityKind.CenterRectangle,
            ["centredrectangle"] = SketchEntityKind.CenterRectangle,
            ["3pointcornerrectangle"] = SketchEntityKind.ThreePointCornerRectangle,
            ["3_point_corner_rectangle"] = SketchEntityKind.ThreePointCornerRectangle,
            ["threepointcornerrectangle"] = SketchEntityKind.ThreePointCornerRectangle,
            ["three_point_corner_rectangle"] = SketchEntityKind.ThreePointCornerRectangle,
            ["3pointcenterrectangle"] = SketchEntityKind.ThreePointCenterRectangle,
            ["3_point_center_rectangle"] = SketchEntityKind.ThreePointCenterRectangle,
            ["threepointcenterrectangle"] = SketchEntityKind.ThreePointCenterRectangle,
            ["three_point_center_rectangle"] = SketchEntityKind.ThreePointCenterRectangle,
            ["3pointcentrerectangle"] = SketchEntityKind.ThreePointCenterRectangle,
            ["parallelogram"] = SketchEntityKind.Parallelogram,
            ["circle"] = SketchEntityKind.Circle,
            ["perimetercircle"] = SketchEntityKind.PerimeterCircle, ["perimeter_circle"] = SketchEntityKind.PerimeterCircle,
            ["3pointcircle"] = SketchEntityKind.PerimeterCircle, ["threepointcircle"] = SketchEntityKind.PerimeterCircle,
            ["three_point_circle"] = SketchEntityKind.PerimeterCircle,
            ["centerarc"] = SketchEntityKind.CenterArc, ["center_arc"] = SketchEntityKind.CenterArc,
            ["centerpointarc"] = SketchEntityKind.CenterArc, ["centrepoint_arc"] = SketchEntityKind.CenterArc,
            ["arc"] = SketchEntityKind.CenterArc,
            ["threepointarc"] = SketchEntityKind.ThreePointArc, ["three_point_arc"] = SketchEntityKind.ThreePointArc,
            ["3pointarc"] = SketchEntityKind.ThreePointArc, ["3point_arc"] = SketchEntityKind.ThreePointArc,
            ["tangentarc"] = SketchEntityKind.TangentArc, ["tangent_arc"] = SketchEntityKind.TangentArc,
            ["straightslot"] = SketchEntityKind.StraightSlot, ["straight_slot"] = SketchEntityKind.StraightSlot,
            ["slot"] = SketchEntityKind.StraightSlot,
            ["centerpointstraightslot"] = SketchEntityKind.CenterpointStraightSlot,
            ["centerpoint_straight_slot"] = SketchEntityKind.CenterpointStraightSlot,
            ["centrepointstraightslot"] = SketchEntityKind.CenterpointStraightSlot,
            ["centerpointslot"] = SketchEntityKind.CenterpointStraightSlot,
            ["3pointarcslot"] = SketchEntityKind.ThreePointArcSlot, ["3_point_arc_slot"] = SketchEntityKind.ThreePointArcSlot,
            ["threepointarcslot"] = SketchEntityKind.ThreePointArcSlot, ["three_point_arc_slot"] = SketchEntityKind.ThreePointArcSlot,
            ["centerpointarcslot"] = SketchEntityKind.CenterpointArcSlot,
            ["centerpoint_arc_slot"] = SketchEntityKind.CenterpointArcSlot,
            ["centrepointarcslot"] = SketchEntityKind.CenterpointArcSlot,
            ["polygon"] = SketchEntityKind.Polygon, ["inscribedpolygon"] = SketchEntityKind.Polygon,
            ["inscribed_polygon"] = SketchEntityKind.Polygon, ["circumscribedpolygon"] = SketchEntityKind.Polygon,
            ["hexagon"] = SketchEntityKind.Polygon, ["pentagon"] = SketchEntityKind.Polygon,
            ["octagon"] = SketchEntityKind.Polygon, ["triangle"] = SketchEntityKind.Polygon,
            ["ellipse"] = SketchEntityKind.Ellipse,
            ["partialellipse"] = SketchEntityKind.PartialEllipse, ["partial_ellipse"] = SketchEntityKind.PartialEllipse,
            ["ellipticalarc"] = SketchEntityKind.PartialEllipse, ["elliptical_arc"] = SketchEntityKind.PartialEllipse,
            ["equationcurve"] = SketchEntityKind.EquationDrivenCurve, ["equation_curve"] = SketchEntityKind.EquationDrivenCurve,
            ["equationdrivencurve"] = SketchEntityKind.EquationDrivenCurve,
            ["equation_driven_curve"] = SketchEntityKind.EquationDrivenCurve,
            ["sketchtext"] = SketchEntityKind.SketchText, ["sketch_text"] = SketchEntityKind.SketchText,
            ["text"] = SketchEntityKind.SketchText,
            ["parabola"] = SketchEntityKind.Parabola,
            ["conic"] = SketchEntityKind.Conic, ["conicsection"] = SketchEntityKind.Conic,
            ["conic_section"] = SketchEntityKind.Conic,
            ["spline"] = SketchEntityKind.Spline, ["bspline"] = SketchEntityKind.Spline, ["nurbs"] = SketchEntityKind.Spline,
            ["point"] = SketchEntityKind.SketchPoint, ["sketchpoint"] = SketchEntityKind.SketchPoint,
            ["sketch_point"] = SketchEntityKind.SketchPoint, ["dot"] = SketchEntityKind.SketchPoint,
            ["fillet"] = SketchEntityKind.Fillet, ["sketchfillet"] = SketchEntityKind.Fillet,
            ["sketch_fillet"] = SketchEntityKind.Fillet, ["round"] = SketchEntityKind.Fillet,
            ["chamfer"] = SketchEntityKind.Chamfer, ["sketchchamfer"] = SketchEntityKind.Chamfer,
            ["sketch_chamfer"] = SketchEntityKind.Chamfer, ["bevel"] = SketchEntityKind.Chamfer,
        };

    /// <summary>One name per kind, ordered by kind value: the first name listed for that kind.</summary>
    public static readonly string[] Vocabulary = Names
        .GroupBy(entry => entry.Value)
        .OrderBy(kind => (int)kind.Key)
        .Select(kind => kind.First().Key)
        .ToArray();
}
