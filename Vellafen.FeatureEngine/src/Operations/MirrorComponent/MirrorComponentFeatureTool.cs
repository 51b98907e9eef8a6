/*
 * Binds the mirror_component name and contract to its parser and executor through one shared
 * instance. Parse delegates to the input normalizer, and Execute creates a fresh executor for
 * every call, so no executor state carries over between calls.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.MirrorComponent;

/// <summary>
/// <c>mirror_component</c> — mirror assembly components through a plane as one mirror-components
/// feature.
/// </summary>
public sealed class MirrorComponentFeatureTool : NativeFeatureTool<MirrorComponentSpec>
{
    public static readonly MirrorComponentFeatureTool Instance = new();

    /// <summary>
    /// The private constructor keeps Instance the only object of this type.
    /// </summary>
    private MirrorComponentFeatureTool() { }

    public override string Name => "mirror_component";

    public override NativeToolContract Contract => MirrorComponentContracts.MirrorComponent;

    protected override (MirrorComponentSpec? Spec, IOperationResult? Error) Parse(string inputJson)
        => MirrorComponentInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(IModelDoc2 doc, MirrorComponentSpec spec)
        => new MirrorComponentExecutor().Execute(doc, spec);
}
