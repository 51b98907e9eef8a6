/*
 * Carries the parameters of a circular hole pattern on a face, read from JSON through the named
 * properties. Numbers go through the Flexible converters, and enums are read and written as their
 * names. Properties marked JsonIgnore never come from or go to JSON, so they keep their defaults
 * unless an object initializer or a with expression sets them.
 */
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.HoleWizard;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.BoltCircle;

public sealed record BoltCircleSpec : IComponentScopedSpec
{
    /// <summary>
    /// Equals the JSON name of Size and is the default of HoleDiameterKey, which ties the diameter
    /// to the named-size field.
    /// </summary>
    public const string SizeDesignationKey = "size";

    [JsonPropertyName("facePid")]
    public string FacePid { get; init; } = "";

    [JsonPropertyName("faceSelector")]
    public string? FaceSelector { get; init; }

    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }

    /// <summary>
    /// Defaults to six holes when count is absent from the JSON.
    /// </summary>
    [JsonPropertyName("count")]
    [JsonConverter(typeof(FlexibleInt32JsonConverter))]
    public int Count { get; init; } = 6;

    /// <summary>
    /// Defaults to 0 when absent; CallerSpecifiedPcd records separately whether a positive value
    /// was given.
    /// </summary>
    [JsonPropertyName("pcdRadiusM")]
    [JsonConverter(typeof(FlexibleDoubleJsonConverter))]
    public double PcdRadiusM { get; init; }

    [JsonPropertyName("startAngleDeg")]
    [JsonConverter(typeof(FlexibleDoubleJsonConverter))]
    public double StartAngleDeg { get; init; }

    [JsonPropertyName("holeFamily")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public HoleFamily HoleFamily { get; init; } = HoleFamily.Simple;

    /// <summary>
    /// Has no initializer, so an absent holeMethod leaves the enum's zero value.
    /// </summary>
    [JsonPropertyName("holeMethod")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BoltCircleHoleMethod HoleMethod { get; init; }

    [JsonPropertyName("holeDiameterM")]
    [JsonConverter(typeof(FlexibleDoubleJsonConverter))]
    public double HoleDiameterM { get; init; }

    /// <summary>
    /// Named-size companion key matching <see cref="HoleDiameterM"/>.
    /// Defaults to <see cref="SizeDesignationKey"/>; never serialized.
    /// </summary>
    [JsonIgnore]
    public string HoleDiameterKey { get; init; } = SizeDesignationKey;

    [JsonPropertyName("size")]
    public string? Size { get; init; } = "6";

    /// <summary>
    /// An absent endCondition means through all; Depth is a separate field that defaults to 0.
    /// </summary>
    [JsonPropertyName("endCondition")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public HoleEndCondition EndCondition { get; init; } = HoleEndCondition.ThroughAll;

    [JsonPropertyName("depth")]
    [JsonConverter(typeof(FlexibleDoubleJsonConverter))]
    public double Depth { get; init; }

    [JsonIgnore]
    public bool IsVagueCall { get; init; }

    /// <summary>
    /// True when caller supplied a positive <c>pcdRadiusM</c>.
    /// </summary>
    [JsonIgnore]
    public bool CallerSpecifiedPcd { get; init; }

    /// <summary>
    /// True when caller supplied a positive <see cref="HoleDiameterM"/> OR a
    /// non-empty <see cref="Size"/>.
    /// </summary>
    [JsonIgnore]
    public bool CallerSpecifiedHole { get; init; }
}
