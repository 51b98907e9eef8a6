namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>
/// The size keys of <see cref="SketchEntitySpec"/> — one place for the question "is this a
/// magnitude?". Keys are compared case-insensitively.
/// </summary>
internal static class SketchMagnitudeKeys
{
    /// <summary>
    /// Entries are the spec names normalised to lower case, plus short aliases and mm variants.
    /// Adding a size key to the spec without adding it here would make it be read as a coordinate.
    /// </summary>
    private static readonly HashSet<string> Sizes = new(StringComparer.OrdinalIgnoreCase)
    {
        // Fillet / rectangle corner radius
        "filletradius", "cornerradius", "cornerradiusmm", "filletradiusmm", "cornerfillet",
        // Rectangle width
        "width", "w",
        // Chamfer setback
        "chamferdistance", "distance",
        // Chamfer setback on the second face
        "chamferdistance2", "distance2",
        // Chamfer angle
        "chamferangledeg", "angle", "angledeg",
    };

    /// <summary>
    /// Is <paramref name="normalizedKey"/> a size — a distance, a radius or an angle — rather
    /// than a coordinate?
    /// </summary>
    internal static bool Contains(string normalizedKey) => Sizes.Contains(normalizedKey);
}
