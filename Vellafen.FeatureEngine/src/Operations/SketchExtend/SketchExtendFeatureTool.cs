/*
 * Registers sketch_extend as a single shared tool. It pairs the tool name with its contract,
 * parses input through SketchExtendInputNormalizer and runs a fresh SketchExtendExecutor on each
 * call.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SketchExtend;

public sealed class SketchExtendFeatureTool : NativeFeatureTool<SketchExtendSpec>
{
    public static readonly SketchExtendFeatureTool Instance = new();

    /// <summary>
    /// Private, so Instance is the only object of this type.
    /// </summary>
    private SketchExtendFeatureTool() { }

    public override string Name => "sketch_extend";
    public override NativeToolContract Contract => SketchExtendContracts.SketchExtend;

    protected override (SketchExtendSpec? Spec, IOperationResult? Error) Parse(string inputJson) =>
        SketchExtendInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, SketchExtendSpec spec) =>
        new SketchExtendExecutor().Execute(doc, spec);
}
