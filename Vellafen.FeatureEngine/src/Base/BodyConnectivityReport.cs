namespace Vellafen.FeatureEngine.Base;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One connected component of a <see cref="BodyConnectivityReport"/> — the
/// names of the bodies joined together. A body joined to nothing else is
/// its own island of one.
/// </summary>
public sealed record BodyIsland(IReadOnlyList<string> BodyNames)
{
    /// <summary>How many bodies this island contains — 1 means a lone, isolated body.</summary>
    public int Count => BodyNames.Count;
}

/// <summary>
/// A pair of bodies that are not joined, and the gap between them in
/// millimetres.
/// </summary>
public sealed record BodyGap(string BodyA, string BodyB, double GapMm, double RunningClearanceCeilingMm = 2d)
{
    /// <summary>
    /// True when <see cref="GapMm"/> is above 0.05 mm and no more than
    /// <see cref="RunningClearanceCeilingMm"/> — small enough to be a
    /// running clearance between two designed parts rather than an
    /// accidental separation.
    /// </summary>
    public bool IsRunningClearance => GapMm > BodyConnectivity.ContactToleranceMm && GapMm <= RunningClearanceCeilingMm;
}

/// <summary>
/// A pair of bodies whose bounding boxes overlap, and by how much in
/// millimetres. A box overlap is not proof of actual material contact.
/// </summary>
public sealed record BodyBoxOverlap(string BodyA, string BodyB, double OverlapMm);

/// <summary>
/// The body-level connectivity inventory for one part — the connected
/// islands of bodies, the widest gaps between them, and the bounding-box
/// overlaps between bodies.
///
/// Descriptive only: nothing here changes any receipt, gate or repair.
/// </summary>
public sealed record BodyConnectivityReport(
    int BodyCount,
    IReadOnlyList<BodyIsland> Islands,
    IReadOnlyList<BodyGap> WidestGaps,
    IReadOnlyList<BodyBoxOverlap> BoxOverlaps,
    BodyContactEvidence Evidence = BodyContactEvidence.BoundingBoxOnly)
{
    /// <summary>The number of connected islands.</summary>
    public int IslandCount => Islands.Count;

    /// <summary>
    /// True when every body is in one connected component (or there are
    /// no islands at all).
    /// </summary>
    public bool IsSingleAssembly => Islands.Count <= 1;

    /// <summary>
    /// Bounding-box overlap only, so true here does not mean two bodies touch or intersect.
    /// </summary>
    public bool AnyBoxOverlap => BoxOverlaps.Count > 0;

    /// <summary>
    /// The largest <see cref="BodyBoxOverlap.OverlapMm"/> any pair in this
    /// report shows. Zero when <see cref="AnyBoxOverlap"/> is false.
    /// </summary>
    public double DeepestBoxOverlapMm => BoxOverlaps.Count == 0 ? 0d : BoxOverlaps.Max(o => o.OverlapMm);

    /// <summary>
    /// The bodies in single-body islands — joined to nothing else.
    /// A convenience projection for the descriptive payload; not a gate.
    /// </summary>
    public IReadOnlyList<string> LoneBodyNames => Islands.Where(i => i.Count == 1).Select(i => i.BodyNames[0]).ToList();
}
