using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The one wall-thickness rule every thin feature shares: a thin feature needs a positive, finite
/// wall; a solid one ignores it.
/// </summary>
public static class ThinFeatureThickness
{
    public static OperationResult? Validate(bool thinFeature, double wallThicknessMeters) =>
        thinFeature && (!double.IsFinite(wallThicknessMeters) || wallThicknessMeters <= 0)
            ? OperationResult.ValidationFailed(
                "thinFeature=true needs a positive wallThicknessMm (the wall, not the depth); " +
                $"got {wallThicknessMeters * 1000.0:0.###} mm.")
            : null;

    /// <summary>An absent thickness counts as none given, so a thin request without one is refused.</summary>
    public static OperationResult? Validate(bool thinFeature, double? wallThicknessMeters) =>
        Validate(thinFeature, wallThicknessMeters ?? 0d);
}
