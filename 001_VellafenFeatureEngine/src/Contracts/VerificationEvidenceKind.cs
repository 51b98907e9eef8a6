using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// What was directly observed to establish a result: "the feature tree grew by one"
/// is FeatureTree evidence; "the measured volume dropped by 400 cubic mm" is
/// Geometry; "the sketch entity count grew" is Readback; and evidence that lives
/// in the rebuild attempt's own error record rather than the feature tree or
/// geometry is <c>Rebuild</c>.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VerificationEvidenceKind>))]
public enum VerificationEvidenceKind
{
    /// <summary>
    /// Snake-case names are the wire contract; renaming a member does not change them.
    /// </summary>
    [JsonStringEnumMemberName("feature_tree")]
    FeatureTree,
    [JsonStringEnumMemberName("geometry")]
    Geometry,
    [JsonStringEnumMemberName("readback")]
    Readback,

    /// <summary>
    /// SolidWorks's own rebuild-attempt error record.
    /// </summary>
    [JsonStringEnumMemberName("rebuild")]
    Rebuild,
    /// <summary>
    /// Metadata about a captured screenshot, distinct from geometry evidence.
    /// </summary>
    [JsonStringEnumMemberName("screenshot_metadata")]
    ScreenshotMetadata,

    /// <summary>
    /// A step could not be measured (tessellation, a vanished body).
    /// </summary>
    [JsonStringEnumMemberName("probe_failure")]
    ProbeFailure,

    /// <summary>
    /// An earlier step plus every intervening change produced a failed step the
    /// first failure alone does not capture.
    /// </summary>
    [JsonStringEnumMemberName("collateral_breakage")]
    CollateralBreakage,
}
