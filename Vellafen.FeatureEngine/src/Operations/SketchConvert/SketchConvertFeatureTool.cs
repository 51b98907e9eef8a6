/*
 * Exposes the convert-entities operation as the native tool "sketch_convert_entities": input JSON
 * goes through SketchConvertInputNormalizer.Parse, and the parsed spec goes to a new
 * SketchConvertExecutor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchConvert;

public sealed class SketchConvertFeatureTool : NativeFeatureTool<SketchConvertSpec>
{
    /// <summary>
    /// With the constructor private, Instance is the only way to get this tool.
    /// </summary>
    private SketchConvertFeatureTool() { }

    public static readonly SketchConvertFeatureTool Instance = new();

    public override string Name => "sketch_convert_entities";

    public override NativeToolContract Contract => SketchConvertContracts.SketchConvert;

    protected override (SketchConvertSpec? Spec, IOperationResult? Error) Parse(string inputJson) =>
        SketchConvertInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(IModelDoc2 doc, SketchConvertSpec spec) =>
        new SketchConvertExecutor().Execute(doc, spec);
}
