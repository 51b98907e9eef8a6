using System;

namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// A verdict on whether a feature's declared geometry effect agrees with
/// what was observed.
/// </summary>
public sealed record GeometryVerdict(
    GeometryConsistency Consistency,
    GeometricEffect ExpectedEffect,
    GeometryDelta Delta,
    string Message, string? Resolution = null)
{
    /// <summary>
    /// Set only through an object initializer, so it is not part of the positional constructor.
    /// </summary>
    public SpatialOutcome Spatial { get; init; }

    /// <summary>
    /// The three flags are mutually exclusive, and all three are false if Consistency holds any
    /// other enum value.
    /// </summary>
    public bool IsHardInconsistency   
        => Consistency == GeometryConsistency.HardInconsistency;
    public bool IsSoftInconsistency
        => Consistency == GeometryConsistency.SoftInconsistency;
    public bool IsConsistent
        => Consistency == GeometryConsistency.Consistent;
}

/// <summary>
/// One shared notion of "small enough to be noise", scaled by what's being
/// measured.
/// </summary>
public static class GeometryEpsilon
{
    /// <summary>
    /// An absolute threshold for treating a value as exactly zero, three orders below
    /// NegligibleMagnitude.
    /// </summary>
    public const double ZeroMagnitude = 1e-12;

    public const double NegligibleMagnitude = 1e-9;

    /// <summary>
    /// The fraction of the characteristic size used by <see cref="Relative"/>.
    /// </summary>
    public const double RelativeFraction = 0.05;

    /// <summary>A small fraction of a characteristic size, never below an absolute floor.</summary>
    public static double Relative(double characteristicSize, double absoluteFloor)
        => Math.Max(absoluteFloor, RelativeFraction * Math.Abs(characteristicSize));
}
