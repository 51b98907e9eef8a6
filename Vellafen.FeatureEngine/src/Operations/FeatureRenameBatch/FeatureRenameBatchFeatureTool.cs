/*
 * Plugs rename_batch into NativeFeatureTool: input JSON goes through
 * FeatureRenameBatchInputNormalizer, and a parsed spec is handed to a new
 * FeatureRenameBatchExecutor for the given document.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FeatureRenameBatch;

public sealed class FeatureRenameBatchFeatureTool : NativeFeatureTool<FeatureRenameBatchSpec>
{
    /// <summary>
    /// A single shared instance; the private constructor stops any other instance from being
    /// created.
    /// </summary>
    public static readonly FeatureRenameBatchFeatureTool Instance = new();

    private FeatureRenameBatchFeatureTool()
    {
    }

    public override string Name => "rename_batch";

    public override NativeToolContract Contract => FeatureRenameBatchContracts.RenameBatch;

    protected override (FeatureRenameBatchSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, failure) = FeatureRenameBatchInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    protected override IOperationResult Execute(
        IModelDoc2 doc,
        FeatureRenameBatchSpec spec) =>
        new FeatureRenameBatchExecutor().Execute(doc, spec);
}
