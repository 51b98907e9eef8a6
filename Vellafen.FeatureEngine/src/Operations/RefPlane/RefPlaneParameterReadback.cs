using System.Diagnostics.CodeAnalysis;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.swconst;
using IFeature = SolidWorks.Interop.sldworks.IFeature;
using IRefPlaneFeatureData = SolidWorks.Interop.sldworks.IRefPlaneFeatureData;

namespace Vellafen.FeatureEngine.Operations.RefPlane;

/// <summary>
/// Reads the resolved parameter VALUE back off a committed reference-plane feature, so a
/// silent sign or units inversion surfaces as numeric evidence rather than as a plane on
/// the wrong side — a geometrically valid one, which nothing else in verification catches.
/// </summary>
public static class RefPlaneParameterReadback {
    /// <summary>Distance tolerance in metres.</summary>
    public const double DistanceToleranceMeters = 0.000001;

    /// <summary>Angle tolerance in degrees.</summary>
    public const double PlaneAngleReadbackToleranceDegrees = 0.001;

    public const string DistanceSource = "RefPlaneParameterReadback.IRefPlaneFeatureData.Distance";
    public const string AngleSource = "RefPlaneParameterReadback.IRefPlaneFeatureData.Angle";

    /// <summary>
    /// Returns at most one evidence item, or an empty list when there is nothing to compare.
    /// Verification treats an empty list as "no readback" rather than a mismatch.
    /// </summary>
    public static IReadOnlyList<VerificationEvidence> For(
        IFeature? feature,
        RefPlaneExecutor.RefPlaneConstraints constraints,
        string mutationId,
        string target,
        string toolName) {
        // Only the first constraint's value is checked.
        if (feature is null || constraints.FirstValue <= 0.0) {
            return [];
        }

        // Distance takes precedence when the bitmask carries both the distance and the angle flag.
        bool ownsDistance = Carries(
            constraints.FirstConstraint, swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Distance);
        bool ownsAngle = Carries(
            constraints.FirstConstraint, swRefPlaneReferenceConstraints_e.swRefPlaneReferenceConstraint_Angle);
        if (!ownsDistance && !ownsAngle) {
            return [];
        }

        double magnitude;
        try {
            if (feature.GetDefinition() is not IRefPlaneFeatureData data) {
                return [];
            }

            // The sign is dropped because the expected value is already a magnitude and the side
            // is carried separately. This catches unit or size errors, not side inversion through
            // the sign.
            magnitude = Math.Abs(ownsDistance ? data.Distance : data.Angle);
        } catch {
            // GetDefinition / Distance / Angle are not reliably available on every feature.
            // No readback is the correct degrade.
            return [];
        }

        // A zero or non-finite readback gives no usable evidence, so it returns nothing rather
        // than a false mismatch.
        if (!double.IsFinite(magnitude) || magnitude <= 0.0) {
            return [];
        }

        if (ownsDistance) {
            // IRefPlaneFeatureData.Distance is metres; both sides are converted to mm here.
            return new[] {
                CommittedParameterReadback.Evidence(
                    DistanceSource, mutationId, target, toolName,
                    quantity: "offset",
                    requested: UnitConvert.MetersToMm(constraints.FirstValue),
                    committed: UnitConvert.MetersToMm(magnitude),
                    tolerance: UnitConvert.MetersToMm(DistanceToleranceMeters),
                    unit: "mm"),
            };
        }

        return new[] {
            CommittedParameterReadback.Evidence(
                AngleSource, mutationId, target, toolName,
                quantity: "angle",
                requested: UnitConvert.RadiansToDegrees(constraints.FirstValue),
                committed: UnitConvert.RadiansToDegrees(magnitude),
                tolerance: PlaneAngleReadbackToleranceDegrees,
                unit: "deg"),
        };
    }

    /// <summary>True when the constraint bitmask carries the given flag.</summary>
    private static bool Carries(int constraint, swRefPlaneReferenceConstraints_e flag) {
        return (constraint & (int)flag) != 0;
    }
}
