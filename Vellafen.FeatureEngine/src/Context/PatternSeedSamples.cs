namespace Vellafen.FeatureEngine.Context;

using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;

/// <summary>
/// A pattern's SEED position, measured in samples.
/// </summary>
/// <param name="PointsM">The sampled seed positions, metres.</param>
public sealed record PatternSeedSamples(IReadOnlyList<Vec3> PointsM)
{
    /// <summary>No seed position is available.</summary>
    public static PatternSeedSamples None { get; } = new([]);
}
