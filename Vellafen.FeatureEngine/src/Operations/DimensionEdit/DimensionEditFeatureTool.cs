/*
 * Ties the set_dimension name and its contract to the dimension-edit pipeline. Parse turns input
 * JSON into a DimensionEditSpec through DimensionEditInputNormalizer, and Execute applies a spec
 * with a new DimensionEditExecutor on each call.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.DimensionEdit;

public sealed class DimensionEditFeatureTool : NativeFeatureTool<DimensionEditSpec>
{
    /// <summary>
    /// The constructor is private, so Instance is the only object of this type.
    /// </summary>
    public static readonly DimensionEditFeatureTool Instance = new();
    private DimensionEditFeatureTool() { }

    public override string Name => "set_dimension";
    public override NativeToolContract Contract => DimensionEditContracts.SetDimension;

    protected override (DimensionEditSpec?, IOperationResult) Parse(string inputJson) => DimensionEditInputNormalizer.Parse(inputJson);
    protected override IOperationResult Execute(IModelDoc2 doc, DimensionEditSpec spec) => new DimensionEditExecutor().Execute(doc, spec);
}
