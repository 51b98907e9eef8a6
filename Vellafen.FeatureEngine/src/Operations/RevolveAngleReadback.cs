using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations;

/// <summary>
/// Built-in revolve angle verification: reads the committed value of the created feature's first
/// angular display dimension and matches it against the requested angle.
/// </summary>
public static class RevolveAngleReadback
{
    /// <summary>
    /// Read-back and requested angles may differ by up to 0.001° and still match.
    /// </summary>
    public const double ToleranceDegrees = 0.001;

    /// <summary><see cref="VerificationEvidence.Source"/> — names the dimension read the committed angle came through.</summary>
    public const string Source = "RevolveAngleReadback.IDimension.GetSystemValue3";

    /// <summary>
    /// Reads the first angular display dimension of <paramref name="feature"/> and returns the readback
    /// evidence versus the requested angle (single revolve direction).
    /// </summary>
    /// <returns>A <see cref="VerificationEvidence" /> record; or <see langword="null"/> when there is no
    /// feature, the requested angle is out of range, no angular dimension can be read, or the read angle
    /// is not positive.</returns>
    public static VerificationEvidence? TryBuild(
        IFeature? feature,
        double requestedAngleDeg,
        string mutationId,
        string target,
        string toolName)
    {
        // An out-of-range request would have been refused before the build, so no evidence is
        // built against it.
        if (feature == null || !RevolveAngleRange.Contains(requestedAngleDeg))
        {
            return null;
        }

        if (!FeatureDisplayDimensions.TryReadFirstAngularRadians(feature, out double committedRad))
        {
            return null;
        }

        // The dimension is read in radians and compared in degrees, the unit the request and
        // tolerance use.
        double actualDeg = UnitConvert.RadiansToDegrees(committedRad);
        // A zero reading cannot be told from an unread one, so it is unverifiable, not zero degrees.
        if (actualDeg <= 0)
        {
            return null;
        }

        return CommittedParameterReadback.Evidence(
            Source, mutationId, target, toolName,
            quantity: "angle",
            requested: requestedAngleDeg,
            committed: actualDeg,
            tolerance: ToleranceDegrees,
            unit: "deg");
    }
}
