using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ShellCreate;

/// <summary>
/// The thickest inward wall the faces to open can take, measured off the body's own geometry. An
/// inward shell erodes every opening by the wall from each side, so a wall of half the opening's
/// narrowest width closes it; and it cannot be as thick as the body is deep behind the opening.
/// Only planar openings are measured; anything else leaves the maximum undetermined (null).
/// </summary>
public static class ShellWallLimit
{
    /// <summary>Below this a wall is not worth recommending: it would not survive machining.</summary>
    public const double MinimumMachinableWallMm = 0.5;

    /// <summary>One opening's narrowest width and the body's depth behind it, in mm.</summary>
    public readonly record struct Opening(double NarrowestWidthMm, double DepthBehindMm);

    /// <summary>The openings, or null when any of them could not be measured.</summary>
    public static IReadOnlyList<Opening>? Measure(IModelDoc2 doc, IReadOnlyList<IFace2> openFaces)
    {
        if (openFaces.Count == 0) return null;
        var openings = new List<Opening>(openFaces.Count);
        foreach (var face in openFaces)
        {
            try
            {
                if (face.GetSurface() is not ISurface surface || !surface.IsPlane()) return null;
                if (face.Normal is not double[] { Length: >= 3 } n
                    || face.GetBox() is not double[] { Length: >= 6 } box
                    || (face.GetBody() as IBody2)?.GetBodyBox() is not double[] { Length: >= 6 } bodyBox)
                    return null;

                // The axis the face looks along is its normal's largest component; the opening is
                // measured across the other two, the depth along it.
                int axis = Math.Abs(n[0]) >= Math.Abs(n[1]) && Math.Abs(n[0]) >= Math.Abs(n[2]) ? 0
                    : Math.Abs(n[1]) >= Math.Abs(n[2]) ? 1 : 2;
                double narrowest = Enumerable.Range(0, 3).Where(i => i != axis)
                    .Min(i => Math.Abs(box[i + 3] - box[i]));
                double depth = Math.Abs(bodyBox[axis + 3] - bodyBox[axis]);
                openings.Add(new Opening(narrowest * 1000.0, depth * 1000.0));
            }
            catch (Exception)
            {
                return null;
            }
        }
        return openings;
    }

    /// <summary>The thickest inward wall every opening admits, or null when not measured.</summary>
    public static double? MaxInwardWallMm(IReadOnlyList<Opening>? openings) =>
        openings is { Count: > 0 }
            ? openings.Min(o => Math.Min(o.NarrowestWidthMm / 2.0, o.DepthBehindMm))
            : null;

    /// <summary>
    /// Half of the smaller of the maximum and the wall that failed; null when no maximum was
    /// measured or the half is below a machinable wall.
    /// </summary>
    public static double? RecommendedWallMm(double? maxWallMm, double? attemptedMm)
    {
        if (maxWallMm is not { } max) return null;
        double half = Math.Min(max, attemptedMm ?? max) / 2.0;
        return half >= MinimumMachinableWallMm ? half : null;
    }
}
