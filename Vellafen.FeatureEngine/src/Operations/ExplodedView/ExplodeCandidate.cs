using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.ExplodedView;

/// <summary>
/// One explode candidate: a top-level component of the assembly, by name, with
/// the centre and size of its bounding box in metres.
/// </summary>
public readonly record struct ExplodeCandidate(
    string Name,
    Vec3 CenterMeters,
    Vec3 SizeMeters);
