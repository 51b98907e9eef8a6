namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// A dimension's relative(scale) / relative(delta) bound pair. IsSpecified is the convenience the
/// application layer reads.
/// </summary>
public readonly record struct RelativeMagnitude(double? ScaleFactor, double? DeltaMm)
{
    /// <summary>True when the caller supplied either member of the pair.</summary>
    public bool IsSpecified => ScaleFactor is not null || DeltaMm is not null;

    /// <summary>The unbounded case. Equal to <c>default</c>; named for readability at the call site.</summary>
    public static readonly RelativeMagnitude None = default;
}
