/*
 * Holds one deserialised JSON request for a new sketch. It says where the sketch goes (a world
 * datum, a selected or cached planar face, or a named reference plane). It also carries an
 * optional origin-locating datum with anchor coordinates, the entities to draw, and the
 * full-definition and closed-profile flags.
 */
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

public sealed class SketchCreateSpec
{
    /// <summary>
    /// World datums (Front/Top/Right).
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("plane")]
    public SketchTargetPlane? Plane { get; init; }

    /// <summary>
    /// Planar-face selection (FaceSelector or cached FacePid).
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("useSelectedFace")]
    public bool UseSelectedFace { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("facePid")]
    public string? FacePid { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("faceSelector")]
    public string? FaceSelector { get; init; }

    /// <summary>
    /// User reference-feature plane (by name).
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("refPlaneName")]
    public string? RefPlaneName { get; init; }

    /// <summary>
    /// Optional 'Locate the origin using' datum for the body-drag position sketch.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("positionRef")]
    public PlacementDatum PositionRef { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("anchorX")]
    public double AnchorX { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("anchorY")]
    public double AnchorY { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("fullyDefine")]
    public bool FullyDefine { get; init; }

    /// <summary>
    /// An absent "entities" key leaves this empty list in place rather than null, so the request
    /// simply has zero entities.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("entities")]
    public IReadOnlyList<SketchEntitySpec> Entities { get; init; } = new List<SketchEntitySpec>();

    /// <summary>
    /// Defaults to true when the key is absent, so only an explicit false in the request turns it
    /// off.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("requireClosed")]
    public bool RequireClosed { get; init; } = true;
}
