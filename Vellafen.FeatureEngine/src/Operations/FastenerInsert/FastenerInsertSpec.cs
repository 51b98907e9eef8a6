using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert;

/// <summary>
/// Inputs to <see cref="FastenerInsertCommand"/>. Wire contract is camelCase.
/// </summary>
/// <param name="HoleComponent">Component owning the hole. Same shape as <c>FindHolesCommand</c> emits.</param>
/// <param name="HoleDiameterMm">Nominal bore diameter; required, > 0.</param>
/// <param name="HoleDepthMm">Optional cylindrical depth; 0 ⇒ assume through-hole, used for shank-length advisory.</param>
/// <param name="XMm">Hint for the planar face's mouth (only used when <paramref name="HoleFacePid"/> is empty).</param>
/// <param name="YMm">Hint, see <paramref name="XMm"/>.</param>
/// <param name="ZMm">Hint, see <paramref name="XMm"/>.</param>
/// <param name="HoleFacePid">
/// Optional pre-resolved planar-face PID (when caller already has one from face_surface_probe or analyze_regions).
/// Takes priority over the X/Y/Z hint when both are supplied.
/// </param>
/// <param name="Source">
/// "auto" (default — Company → Toolbox → Parametric), "company", "toolbox", or "parametric".
/// Forcing one source is useful for tests and for hosts that have already done their own lookup.
/// </param>
/// <param name="CompanyPartPath">
/// Optional absolute path to a company fastener part (or library folder). When provided, the
/// Company source uses it instead of scanning common locations.
/// </param>
/// <param name="AddMates">If true, the provision's mates (concentric + coincident) are applied. Default true.</param>
public sealed record FastenerInsertSpec
{
    /// <summary>
    /// These names are the camelCase wire contract; the normalizer always writes the first alias of
    /// each group.
    /// </summary>
    [JsonPropertyName("holeComponent")]
    public string HoleComponent { get; init; } = "";

    [JsonPropertyName("holeDiameterMm")]
    public double HoleDiameterMm { get; init; }

    /// <summary>
    /// 0 also stands for a depth that was absent or not numeric, since the normalizer defaults it
    /// to 0.
    /// </summary>
    [JsonPropertyName("holeDepthMm")]
    public double HoleDepthMm { get; init; }

    /// <summary>
    /// Stays 0 when no position was given, which cannot be told apart from a real origin point.
    /// </summary>
    [JsonPropertyName("xMm")]
    public double XMm { get; init; }

    [JsonPropertyName("yMm")]
    public double YMm { get; init; }

    [JsonPropertyName("zMm")]
    public double ZMm { get; init; }

    [JsonPropertyName("holeFacePid")]
    public string? HoleFacePid { get; init; }

    /// <summary>
    /// Always lower-cased by the normalizer; it may still hold "generate" or "generated".
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; init; } = "auto";

    [JsonPropertyName("companyPartPath")]
    public string? CompanyPartPath { get; init; }

    /// <summary>
    /// Defaults to true, so mates are added unless the input explicitly turns them off.
    /// </summary>
    [JsonPropertyName("addMates")]
    public bool AddMates { get; init; } = true;
}
