/*
 * Exposes create_reference_plane as one shared instance that parses JSON input through
 * RefPlaneInputNormalizer and hands each parsed spec to a newly built RefPlaneExecutor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.RefPlane;

/// <summary>
/// Singleton entry for create_reference_plane; input parsing is left to RefPlaneInputNormalizer.
/// </summary>
public sealed class RefPlaneFeatureTool : NativeFeatureTool<RefPlaneSpec>
{
    public static readonly RefPlaneFeatureTool Instance = new();

    /// <summary>
    /// Private, so Instance is the only object of this type.
    /// </summary>
    private RefPlaneFeatureTool()
    {
    }

    public override string Name => "create_reference_plane";

    public override NativeToolContract Contract => RefPlaneContracts.CreateReferencePlane;

    protected override (RefPlaneSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
    {
        var (spec, failure) = RefPlaneInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    /// <summary>
    /// A new executor per call keeps its stored component scope from carrying over between runs.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, RefPlaneSpec spec)
        => new RefPlaneExecutor().Execute(doc, spec);
}
