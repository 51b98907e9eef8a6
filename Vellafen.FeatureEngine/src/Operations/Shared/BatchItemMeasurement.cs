namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// One item of a batch readback: its size before, after and as requested, in the reporting unit.
/// <see cref="Verified"/> is set only for a value read off the model itself, and only then does a
/// mismatch contradict the request; <see cref="ToleranceMm"/> overrides the unit's tolerance.
/// </summary>
public record struct BatchItemMeasurement(
    string TargetName,
    double? BeforeMm,
    double? AfterMm,
    double? ExpectedMm,
    bool Verified = false,
    double? ToleranceMm = null)
{
    public bool MismatchIsContradiction => Verified;
}
