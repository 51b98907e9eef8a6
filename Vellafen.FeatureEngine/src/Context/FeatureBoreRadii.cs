/*
 * Collects the radius of each cylindrical or conical face on a feature, in face order and with
 * repeats kept, so callers can test whether a feature carries a bore of a given size. A null
 * feature or a failure to read its faces gives an empty list.
 */
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// #XLII-CMD — cylinder/cone bore radii (meters) on a cut/boss feature; used by hole
/// seed resolution.
/// </summary>
public static class FeatureBoreRadii
{
    public static IReadOnlyList<double> Meters(IFeature? feature)
    {
        var radii = new List<double>();
        if (feature is null) return radii;
        object[]? faces;
        try { faces = feature.GetFaces() as object[]; }
        catch { return radii; }
        if (faces is null) return radii;

        foreach (var o in faces)
        {
            if (o is not IFace2 face) continue;
            try
            {
                // Cylinder is tested first and a hit skips the cone test, so each face adds at
                // most one radius; non-positive radii are dropped.
                if (face.GetSurface() is not ISurface surface) continue;
                if (surface.IsCylinder()
                    && CylinderGeometry.TryRead(surface, out _, out _, out var cylRadius)
                    && cylRadius > 0)
                {
                    radii.Add(cylRadius);
                    continue;
                }
                if (surface.IsCone()
                    && ConeGeometry.FromParams(surface.ConeParams2 as double[], out _, out _, out var coneRadius, out _)
                    && coneRadius > 0)
                {
                    radii.Add(coneRadius);
                }
            }
            catch
            {
                // Per-face read errors are non-fatal.
            }
        }
        return radii;
    }
}
