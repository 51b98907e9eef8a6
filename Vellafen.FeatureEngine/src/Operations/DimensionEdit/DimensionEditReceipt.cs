using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.DimensionEdit;

/// <summary>
/// Value-readback receipts for <c>set_dimension</c>: the dimension's prior value, its measured
/// value after the edit and the requested target, formatted for display.
/// </summary>
public static class DimensionEditReceipt
{
    /// <summary>
    /// Linear receipt (<paramref name="storesRadius"/> selects the radius/diameter display format).
    /// <paramref name="wasMm"/> is the pre-edit magnitude (omitted when not positive);
    /// <paramref name="actualMm"/>/<paramref name="requestedMm"/> are the post-edit reading vs the target.
    /// Returns null when the read-back failed.
    /// </summary>
    public static MutationReceipt? Linear(
        bool readBackOk, string dimensionName, double wasMm, double actualMm, double requestedMm, bool storesRadius)
        => readBackOk
            ? ValueReadbackEvidence.Receipt(
                DimensionEditContracts.ToolName, "value",
                new ValueReadback(
                    dimensionName,
                    wasMm > 0d ? DimensionEditExecutor.FormatLinear(wasMm, storesRadius) : null,
                    DimensionEditExecutor.FormatLinear(actualMm, storesRadius),
                    DimensionEditExecutor.FormatLinear(requestedMm, storesRadius),
                    true))
            : null;

    /// <summary>
    /// Angular receipt (<paramref name="hadPriorAngle"/> false when there was no prior angle reading).
    /// <paramref name="wasDeg"/> is the pre-edit angle, <paramref name="actualDeg"/> the angle read after
    /// the edit, <paramref name="requestedDeg"/> the target. Returns null when the read-back failed.
    /// </summary>
    public static MutationReceipt? Angular(
        bool readBackOk, string dimensionName, bool hadPriorAngle, double wasDeg, double actualDeg, double requestedDeg)
        => readBackOk
            ? ValueReadbackEvidence.Receipt(
                DimensionEditContracts.ToolName, "angle",
                new ValueReadback(
                    dimensionName,
                    hadPriorAngle ? FormatAngle(wasDeg) : null,
                    FormatAngle(actualDeg),
                    FormatAngle(requestedDeg),
                    true))
            : null;

    /// <summary>
    /// Two decimals are always shown, for example 45 becomes "45.00°".
    /// </summary>
    public static string FormatAngle(double degrees) => $"{degrees:F2}°";
}
