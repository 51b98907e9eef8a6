namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Which recipe seeds a new hole onto a face that already carries a held cut: a plain
/// direct placement, a placement rerouted around a live pattern's own seed, or an
/// extruded cut sized from a donor hole's stored geometry.
/// </summary>
public enum HoleSeedStrategy
{
    /// <summary>
    /// A plain placement on the same face.
    /// </summary>
    Direct,

    /// <summary>
    /// The face is a live pattern's seed, so the new cut is placed on a different face
    /// and the pattern's seed is left untouched.
    /// </summary>
    PatternSeed,

    /// <summary>
    /// An extruded cut that carries the donor hole's own circle geometry.
    /// </summary>
    DiameterMatch,
}
