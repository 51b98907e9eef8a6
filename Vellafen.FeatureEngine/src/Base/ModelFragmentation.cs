using System.Collections.Generic;
using System.Linq;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// A part that has fallen apart into several disconnected groups of bodies.
/// </summary>
public readonly record struct ModelFragmentation(int IslandCount, IReadOnlyList<string> LoneBodyNames)
{
    /// <summary>
    /// Names at most NamedLoneBodies lone bodies; the rest are left out of the message.
    /// </summary>
    public string Summary =>
        string.Concat(
            $"The part is now in {IslandCount} DISCONNECTED groups of bodies",
            LoneBodyNames.Count > 0
                ? " — floating on their own: "
                  + string.Join(", ", LoneBodyNames.Take(ModelFragmentationScan.NamedLoneBodies)) + "."
                : ".",
            " Parts of one object must OVERLAP or share a face: nothing carries load across a gap, " +
            "a pin has only one thing to pass through, and the result cannot be assembled or " +
            "manufactured. Bodies made with merge=false stay distinct WHERE THEY OVERLAP, so an " +
            "air gap buys nothing — move each floating body onto the part it joins to. Fix it " +
            "now: every feature built on top of a fragmented model inherits the fragmentation.");
}

/// <summary>
/// The one place the catalog asks whether a feature LEFT THE BODIES DISCONNECTED.
/// </summary>
public static class ModelFragmentationScan
{
    /// <summary>
    /// How many lone bodies a message is willing to name outright.
    /// </summary>
    internal const int NamedLoneBodies = 8;

    /// <summary>
    /// Contact tolerance handed to every connectivity analysis here; both captures must use the
    /// same value for their island counts to compare.
    /// </summary>
    private const double ContactSeam = BodyConnectivity.ContactToleranceMm;

    /// <summary>
    /// The fragmentation a feature introduced: null when the model after is one connected
    /// group, or when it has no more groups than before.
    /// </summary>
    public static ModelFragmentation? NewFragmentation(
        GeometryCounts before, GeometryCounts after, IBodyContactProbe? probe = null)
    {
        // The probe-backed analysis decides whether the part is connected and supplies the
        // reported counts.
        var afterAnalysis = BodyConnectivity.Analyze(after.BodyExtents, probe, ContactSeam);
        if (afterAnalysis.IsSingleAssembly) return null;

        var beforeAnalysis = BodyConnectivity.Analyze(before.BodyExtents, ContactSeam);
        // The comparison uses a probe-free analysis of after, matching how before is analysed, so
        // a probe cannot create an increase on its own.
        if (BodyConnectivity.Analyze(after.BodyExtents, ContactSeam).IslandCount
            <= beforeAnalysis.IslandCount)
            return null;
        return new ModelFragmentation(afterAnalysis.IslandCount, afterAnalysis.LoneBodyNames);
    }
}
