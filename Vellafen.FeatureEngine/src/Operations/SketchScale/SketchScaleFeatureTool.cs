/*
 * Registers sketch_scale_entities as a singleton tool. JSON parsing goes to
 * SketchScaleInputNormalizer, and each Execute call creates a fresh SketchScaleExecutor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchScale;

public sealed class SketchScaleFeatureTool : NativeFeatureTool<SketchScaleSpec>
{
    public static readonly SketchScaleFeatureTool Instance = new();

    /// <summary>
    /// The private constructor keeps Instance as the only object.
    /// </summary>
    private SketchScaleFeatureTool()
    {
    }

    public override string Name => "sketch_scale_entities";
    public override NativeToolContract Contract => SketchScaleContracts.SketchScale;

    protected override (SketchScaleSpec? Spec, IOperationResult? Error) Parse(string inputJson) =>
        SketchScaleInputNormalizer.Parse(inputJson);

    /// <summary>
    /// A new executor per call means no executor state carries over between requests.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, SketchScaleSpec spec) =>
        new SketchScaleExecutor().Execute(doc, spec);
}
