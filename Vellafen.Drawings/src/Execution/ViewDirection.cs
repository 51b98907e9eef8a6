using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a view's model-to-sheet transform says about the way the view looks at the model: the
/// model direction it looks along, and where a model point falls in the view's own plane.
/// </summary>
internal static class ViewDirection
{
    /// <summary>
    /// The model-space direction that the view's transform turns onto the sheet's normal — the line
    /// of sight through the view, as a unit vector.
    /// </summary>
    public static Vec3 LookingThrough(double[] modelToSheet) =>
        ComponentTransform.InverseTransformDirection(modelToSheet, new Vec3(0, 0, 1)).Normalized();

    /// <summary>
    /// The model point of three doubles starting at <paramref name="at"/> (metres) turned into the
    /// view's plane, in millimetres at model size: only the rotation is applied, so lengths between
    /// two such points are the model lengths as the view sees them, neither scaled nor moved.
    /// </summary>
    public static (double X, double Y) InPlaneMm(double[] modelToSheet, double[] pointM, int at)
    {
        var turned = ComponentTransform.TransformDirection(
            modelToSheet, new Vec3(pointM[at], pointM[at + 1], pointM[at + 2]));
        return (UnitConvert.MetersToMm(turned.X), UnitConvert.MetersToMm(turned.Y));
    }
}
