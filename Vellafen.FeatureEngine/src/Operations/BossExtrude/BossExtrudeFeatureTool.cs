/*
 * Wires boss-extrude input normalization and execution into the generic native-tool base, where
 * JSON becomes a spec or an error result.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.BossExtrude;

public sealed class BossExtrudeFeatureTool : NativeFeatureTool<BossExtrudeSpec>
{
    /// <summary>
    /// The private constructor makes this the only instance.
    /// </summary>
    public static readonly BossExtrudeFeatureTool Instance = new();

    private BossExtrudeFeatureTool() { }

    public override string Name => "create_boss_extrude";

    public override NativeToolContract Contract => BossExtrudeContracts.CreateBossExtrude;

    protected override (BossExtrudeSpec Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, err) = BossExtrudeInputNormalizer.Parse(inputJson);
        return (spec, err);
    }

    /// <summary>
    /// A new executor per call shares no executor state between calls.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, BossExtrudeSpec spec)
        => new BossExtrudeExecutor().Execute(doc, spec);
}
