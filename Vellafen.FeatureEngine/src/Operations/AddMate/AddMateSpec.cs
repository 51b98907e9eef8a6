using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>
/// The neutral mate the agent wants on an existing assembly: what kind of mate, between which
/// entities (referenced stably by persistent ID), and any distance/angle driving it. Crosses the
/// process boundary as a single JSON object with camelCase, unit-qualified value keys.
/// </summary>
public sealed record AddMateSpec
{
    /// <summary>
    /// Which mate to create; "coincident" unless set.
    /// </summary>
    [JsonPropertyName("mateType")]
    public string MateType { get; init; } = "coincident";

    /// <summary>
    /// The first entity, as its persistent ID string.
    /// </summary>
    [JsonPropertyName("entity1Pid")]
    public string Entity1Pid { get; init; }

    /// <summary>
    /// The second entity, as its persistent ID string.
    /// </summary>
    [JsonPropertyName("entity2Pid")]
    public string Entity2Pid { get; init; }

    /// <summary>
    /// Optional extra entities (persistent ID strings) carried by a multi-entity mate type.
    /// </summary>
    [JsonPropertyName("entityPids")]
    public System.Collections.Generic.IReadOnlyList<string> EntityPids { get; init; }

    /// <summary>
    /// First entity's component name.
    /// </summary>
    [JsonPropertyName("component1")]
    public string Component1 { get; init; }

    /// <summary>
    /// Role of the first endpoint on its component.
    /// </summary>
    [JsonPropertyName("faceRole1")]
    public string FaceRole1 { get; init; }

    /// <summary>
    /// Second entity's component name.
    /// </summary>
    [JsonPropertyName("component2")]
    public string Component2 { get; init; }

    /// <summary>
    /// Role of the second endpoint on its component.
    /// </summary>
    [JsonPropertyName("faceRole2")]
    public string FaceRole2 { get; init; }

    /// <summary>
    /// The mate's distance value, in millimetres.
    /// </summary>
    [JsonPropertyName("distanceMm")]
    public double DistanceMm { get; init; }

    /// <summary>
    /// The mate's angle value, in degrees.
    /// </summary>
    [JsonPropertyName("angleDeg")]
    public double AngleDeg { get; init; }

    /// <summary>
    /// How the two entities are oriented toward each other - see MateAlignment.
    /// </summary>
    [JsonPropertyName("alignment")]
    public MateAlignment Alignment { get; init; }

    /// <summary>
    /// When true, the mate is created for positioning only - SolidWorks' "For positioning only".
    /// </summary>
    [JsonPropertyName("forPositioningOnly")]
    public bool ForPositioningOnly { get; init; }

    /// <summary>
    /// When set (non-null), the mate's distance is a limit range rather than an exact distance;
    /// this is its upper bound, in millimetres.
    /// </summary>
    [JsonPropertyName("maxDistanceMm")]
    public double? MaxDistanceMm { get; init; }

    /// <summary>
    /// The lower bound of the distance range MaxDistanceMm caps, in millimetres.
    /// </summary>
    [JsonPropertyName("minDistanceMm")]
    public double? MinDistanceMm { get; init; }

    /// <summary>
    /// When set (non-null), the mate's angle is a limit range rather than an exact angle; this is
    /// its upper bound, in degrees.
    /// </summary>
    [JsonPropertyName("maxAngleDeg")]
    public double? MaxAngleDeg { get; init; }

    /// <summary>
    /// The lower bound of the angle range MaxAngleDeg caps, in degrees.
    /// </summary>
    [JsonPropertyName("minAngleDeg")]
    public double? MinAngleDeg { get; init; }

    /// <summary>
    /// Lock the component's rotation.
    /// </summary>
    [JsonPropertyName("lockRotation")]
    public bool LockRotation { get; init; }

    /// <summary>
    /// Flip the mate's dimension.
    /// </summary>
    [JsonPropertyName("flipDimension")]
    public bool FlipDimension { get; init; }

    /// <summary>
    /// Reverse the mate's direction.
    /// </summary>
    [JsonPropertyName("reverseDirection")]
    public bool Reverse { get; init; }

    /// <summary>
    /// Width mate's position within the width, as a percentage.
    /// </summary>
    [JsonPropertyName("percent")]
    public double? Percent { get; init; }

    /// <summary>
    /// Width mate's constraint type.
    /// </summary>
    [JsonPropertyName("widthConstraint")]
    public System.Nullable<SolidWorks.Interop.swconst.swMateWidthOptions_e> WidthConstraint { get; init; }

    /// <summary>
    /// Slot mate's constraint type.
    /// </summary>
    [JsonPropertyName("slotConstraint")]
    public System.Nullable<SolidWorks.Interop.swconst.swSlotMateConstraintOptions_e> SlotConstraint { get; init; }

    /// <summary>
    /// Numerator of a ratio-driven mate's ratio.
    /// </summary>
    [JsonPropertyName("ratioNumerator")]
    public double? RatioNumerator { get; init; }

    /// <summary>
    /// Denominator of a ratio-driven mate's ratio.
    /// </summary>
    [JsonPropertyName("ratioDenominator")]
    public double? RatioDenominator { get; init; }

    /// <summary>
    /// Rack and pinion mate's pinion pitch diameter, in millimetres.
    /// </summary>
    [JsonPropertyName("pinionPitchDiameterMm")]
    public double? PinionPitchDiameterMm { get; init; }

    /// <summary>
    /// Rack and pinion mate's rack travel per revolution, in millimetres.
    /// </summary>
    [JsonPropertyName("rackTravelPerRevolutionMm")]
    public double? RackTravelPerRevolutionMm { get; init; }

    /// <summary>
    /// Screw mate's revolutions per millimetre.
    /// </summary>
    [JsonPropertyName("revolutionsPerMm")]
    public double? RevolutionsPerMm { get; init; }

    /// <summary>
    /// Screw mate's linear travel per revolution, in millimetres.
    /// </summary>
    [JsonPropertyName("distancePerRevolutionMm")]
    public double? DistancePerRevolutionMm { get; init; }
}
