using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>
/// Resolves the <c>targetPlane</c> argument to a standard principal plane. Only the principal
/// planes are accepted — an arbitrary reference plane implies a plane-placement contract this
/// version does not have, and a mistyped target must refuse rather than sketch somewhere.
/// </summary>
internal static class SketchTargetPlanes
{
    /// <summary>The principal plane for <paramref name="name"/>, or <c>null</c> when it isn't one.</summary>
    internal static SketchTargetPlane? TryParse(string name) => StandardPlaneNames.Normalize(name) switch
    {
        "Front Plane" => SketchTargetPlane.Front,
        "Top Plane" => SketchTargetPlane.Top,
        "Right Plane" => SketchTargetPlane.Right,
        _ => null,
    };

    /// <summary>The plane's FeatureManager tree name.</summary>
    internal static string FeatureName(SketchTargetPlane plane) => plane switch
    {
        SketchTargetPlane.Top => "Top Plane",
        SketchTargetPlane.Right => "Right Plane",
        _ => "Front Plane",
    };
}
