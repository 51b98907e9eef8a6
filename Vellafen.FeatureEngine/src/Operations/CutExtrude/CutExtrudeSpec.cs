using System.Text.Json.Serialization;
#nullable enable

namespace Vellafen.FeatureEngine.Operations.CutExtrude;

/// <summary>
/// Ends of cut; mirrors extrude.
/// </summary>
public enum CutExtrudeEndCondition
{
    /// <summary>
    /// Members are matched by the JSON converter in use, so renaming or reordering them can change
    /// what an incoming request maps to.
    /// </summary>
    Blind,
    ThroughAll,
    ThroughAllBoth,
    ThroughNext,
    UpToSurface,
    Offset,
    MidPlane,
    /// <summary>
    /// The UpTo conditions and Offset stop at a face, which the spec takes from targetFacePid or,
    /// failing that, targetFaceSelector.
    /// </summary>
    UpToVertex,
    UpToBody,
}

/// <summary>
/// Typed spec for <c>create_cut_extrude</c>.
/// </summary>
public sealed record CutExtrudeSpec : Contracts.IComponentScopedSpec
{
    /// <summary>
    /// Required.
    /// </summary>
    [JsonPropertyName("sketchName")]
    public required string SketchName { get; init; }

    /// <summary>
    /// Required. Cut depth in meters (must be &gt; 0). Pass <c>depthInches</c> or <c>depthMm</c> instead...
    /// </summary>
    [JsonPropertyName("depthMeters")]
    public required double DepthMeters { get; init; }

    /// <summary>
    /// Required. Pick the depth semantics. <c>ThroughAll</c> cuts through the part (no <c>depthMeters</c>...
    /// </summary>
    [JsonPropertyName("endCondition")]
    public required CutExtrudeEndCondition EndCondition { get; init; } = CutExtrudeEndCondition.ThroughAll;

    /// <summary>
    /// Direction2. Reverses the default cut direction (which is opposite the sketch's normal).
    /// </summary>
    [JsonPropertyName("flipDirection")]
    public bool FlipDirection { get; init; }

    /// <summary>
    /// FlipSideToCut. Cut the OUTSIDE of the profile instead of the inside. Applies to single-profile cut...
    /// </summary>
    [JsonPropertyName("flipSideToCut")]
    public bool FlipSideToCut { get; init; }

    /// <summary>
    /// Draft angle in degrees. Requires the additional <c>addDraft=true</c> argument (otherwise rejected...
    /// </summary>
    [JsonPropertyName("draftAngleDeg")]
    public double DraftAngleDeg { get; init; }

    /// <summary>
    /// DraftInward. Direction of the draft. Requires the additional <c>addDraft=true</c> argument.
    /// </summary>
    [JsonPropertyName("draftInward")]
    public bool DraftInward { get; init; } = true;

    /// <summary>
    /// Required. Enclosing-component path of the intended target component, verbatim from the topology:
    /// a single...
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }

    /// <summary>
    /// Face stable id (<c>"Face/&lt;componentPath&gt;"</c>, as listed by <c>find_faces</c>) that the sketch lies...
    /// </summary>
    [JsonPropertyName("facePid")]
    public string? FacePid { get; init; }

    /// <summary>
    /// Optional <c>"Face/&lt;path&gt;"</c> naming the face that pins the cut's END — the stop shape for the up-...
    /// </summary>
    [JsonPropertyName("targetFacePid")]
    public string? TargetFacePid { get; init; }

    /// <summary>
    /// Fallback face spelling (<c>"LeadDressDetail&lt;1&gt;.PlnR"</c> — a plane or construction-geometry...
    /// </summary>
    [JsonPropertyName("faceSelector")]
    public string? FaceSelector { get; init; }

    /// <summary>
    /// Fallback spelling of the end-pinning face, for when <c>targetFacePid</c> cannot be resolved.
    /// </summary>
    [JsonPropertyName("targetFaceSelector")]
    public string? TargetFaceSelector { get; init; }

    /// <summary>
    /// Optional. Surgical-cut scope for parametric two-axis rectangles: cut only the selected rectangle'...
    /// </summary>
    [JsonPropertyName("rectWidthMm")]
    public double RectWidthMm { get; init; }

    /// <summary>
    /// See <see cref="RectWidthMm"/>. Rows win over columns; mixed on both axes is refused.
    /// </summary>
    [JsonPropertyName("rectHeightMm")]
    public double RectHeightMm { get; init; }

    /// <summary>
    /// Construction goes through the required init properties, so a deserialized spec lacking
    /// sketchName, depthMeters or endCondition is rejected instead of defaulting.
    /// </summary>
    public CutExtrudeSpec() { }
}
