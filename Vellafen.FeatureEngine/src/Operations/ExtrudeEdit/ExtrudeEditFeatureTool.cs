/*
 * Exposes extrude editing as the edit_extrude native tool: the normalizer turns input JSON into an
 * ExtrudeEditSpec or an error result, and a parsed spec is applied to the document by a new
 * executor on each call.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ExtrudeEdit;

public sealed class ExtrudeEditFeatureTool : NativeFeatureTool<ExtrudeEditSpec>
{
    public static readonly ExtrudeEditFeatureTool Instance = new();
    private ExtrudeEditFeatureTool() { }

    public override string Name => "edit_extrude";
    public override NativeToolContract Contract => ExtrudeEditContracts.EditExtrude;

    protected override (ExtrudeEditSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = ExtrudeEditInputNormalizer.Parse(inputJson);
        // The normalizer's OperationResult error is passed on as the IOperationResult that the
        // base class expects.
        return (spec, error);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, ExtrudeEditSpec spec)
        => new ExtrudeEditExecutor().Execute(doc, spec);
}
