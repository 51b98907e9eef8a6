using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The plausibility floor shared by every explicit feature-size seam.
/// </summary>
public static class FeatureSizeLimits
{
    /// <summary>
    /// The SHORTEST dimension this add_* family will create, in meters
    /// (50 µm).
    /// </summary>
    public const double MinFeatureSizeM = 5e-5;

    /// <summary>
    /// <see langword="true"/> when <paramref name="meters"/> is a concretely
    /// known positive size below <see cref="MinFeatureSizeM"/>.
    /// A missing size is never "too small" to this floor — callers check
    /// <c>HasValue</c> themselves to decide which diagnostic applies.
    /// </summary>
    public static bool IsUnbuildablySmall(double? meters) =>
        meters is > 0 and < MinFeatureSizeM;
}
