using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>Cylindrical faces of a feature, as axis + radius — and, separately, just the INNER holes.</summary>
public static class FeatureCylindricalFaces
{
    /// <summary>
    /// Every cylindrical face on a feature as an axis + radius. The axis is in millimetres, the radius in
    /// metres; a failing face contributes nothing.
    /// </summary>
    public static IReadOnlyList<CylinderReading> Cylinders(IFeature? feature)
    {
        var result = new List<CylinderReading>();
        // A null feature yields an empty list rather than throwing, so callers can chain without
        // checks.
        if (feature is null) return result;
        object[]? faces;
        // GetFaces returns a loosely typed array; a throw or a non-array result both mean no
        // faces.
        try { faces = feature.GetFaces() as object[]; }
        catch { return result; }
        if (faces is null) return result;

        foreach (var o in faces)
        {
            if (o is not IFace2 f) continue;
            try
            {
                // IsCylinder is asked only after the surface is known to exist; non-cylindrical
                // surfaces are skipped.
                if (f.GetSurface() is not ISurface surf) continue;
                if (!surf.IsCylinder()) continue;
                // Only the axis origin is scaled to millimetres; the direction components stay as
                // given and the radius stays in metres.
                if (CylinderGeometry.TryRead(surf, out var n, out var o0, out var r))
                    result.Add(new CylinderReading(
                        r,
                        new AxisLine(
                            UnitConvert.MetersToMm(o0.X), UnitConvert.MetersToMm(o0.Y), UnitConvert.MetersToMm(o0.Z),
                            n.X, n.Y, n.Z)));
            }
            catch { /* faces/surfaces can throw mid-traversal */ }
        }

        return result;
    }

    /// <summary>The radius (m) of every cylindrical face on a feature — one projection of <see cref="Cylinders"/>.</summary>
    public static IReadOnlyList<double> RadiiMeters(IFeature? feature) =>
        Cylinders(feature).Select(c => c.RadiusM).ToList();

    /// <summary>Smallest full cylinder diameter (m) on a feature, or null if it has no cylindrical faces.</summary>
    public static double? SmallestDiameterMeters(IFeature? feature)
    {
        double? min = null;
        foreach (var r in RadiiMeters(feature))
            if (min is null || r < min.Value) min = r;
        // Radius doubles to diameter only at the end, so a smallest radius of 0.0025 m gives 0.005
        // m; no cylinders gives null, not zero.
        return min is null ? null : min.Value * 2.0;
    }

    /// <summary>
    /// Inner-hole radii only — the cylindrical faces that <see cref="CylinderConcavity.IsBore"/> reports as
    /// bore walls.
    /// </summary>
    public static IReadOnlyList<double> BoreRadiiMeters(IFeature? feature)
    {
        var result = new List<double>();
        if (feature is null) return result;
        object[]? faces;
        try { faces = feature.GetFaces() as object[]; }
        catch { return result; }
        if (faces is null) return result;

        foreach (var o in faces)
        {
            if (o is not IFace2 f) continue;
            try
            {
                if (f.GetSurface() is not ISurface surf) continue;
                if (!surf.IsCylinder()) continue;

                // Outer cylindrical faces such as bosses are dropped here, so this list can be
                // shorter than the one from Cylinders.
                if (!CylinderConcavity.IsBore(f)) continue;

                // Axis and origin are discarded; only the radius of a bore wall is kept.
                if (CylinderGeometry.TryRead(surf, out _, out _, out var r))
                    result.Add(r);
            }
            catch { /* faces/surfaces can throw mid-traversal */ }
        }

        return result;
    }

    /// <summary>Smallest cylindrical INNER-hole diameter (m) on a feature, or null if none.</summary>
    public static double? SmallestBoreDiameterMeters(IFeature? feature)
    {
        double? min = null;
        foreach (var r in BoreRadiiMeters(feature))
            if (min is null || r < min.Value) min = r;
        // Null means the feature has no bore, which differs from a feature whose cylinders are all
        // outer faces only in which method was asked.
        return min is null ? null : min.Value * 2.0;
    }
}
