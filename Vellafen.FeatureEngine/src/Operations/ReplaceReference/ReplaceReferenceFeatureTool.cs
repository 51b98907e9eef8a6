/*
 * Exposes the replace_feature_reference operation as a single shared tool. Parse turns raw JSON
 * into a spec or an error result by delegating to ReplaceReferenceInputNormalizer, and Execute
 * runs a new ReplaceReferenceExecutor on each call against the given document.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

public sealed class ReplaceReferenceFeatureTool : NativeFeatureTool<ReplaceReferenceSpec>
{
    public static readonly ReplaceReferenceFeatureTool Instance = new();

    /// <summary>
    /// The private constructor makes Instance the only way to reach this tool.
    /// </summary>
    private ReplaceReferenceFeatureTool()
    {
    }

    public override string Name => "replace_feature_reference";

    public override NativeToolContract Contract => ReplaceReferenceContracts.ReplaceFeatureReference;

    protected override (ReplaceReferenceSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, failure) = ReplaceReferenceInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, ReplaceReferenceSpec spec) =>
        new ReplaceReferenceExecutor().Execute(doc, spec);
}
