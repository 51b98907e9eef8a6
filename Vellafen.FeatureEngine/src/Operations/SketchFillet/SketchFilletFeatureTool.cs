/*
 * Registers sketch_fillet as a single shared tool. It pairs the tool name with its contract,
 * parses input through SketchFilletInputNormalizer and runs a fresh SketchFilletExecutor on each
 * call.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SketchFillet;

public sealed class SketchFilletFeatureTool : NativeFeatureTool<SketchFilletSpec>
{
    public static readonly SketchFilletFeatureTool Instance = new();

    /// <summary>
    /// Private, so Instance is the only object of this type.
    /// </summary>
    private SketchFilletFeatureTool() { }

    public override string Name => "sketch_fillet";
    public override NativeToolContract Contract => SketchFilletContracts.SketchFillet;

    protected override (SketchFilletSpec? Spec, IOperationResult? Error) Parse(string inputJson) =>
        SketchFilletInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, SketchFilletSpec spec) =>
        new SketchFilletExecutor().Execute(doc, spec);
}
