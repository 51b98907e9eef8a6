/*
 * Adapts edit_chamfer to the NativeFeatureTool dispatch base: parsing is handed to
 * ChamferEditInputNormalizer and execution to a fresh ChamferEditExecutor on each call.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.ChamferEdit;

public sealed class ChamferEditFeatureTool : NativeFeatureTool<ChamferEditSpec>
{
    public static readonly ChamferEditFeatureTool Instance = new();

    /// <summary>
    /// The private constructor keeps Instance the only object; it holds no fields, so sharing it
    /// across calls carries no state.
    /// </summary>
    private ChamferEditFeatureTool() { }

    public override string Name => "edit_chamfer";
    public override NativeToolContract Contract => ChamferEditContracts.EditChamfer;

    protected override (ChamferEditSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
    {
        var parsed = ChamferEditInputNormalizer.Parse(inputJson);
        return (parsed.Spec, parsed.Error);
    }

    protected override IOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, ChamferEditSpec spec) =>
        new ChamferEditExecutor().Execute(doc, spec);
}
