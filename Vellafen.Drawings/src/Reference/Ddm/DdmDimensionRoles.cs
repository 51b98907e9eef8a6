using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Which printed dimensions a drawing states of what: every dimension shown on a view,
/// each in one role.
/// </summary>
public static class DdmDimensionRoles
{
    /// <summary>
    /// The widest difference, in millimetres, at which a linear dimension still reads as
    /// the sheet's thickness.
    /// </summary>
    public const double ThicknessMatchMm = 0.05;
    /// <summary>
    /// Every reading on the reference, in view order.
    /// </summary>
    public static IReadOnlyList<RoledDimension> Of(DrawingDocumentModel reference)
    {
        // Thickness is worked out once, from every view, before roles are given to the dimensions
        // of any one view.
        ArgumentNullException.ThrowIfNull(reference);
        var thickness = ThicknessOf(reference);
        return reference.Views.SelectMany(view => RolesOn(reference, view, thickness)).ToList();
    }

    /// <summary>
    /// The sheet's thickness in millimetres, read from the bend arcs drawn on the views;
    /// unknown wherever BendArcs.Thickness is.
    /// </summary>
    public static double? ThicknessOf(DrawingDocumentModel reference) =>
        BendArcs.Thickness(reference.Views.SelectMany(ArcsOf).ToList());

    /// <summary>
    /// Every printed dimension shown on the view, each in its one role; nothing when
    /// the view's dimension list was withheld.
    /// </summary>
    private static IEnumerable<RoledDimension> RolesOn(DrawingDocumentModel reference, DdmView view, double? thickness)
    {
        if (reference.UnreadBecause(DdmReadSubjects.Dimensions(view.Name)) is not null) yield break;
        // A view with no overall-size reading gives an empty set, so no dimension there is
        // Overall.
        var overall = (DdmOverallSize.StatingOn(reference, view) ?? [])
            .Select(stating => stating.Dimension).ToHashSet();
        foreach (var dimension in DdmDimensions.ShownOn(reference, view))
            yield return new RoledDimension(dimension, view, RoleOf(dimension, view, overall.ToReadOnlySet(), thickness));
    }

    /// <summary>
    /// Decided in order, one role per dimension.
    /// </summary>
    private static ReferenceDimensionRole RoleOf(DdmDimension dimension, DdmView view,
        IReadOnlySet<DdmDimension> overall, double? thickness)
    {
        // A printed hole callout and a hole's own diameter or radius both state a hole's size.
        if (dimension.IsHoleCallout == true || dimension.Type is "diameter" or "radial")
            return ReferenceDimensionRole.HoleSize;

        // The checks are ordered by precedence. An angular dimension on a bend line stays Angle,
        // and a flat-pattern bend-line dimension is never Overall.
        if (dimension.Type == "angular") return ReferenceDimensionRole.Angle;

        // A null IsFlatPattern is treated as not flat in both this check and the thickness check.
        if (view.IsFlatPattern == true
            && dimension.Attachments.Any(IsABendLine))
            return ReferenceDimensionRole.BendLinePosition;

        if (overall.Contains(dimension)) return ReferenceDimensionRole.Overall;

        // A linear dimension off the flat pattern that matches the sheet's thickness
        // states that thickness.
        if (view.IsFlatPattern != true && dimension.Type == "linear" && thickness is double t
            && dimension.SystemValueMm is double value
            && Math.Abs(value - t) <= ThicknessMatchMm)
            return ReferenceDimensionRole.Thickness;

        return ReferenceDimensionRole.Other;
    }

    /// <summary>
    /// The curve name here is compared as a literal string, not as one of the curve-kind names from
    /// CurveKind.
    /// </summary>
    private static bool IsABendLine(DdmAttachment attachment) =>
        attachment.Kind == "sketch_segment" && attachment.Curve == "swSketchLINE";

    /// <summary>
    /// The arcs among the view's polylines, decoded by <see cref="PolylineDecoder"/>, as
    /// bend arcs in millimetres.
    /// </summary>
    private static IEnumerable<BendArc> ArcsOf(DdmView view) =>
        (view.Polylines?.Entities ?? [])
            .Select(PolylineDecoder.Arc)
            .OfType<PolylineDecoder.ArcGeometry>()
            .Select(arc => new BendArc(Millimetres(arc.Centre), new Vec3(arc.Normal[0], arc.Normal[1], arc.Normal[2]),
                Millimetres(arc.Start).DistanceTo(Millimetres(arc.Centre))));

    /// <summary>
    /// Expects at least three coordinates, in metres.
    /// </summary>
    private static Vec3 Millimetres(double[] metres) => new(
        UnitConvert.MetersToMm(metres[0]), UnitConvert.MetersToMm(metres[1]), UnitConvert.MetersToMm(metres[2]));
}
