using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.HoleBatchEdit;

/// <summary>
/// The <c>edit_hole_batch</c> dispatch tool. Parses and validates its own JSON input through
/// <see cref="HoleBatchEditInputNormalizer"/>, then runs the batch through
/// <see cref="HoleBatchEditExecutor"/>.
/// </summary>
public sealed class HoleBatchEditFeatureTool : NativeFeatureTool<HoleBatchEditSpec>
{
    public static readonly HoleBatchEditFeatureTool Instance = new();
    private HoleBatchEditFeatureTool() { }

    public override string Name => "edit_hole_batch";

    public override NativeToolContract Contract => HoleBatchEditContracts.EditHoleBatch;

    /// <summary>
    /// The normalizer's error is returned as the base contract's IOperationResult, so a null spec
    /// here always carries an error from the normalizer or the shared parser.
    /// </summary>
    protected override (HoleBatchEditSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = HoleBatchEditInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    /// <summary>
    /// A fresh executor is built per call, so no executor state carries over between batches even
    /// though the tool itself is a shared singleton.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, HoleBatchEditSpec spec) =>
        new HoleBatchEditExecutor().Execute(doc, spec);
}
