/*
 * Registers create_sweep as a native feature tool. Parse delegates to SweepBossInputNormalizer,
 * and Execute hands the resulting spec to a fresh SweepBossExecutor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SweepBoss;

public sealed class SweepBossFeatureTool : NativeFeatureTool<SweepBossSpec>
{
    /// <summary>
    /// The private constructor leaves this as the only instance of the class.
    /// </summary>
    public static readonly SweepBossFeatureTool Instance = new();

    private SweepBossFeatureTool() { }

    public override string Name => "create_sweep";
    public override NativeToolContract Contract => SweepBossContracts.CreateSweep;

    protected override (SweepBossSpec?, IOperationResult?) Parse(string? inputJson)
    {
        var (spec, failure) = SweepBossInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, SweepBossSpec spec)
        => new SweepBossExecutor().Execute(doc, spec);
}
