/*
 * Exposes the sketch dimension operation as a tool: the input JSON is parsed into a spec by the
 * input normalizer, then the document and spec go to a new SketchDimSetExecutor. One shared
 * instance serves every call.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.SketchDimSet;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchDimSet;

public sealed class SketchDimSetFeatureTool : NativeFeatureTool<SketchDimSetSpec>
{
    public static readonly SketchDimSetFeatureTool Instance = new();
    private SketchDimSetFeatureTool() { }

    public override string Name => "sketch_set_dimension";
    public override NativeToolContract Contract => SketchDimSetContracts.SketchSetDimension;

    protected override (SketchDimSetSpec Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = SketchDimSetInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    /// <summary>
    /// Each call builds its own executor rather than reusing one.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, SketchDimSetSpec spec)
        => new SketchDimSetExecutor().Execute(doc, spec);
}
