/*
 * Holds the validated draft request that DraftCreateInputNormalizer.Parse builds, including an
 * optional ComponentPath. Its defaults, NeutralPlane and propagation mode 4, match the parser's
 * own defaults.
 */
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.DraftCreate;
public sealed record DraftCreateSpec : IComponentScopedSpec
{
    /// <summary>
    /// Given in radians; Parse only builds a spec when this is above zero and not above π/2.
    /// </summary>
    public double AngleRadians { get; init; }
    public DraftType DraftType { get; init; } = DraftType.NeutralPlane;
    public string? NeutralFacePid { get; init; }
    public string? NeutralFaceSelector { get; init; }
    /// <summary>0=explicit faces, 1=tangent neighbours, 2=all neighbours, 3=inner loop, 4=outer loop.</summary>
    public int PropagationType { get; init; } = 4;
    public IReadOnlyList<string> PartingLineEdgePids { get; init; } = Array.Empty<string>();
    public string? PartingLineEdgeSelector { get; init; }
    public bool FlipDirection { get; init; }
    public string? ComponentPath { get; init; }
}
