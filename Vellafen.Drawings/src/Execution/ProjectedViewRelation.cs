using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using System;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// One projected view, as it stands on the drawing: which view it was projected
/// from, which side of it, whether its projection arrow is shown, and whether either
/// view is turned on the sheet.
/// </summary>
/// <remarks>
/// <see cref="Parent"/> is borrowed from the drawing, not created, and is not released.
/// </remarks>
internal sealed record ProjectedViewRelation(
    IView Parent,
    string SeenFrom,
    bool? ArrowShown,
    bool Turned)
{
    /// <summary>
    /// Whether the view is known to show no projection arrow and neither view is turned.
    /// </summary>
    public bool SideIsFixed => ArrowShown == false && !Turned;

    /// <summary>
    /// Null when the view is not projected, has no base view, or lies off a standard fold.
    /// </summary>
    public static ProjectedViewRelation? Of(IView view)
    {
        // Only a projected view has a view it was projected from.
        if (view.Type != (int)swDrawingViewTypes_e.swDrawingProjectedView || view.GetBaseView() is not IView parent)
            return null;

        var seenFrom = ProjectedViewOrientation.SeenFrom(Rotation(parent), Rotation(view));
        // A view counts as turned when either it or its parent is, since either one turning moves
        // where the fold lands.
        return seenFrom is null ? null : new(parent, seenFrom, Arrow(view), KnownTurned(view) || KnownTurned(parent));
    }

    private static double[]? Rotation(IView view) => view.ModelToViewTransform?.ArrayData as double[];

    private static bool KnownTurned(IView view)
        => ComRead.Attempt("IView.Angle", () => view.Angle).OrNull() is { } angle
            && ProjectedViewOrientation.TurnedOnTheSheet(UnitConvert.RadiansToDegrees(angle));

    private static bool? Arrow(IView view)
    {
        try
        {
            // A missing arrow reads as not shown. Only an exception reading it leaves this
            // unknown.
            return view.GetProjectionArrow() is IProjectionArrow arrow && arrow.Visible;
        }
        catch
        {
            // The arrow could not be read.
            return null;
        }
    }
}
