namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Only a volume ratio is defined so far.
/// </summary>
public enum GeometryValueMetric
{
    /// <summary>
    /// Plain <c>double / double</c>: the accepted range is a fraction of the baseline
    /// value, not a distance in meters.
    /// </summary>
    VolumeRatio
}
