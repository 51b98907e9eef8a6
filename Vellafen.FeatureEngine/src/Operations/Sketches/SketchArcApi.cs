namespace Vellafen.FeatureEngine.Operations.Sketches;

using SolidWorks.Interop.sldworks;

/// <summary>
/// Thin wrapper around the 9-argument Create3PointArc, taking its points in
/// start, through, end order.
/// </summary>
internal static class SketchArcApi
{
    /// <summary>Build an EXACT arc through three explicit points
    /// (start, any point on the arc, end).</summary>
    internal static ISketchSegment? ThroughThreePoints(
        ISketchManager sketchMgr,
        double startX, double startY, double startZ,
        double throughX, double throughY, double throughZ,
        double endX, double endY, double endZ)
        => sketchMgr.Create3PointArc(startX, startY, startZ, endX, endY, endZ, throughX, throughY, throughZ);
}
