namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Names for SolidWorks surface type identifiers. A value outside 4001 through 4009 is
/// reported as Unknown rather than invented.
/// </summary>
public static class SurfaceTypeNames
{
    public const string Plane = "Plane";
    public const string Cylinder = "Cylinder";
    public const string Cone = "Cone";
    public const string Sphere = "Sphere";
    public const string Torus = "Torus";
    public const string BSurf = "BSurf";
    public const string Blend = "Blend";
    public const string Offset = "Offset";
    public const string Extrusion = "Extrusion";
    public const string Unknown = "Unknown";

    /// <summary>
    /// Identifiers are matched one-to-one from 4001; anything else, including zero and negatives,
    /// maps to Unknown.
    /// </summary>
    public static string Describe(int surfaceIdentity) => surfaceIdentity switch
    {
        4001 => Plane,
        4002 => Cylinder,
        4003 => Cone,
        4004 => Sphere,
        4005 => Torus,
        4006 => BSurf,
        4007 => Blend,
        4008 => Offset,
        4009 => Extrusion,
        _ => Unknown
    };
}
