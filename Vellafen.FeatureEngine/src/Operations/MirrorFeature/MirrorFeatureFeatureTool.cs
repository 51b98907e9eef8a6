/*
 * Binds the create_mirror_feature name and contract to its parser and executor through one shared
 * instance. Execute creates a new MirrorFeatureExecutor for each call, so no state is shared
 * between calls.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.MirrorFeature;

/// <summary><c>create_mirror_feature</c> — mirror features or bodies of one part about a plane.</summary>
public sealed class MirrorFeatureFeatureTool : NativeFeatureTool<MirrorFeatureSpec>
{
    public static readonly MirrorFeatureFeatureTool Instance = new();

    /// <summary>
    /// The private constructor keeps Instance the only object of this type.
    /// </summary>
    private MirrorFeatureFeatureTool() { }

    public override string Name => "create_mirror_feature";

    public override NativeToolContract Contract => MirrorFeatureContracts.CreateMirrorFeature;

    protected override (MirrorFeatureSpec? Spec, IOperationResult? Error) Parse(string inputJson)
        => MirrorFeatureInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(IModelDoc2 doc, MirrorFeatureSpec spec)
        => new MirrorFeatureExecutor().Execute(doc, spec);
}
