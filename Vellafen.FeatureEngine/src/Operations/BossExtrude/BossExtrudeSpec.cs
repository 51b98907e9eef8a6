using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.BossExtrude;

/// <summary>
/// Typed request for create_extruded_feature (Boss-Extrude).
///
/// Units:
///   - DepthMeters       always metres (SolidWorks' own internal unit, so the
///                        caller does not need to convert).
///   - DraftAngleDeg     in degrees.
/// </summary>
public sealed record BossExtrudeSpec : IComponentScopedSpec
{
    /// <summary>
    /// SketchName defaults to empty rather than null, so a request that omits it still
    /// deserializes; the spec alone does not reject it, and an empty name is left for whatever runs
    /// the extrude to handle. The remaining string members follow the same rule, where empty means
    /// absent.
    /// </summary>
    [JsonPropertyName("sketchName")]
    public string SketchName { get; init; } = "";

    /// <summary>
    /// Extrusion distance in metres (SolidWorks SI base unit).
    /// </summary>
    [JsonPropertyName("depthMeters")]
    public double DepthMeters { get; init; }

    /// <summary>
    /// End condition of the first direction. Default Blind.
    /// </summary>
    [JsonPropertyName("endCondition")]
    public BossExtrudeEndCondition EndCondition { get; init; } =
        BossExtrudeEndCondition.Blind;

    /// <summary>
    /// Whether to reverse the extrude direction. Default false = no flip.
    /// </summary>
    [JsonPropertyName("flipDirection")]
    public bool FlipDirection { get; init; }

    /// <summary>
    /// Draft angle in degrees. 0 = no draft (straight wall).
    /// </summary>
    [JsonPropertyName("draftAngleDeg")]
    public double DraftAngleDeg { get; init; }

    /// <summary>
    /// True = taper inward; false = taper outward.
    /// Default true.
    /// </summary>
    [JsonPropertyName("draftInward")]
    public bool DraftInward { get; init; } = true;

    /// <summary>
    /// Thin-feature flag. When true, the wall thickness is taken from
    /// <see cref="WallThicknessMeters"/>. Defaults to false — normal
    /// extrude.
    /// </summary>
    [JsonPropertyName("thinFeature")]
    public bool ThinFeature { get; init; }

    /// <summary>
    /// Wall thickness in metres for thin-feature extrudes
    /// (<see cref="ThinFeature"/> = true).
    /// </summary>
    [JsonPropertyName("wallThicknessMeters")]
    public double WallThicknessMeters { get; init; }

    // ---- Scoped execution ---------------------------------------------------
    // See IComponentScopedSpec.

    /// <summary>Forward-slash component instance path; empty = root / active doc.</summary>
    [JsonPropertyName("componentPath")]
    public string ComponentPath { get; init; } = "";

    /// <summary>Persistent reference of the target face; empty = none.</summary>
    [JsonPropertyName("targetFacePid")]
    public string TargetFacePid { get; init; } = "";

    /// <summary>
    /// Selector string naming the target face. Empty = absent.
    /// </summary>
    [JsonPropertyName("targetFaceSelector")]
    public string TargetFaceSelector { get; init; } = "";

    /// <summary>Second end condition; None = one-directional.</summary>
    [JsonPropertyName("endCondition2")]
    public BossExtrudeSecondEndCondition EndCondition2 { get; init; }
        = BossExtrudeSecondEndCondition.None;

    /// <summary>Distance in metres for the second direction (requires EndCondition2 != None).</summary>
    [JsonPropertyName("depth2Meters")]
    public double Depth2Meters { get; init; }

    /// <summary>Whether the result is merged into existing bodies. Default true.</summary>
    [JsonPropertyName("merge")]
    public bool Merge { get; init; } = true;
}
