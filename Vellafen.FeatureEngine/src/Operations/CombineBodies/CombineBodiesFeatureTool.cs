/*
 * Exposes combine_bodies as a single shared tool instance. Input JSON is parsed by
 * CombineBodiesInputNormalizer into a spec or an error, and execution builds a new
 * CombineBodiesExecutor for each call. The contract comes from CombineBodiesContracts, and the
 * private constructor keeps Instance as the only object.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.CombineBodies;

/// <summary>
/// Typed, validated access to the <c>combine_bodies</c> operation. Input is parsed by
/// <c>CombineBodiesInputNormalizer</c> and executed by <c>CombineBodiesExecutor</c>.
/// </summary>
public sealed class CombineBodiesFeatureTool : NativeFeatureTool<CombineBodiesSpec>
{
    public static readonly CombineBodiesFeatureTool Instance = new();

    private CombineBodiesFeatureTool() { }
    public override string Name => "combine_bodies";
    public override NativeToolContract Contract => CombineBodiesContracts.CombineBodies;
    protected override (CombineBodiesSpec? Spec, IOperationResult? Error) Parse(string inputJson) => CombineBodiesInputNormalizer.Parse(inputJson);
    protected override IOperationResult Execute(IModelDoc2 doc, CombineBodiesSpec spec) => new CombineBodiesExecutor().Execute(doc, spec);
}
