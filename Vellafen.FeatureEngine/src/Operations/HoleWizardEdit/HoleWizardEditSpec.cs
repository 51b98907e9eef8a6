using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.HoleWizardEdit;

/// <summary>
/// A normalised edit request, in meters / named strings.
/// FeatureName is the Hole Wizard feature's own name (e.g. "M6 Tapped Hole1").
/// All sizing properties are optional — send whichever the user changed.
/// </summary>
public sealed record HoleWizardEditSpec : IComponentScopedSpec, IFeatureTargetedSpec
{
    /// <summary>
    /// Name of the Hole Wizard feature to edit (e.g. "M6 Tapped Hole1",
    /// "Simple Hole2"). Resolved against the document's feature tree.
    /// </summary>
    [JsonPropertyName("featureName")]
    public string FeatureName { get; init; } = "";
    /// <summary>
    /// Explicit interface member; shared targeting code reads the name through this without knowing
    /// the spec type.
    /// </summary>
    string IFeatureTargetedSpec.TargetFeatureName => FeatureName;

    /// <summary>
    /// New hole size in SolidWorks designation form, verbatim
    /// (e.g. "M6", "8.4", "1/4-20"). Null when the size is unchanged.
    /// </summary>
    [JsonPropertyName("size")]
    public string? Size { get; init; }

    /// <summary>
    /// New hole diameter in METERS, already converted from the input unit.
    /// Null when the diameter is unchanged.
    /// </summary>
    [JsonPropertyName("diameterMeters")]
    public double? DiameterMeters { get; init; }

    /// <summary>
    /// The wire key the diameter rode in on, or "the relative change" when no
    /// absolute diameter was sent.
    /// </summary>
    [JsonIgnore]
    public string DiameterKey { get; init; } = "the relative change";

    /// <summary>
    /// Relative change to apply to the measured diameter instead of a fixed
    /// <see cref="DiameterMeters"/>.
    /// </summary>
    [JsonPropertyName("relative")]
    public RelativeMagnitude Relative { get; init; } = RelativeMagnitude.None;

    /// <summary>
    /// New blind-hole depth in METERS, already converted from the input unit.
    /// </summary>
    [JsonPropertyName("depthMeters")]
    public double? DepthMeters { get; init; }

    /// <summary>
    /// Termination to switch to: "blind" (uses <see cref="DepthMeters"/>) or
    /// "through_all". Null when only the size/diameter/depth are edited.
    /// </summary>
    [JsonPropertyName("endCondition")]
    public string? EndCondition { get; init; }

    /// <summary>
    /// Optional component instance name when the active document is an
    /// Assembly; on a Part this is ignored.
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }

    /// <summary>
    /// A <see cref="Context.CadTargetRef"/> naming the Hole Wizard to edit; its
    /// owning feature and component path fill in whatever was not sent explicitly.
    /// </summary>
    [JsonPropertyName("targetRef")]
    public Context.CadTargetRef? TargetRef { get; init; }

    /// <summary>
    /// Optional SolidWorks persistent id of the Hole Wizard feature itself.
    /// </summary>
    [JsonPropertyName("featurePid")]
    public string? FeaturePid { get; init; }
}
