/*
 * Registers create_loft as a single shared tool. Input is parsed by LoftBossInputNormalizer under
 * that name, and each call runs a fresh LoftBossExecutor.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.LoftBoss;

/// <summary>
/// Registry-backed native tool for <c>create_loft</c>
/// (<see cref="Dispatch.NativeFeatureTool{TSpec}"/>).
/// </summary>
public sealed class LoftBossFeatureTool : NativeFeatureTool<LoftBossSpec>
{
    /// <summary>
    /// The private constructor keeps Instance as the only instance.
    /// </summary>
    public static readonly LoftBossFeatureTool Instance = new();
    private LoftBossFeatureTool() { }

    public override string Name => "create_loft";
    public override NativeToolContract Contract => LoftBossContracts.CreateLoft;

    protected override (LoftBossSpec Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, failure) = LoftBossInputNormalizer.Parse(inputJson, "create_loft");
        return (spec, failure);
    }

    /// <summary>
    /// A new executor is built per call, so no executor state carries over between calls.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, LoftBossSpec spec) =>
        new LoftBossExecutor().Execute(doc, spec);
}
