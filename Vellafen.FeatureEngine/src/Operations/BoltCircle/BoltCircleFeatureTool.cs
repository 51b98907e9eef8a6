using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.BoltCircle;

public sealed class BoltCircleFeatureTool : NativeFeatureTool<BoltCircleSpec>
{
    public static readonly BoltCircleFeatureTool Instance = new();

    private BoltCircleFeatureTool() { }

    public override string Name => "create_bolt_circle";

    public override NativeToolContract Contract => BoltCircleContracts.CreateBoltCircle;

    // The normalizer turns the wire record into a spec, or into the refusal that explains why it cannot.
    protected override (BoltCircleSpec Spec, IOperationResult? Error) Parse(string inputJson)
    {
        // guard, when non-null, is the refusal and spec is not meant to be used.
        var (spec, guard) = BoltCircleInputNormalizer.Parse(inputJson);
        return (spec, guard);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, BoltCircleSpec spec)
        => new BoltCircleExecutor().Execute(doc, spec);
}
