/*
 * Registers sketch_mirror_entities as a singleton tool. It pairs the tool name with its contract,
 * hands parsing to SketchMirrorInputNormalizer, and hands execution to SketchMirrorExecutor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchMirror;

public sealed class SketchMirrorFeatureTool : NativeFeatureTool<SketchMirrorSpec>
{
    public static readonly SketchMirrorFeatureTool Instance = new();

    private SketchMirrorFeatureTool()
    {
    }

    public override string Name => "sketch_mirror_entities";

    public override NativeToolContract Contract => SketchMirrorContracts.SketchMirror;

    protected override (SketchMirrorSpec? Spec, IOperationResult? Error) Parse(string inputJson)
        => SketchMirrorInputNormalizer.Parse(inputJson);

    /// <summary>
    /// Each call creates a fresh executor, so no state carries over between invocations.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, SketchMirrorSpec spec)
        => new SketchMirrorExecutor().Execute(doc, spec);
}
