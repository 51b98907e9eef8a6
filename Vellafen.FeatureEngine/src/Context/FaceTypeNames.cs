using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Vellafen's named face kinds.
/// </summary>
public static class FaceTypeNames
{
    /// <summary>
    /// These strings are compared and printed as written; changing one changes every message and
    /// test that uses it.
    /// </summary>
    public const string Plane = "plane";
    public const string Cylinder = "cylinder";
    public const string Cone = "cone";
    public const string Torus = "torus";
    public const string Sphere = "sphere";
    public const string BSpline = "bspline";

    /// <summary>All the names, in a fixed order for messages and tests.</summary>
    public static readonly IReadOnlyList<string> All =
        [Plane, Cylinder, Cone, Torus, Sphere, BSpline];
}
