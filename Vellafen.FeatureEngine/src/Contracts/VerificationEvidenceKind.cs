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

    /// <summary>What the operation itself reported when it ran.</summary>
    [JsonStringEnumMemberName("execution_result")]
    ExecutionResult,

    /// <summary>A reading that something expected to be gone is absent.</summary>
    [JsonStringEnumMemberName("absence")]
    Absence,

    /// <summary>A dimension read back from the model.</summary>
    [JsonStringEnumMemberName("dimensional")]
    Dimensional,

    /// <summary>A direct reference to the changed entity, resolved by its persistent identity.</summary>
    [JsonStringEnumMemberName("direct_strong_reference")]
    DirectStrongReference,

    /// <summary>The document's own rebuild errors and warnings.</summary>
    [JsonStringEnumMemberName("document_diagnostics")]
    DocumentDiagnostics,

    /// <summary>The error and warning state of a feature.</summary>
    [JsonStringEnumMemberName("feature_health")]
    FeatureHealth,

    /// <summary>Counts of the model's bodies, faces and edges.</summary>
    [JsonStringEnumMemberName("structural")]
    Structural,
}
