namespace Vellafen.FeatureEngine.Operations.FilletCreate;

/// <summary>
/// The construction modes the Fillet host exposes, wire-stable as PascalCase. Its
/// ordinal is the <c>swFeatureFilletType_e</c> value the host takes.
/// </summary>
public enum FilletCreateType {
    /// <summary>
    /// A constant radius over every edge in the group. Further options ride
    /// <see cref="FilletCreateSpec"/> as parameters rather than as further types.
    /// </summary>
    Constant,
    /// <summary>A set radius at each end of the edge, tapering between them.</summary>
    Variable,
    /// <summary>A set-width fillet marked against a face.</summary>
    Face,
    /// <summary>A fillet whose radius follows from the three faces it spans.</summary>
    FullRound,
}
