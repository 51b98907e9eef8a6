/*
 * Registers sketch_offset_entities as a native feature tool. One shared instance supplies the
 * tool's name and contract, passes raw input JSON to SketchOffsetInputNormalizer, and runs each
 * parsed spec through a new SketchOffsetExecutor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchOffset;

public sealed class SketchOffsetFeatureTool : NativeFeatureTool<SketchOffsetSpec>
{
    /// <summary>
    /// Private so that the static Instance is the only one.
    /// </summary>
    private SketchOffsetFeatureTool()
    {
    }

    public static readonly SketchOffsetFeatureTool Instance = new();

    public override string Name => "sketch_offset_entities";

    public override NativeToolContract Contract => SketchOffsetContracts.SketchOffset;

    protected override (SketchOffsetSpec? Spec, IOperationResult? Error) Parse(string inputJson) =>
        SketchOffsetInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(IModelDoc2 doc, SketchOffsetSpec spec) =>
        new SketchOffsetExecutor().Execute(doc, spec);
}
