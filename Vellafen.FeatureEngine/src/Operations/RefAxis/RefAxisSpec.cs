using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.RefAxis;

/// <summary>
/// Canonical input for <c>create_reference_axis</c>. Creates a Reference Axis using
/// <c>InsertAxis2(False)</c> with entity selection dependent on axis type.
///
/// Selection matrix:
///   cylinder   → Reference1 = cylindrical FACE PID
///   twoPlanes  → Reference1/2 = two plane names/PIDs
///   edge       → Reference1 = edge PID / axis PID
///   twoPoints  → Reference1/2 = two vertex PIDs
/// </summary>
public sealed class RefAxisSpec : IComponentScopedSpec
{
    /// <summary>
    /// Axis creation mode. Canonical values:
    /// "cylinder", "twoPlanes", "edge", "twoPoints". Default: "cylinder".
    /// </summary>
    [JsonPropertyName("axisType")]
    public string AxisType { get; init; } = "cylinder";

    /// <summary>
    /// Primary reference entity:
    /// - "cylinder"  → cylindrical/conical face PID from get_selection().
    /// - "twoPlanes" → first standard plane name ("Front Plane") or user plane PID.
    /// - "edge"      → edge PID or named edge.
    /// - "twoPoints" → first vertex PID from get_selection().
    /// </summary>
    [JsonPropertyName("reference1")]
    public string Reference1 { get; init; } = "";

    /// <summary>
    /// Secondary reference entity — required for "twoPlanes" (second plane) and
    /// "twoPoints" (second vertex). Empty for other modes.
    /// </summary>
    [JsonPropertyName("reference2")]
    public string Reference2 { get; init; } = "";

    /// <summary>Optional component instance name when the active document is an assembly.</summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}
