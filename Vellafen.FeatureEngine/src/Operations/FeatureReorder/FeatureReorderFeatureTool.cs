namespace Vellafen.FeatureEngine.Operations.FeatureReorder;

using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

/// <summary>Native feature tool for <c>reorder_feature</c> — moves a feature up/down
/// in the FeatureManager tree. Wraps <see cref="FeatureReorderExecutor"/> via the
/// <see cref="NativeFeatureTool{TSpec}"/> base.
/// Parses input via <see cref="FeatureReorderInputNormalizer"/>; on parse failure, the returned
/// envelope is propagated unchanged. On success the spec is handed to the executor.</summary>
public sealed class FeatureReorderFeatureTool : NativeFeatureTool<FeatureReorderSpec>
{
    private FeatureReorderFeatureTool() { }
    public static readonly FeatureReorderFeatureTool Instance = new();

    public override string Name => "reorder_feature";
    public override NativeToolContract Contract => FeatureReorderContracts.ReorderFeature;

    protected override (FeatureReorderSpec?, IOperationResult?) Parse(string inputJson)
    {
        // A parse error is passed through as-is; the executor only runs when a spec came back.
        var (spec, error) = FeatureReorderInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, FeatureReorderSpec spec)
        => new FeatureReorderExecutor().Execute(doc, spec);
}
