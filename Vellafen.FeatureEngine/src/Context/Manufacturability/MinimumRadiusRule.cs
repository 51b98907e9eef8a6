using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// The face's surface type and, when the surface is an internal cylinder or a
/// torus, its radius in mm.
/// </summary>
/// <remarks>
/// SurfaceType is always something — the host's own name, or "Unknown" when the
/// surface could not be read — but InternalRadiusMm is not: null covers cylinder
/// faces read from the outside, planes, NURBS, and everything else that has no
/// radius to speak of. Zero is never a defined value here.
/// </remarks>
public readonly record struct FaceSurfaceReading(string SurfaceType, double? InternalRadiusMm);

/// <summary>
/// Reads the host's own name for one face's surface type and, where the surface
/// is cylindrical or toroidal, the radius of that surface.
/// </summary>
/// <remarks>
/// The radius comes from CylinderParams / TorusParams, which are SI metres, and
/// is scaled here exactly once into millimetres. A host exception is caught and
/// reported as Unknown / null, not faulted up to the caller.
///
/// TorusParams carries the minor (tube) radius at index 7.
/// </remarks>
public static class MinimumRadiusRule
{
    /// <summary>CylinderParams carries the radius at index 6.</summary>
    private const int CylinderRadiusAt = 6;

    /// <summary>
    /// The minor radius is used because that is the tube of a fillet and gives the radius of the
    /// rounded edge.
    /// </summary>
    private const int TorusMinorRadiusAt = 7;

    public static FaceSurfaceReading Unreadable => new("Unknown", null);

    public static FaceSurfaceReading Read(IFace2 face)
    {
        try
        {
            if (face.GetSurface() is not ISurface surface)
            {
                return Unreadable;
            }

            // Later checks compare this against the exact strings "Cylinder" and "Torus", so
            // SurfaceTypeNames must return those spellings.
            var surfaceType = SurfaceTypeNames.Describe(surface.Identity());
            return new FaceSurfaceReading(surfaceType, InternalRadiusMm(face, surface, surfaceType));
        }
        catch
        {
            return Unreadable;
        }
    }

    /// <summary>
    /// The internal wall's radius in mm, or null when there is no cylindrical or
    /// toroidal surface here to measure it from. The FaceInSurfaceSense guard is
    /// what separates an internal cylinder from the outside of a boss.
    /// </summary>
    private static double? InternalRadiusMm(IFace2 face, ISurface surface, string surfaceType)
    {
        try
        {
            // An outward cylinder reads as no internal radius, not as its real radius.
            if (surfaceType == "Cylinder" && !face.FaceInSurfaceSense())
            {
                return surface.CylinderParams is double[] cylinder && cylinder.Length > CylinderRadiusAt
                    ? MeasurementPrecision.LengthMmFromMeters(cylinder[CylinderRadiusAt])
                    : null;
            }
            // A torus gets a radius whatever FaceInSurfaceSense says, unlike a cylinder.
            if (surfaceType == "Torus")
            {
                // An array too short for the index gives null rather than reading out of range.
                return surface.TorusParams is double[] torus && torus.Length > TorusMinorRadiusAt
                    ? MeasurementPrecision.LengthMmFromMeters(torus[TorusMinorRadiusAt])
                    : null;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }
}
