using System.Linq;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>A fillet feature and how many rounded faces it carried.</summary>
public readonly record struct FilletFaceCount(string Name, int Before, int After);

/// <summary>A fillet that grew until it ran into its neighbour uses up the faces between, and the model loses rounded faces with no error from SolidWorks.</summary>
public static class FilletFaceAbsorption
{
    /// <summary>
    /// Counts the faces reported as cylindrical, each giving a radius, so this is a count of
    /// rounded faces rather than all faces.
    /// </summary>
    public static int RoundedFacesOf(IFeature feature)
    {
        return FeatureCylindricalFaces.RadiiMeters(feature).Count;
    }

    /// <summary>Null when nothing was absorbed, so a normal edit gets a normally worded answer.</summary>
    public static string? Describe(IReadOnlyList<FilletFaceCount> counts)
    {
        // A fillet that had no rounded faces before cannot have lost any, so Before of zero is
        // left out even when After is lower.
        var lost = counts.Where(c => c.Before > 0 && c.After < c.Before).ToList();
        if (lost.Count == 0) return null;

        // Sums per-fillet losses, e.g. 4→2 and 3→3 give a total of 2, since the unchanged one was
        // filtered out.
        var total = lost.Sum(c => c.Before - c.After);
        return $"{total} rounded face(s) are gone because a grown fillet ran into its neighbour: "
            + string.Join(", ", lost.Select(c => $"{c.Name} {c.Before}→{c.After}"))
            + ". The radii below are what each fillet feature now holds; the model carries fewer rounded faces than before, "
            + "which is SolidWorks merging tangent faces, not a lost edit.";
    }
}
