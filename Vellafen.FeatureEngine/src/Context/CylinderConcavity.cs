using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Whether a face is a bore, read from the face's surface sense.
/// </summary>
public static class CylinderConcavity
{
    /// <summary>
    /// The comparison ignores case, so "Plane" and "PLANE" are also ruled out.
    /// </summary>
    public static bool CanBeBored(string surfaceType)
    {
        // Every surface type except a plane can be a bore.
        return !string.Equals(surfaceType, "plane", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The face's surface sense, or null when the face is missing or its sense cannot be read.
    /// </summary>
    public static bool? TryReadIsBore(IFace2? face)
    {
        // A missing face gives null rather than a guess, so the caller decides the default.
        if (face is null) return null;
        try
        {
            // Any failure while reading the surface sense becomes null instead of an exception.
            return !face.FaceInSurfaceSense();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A face whose sense was unreadable counts as a bore.
    /// </summary>
    public static bool IsBore(IFace2? face) => TryReadIsBore(face) ?? true;
}
