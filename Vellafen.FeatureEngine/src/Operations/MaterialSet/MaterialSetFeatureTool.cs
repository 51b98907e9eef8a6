using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.MaterialSet;

/// <summary>
/// Set the material on the active Part document or on a component inside an Assembly.
///
/// Part context: no componentPath needed — the active document is the target.
/// Assembly context: componentPath is required — resolved without entering edit-part mode.
/// </summary>
public sealed class MaterialSetFeatureTool : NativeFeatureTool<MaterialSetSpec>
{
    /// <summary>
    /// Single shared instance; a new executor is created for each call, so no state carries over
    /// between runs.
    /// </summary>
    public static readonly MaterialSetFeatureTool Instance = new();

    private MaterialSetFeatureTool()
    {
    }

    public override string Name => "set_material";

    public override NativeToolContract Contract => MaterialSetContracts.SetMaterial;

    protected override (MaterialSetSpec Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, errorResult) = MaterialSetInputNormalizer.Parse(inputJson);
        return (spec, errorResult);
    }

    protected override IOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, MaterialSetSpec spec)
    {
        return new MaterialSetExecutor().Execute(doc, spec);
    }
}
