/*
 * Exposes create_lofted_cut using the same LoftBossSpec input as create_loft. It parses through
 * LoftCutInputNormalizer, so the errors carry the cut's tool name, and runs a new LoftCutExecutor
 * per call.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.LoftBoss;

namespace Vellafen.FeatureEngine.Operations.LoftCut;

/// <summary>
/// Native tool shim for <c>create_lofted_cut</c>. Parses the input through
/// <see cref="LoftCutInputNormalizer"/> and runs <see cref="LoftCutExecutor" />.
/// </summary>
public sealed class LoftCutFeatureTool : NativeFeatureTool<LoftBossSpec>
{
    /// <summary>
    /// The only instance; the private constructor blocks any other.
    /// </summary>
    public static readonly LoftCutFeatureTool Instance = new();
    private LoftCutFeatureTool() { }

    public override string Name => "create_lofted_cut";
    public override NativeToolContract Contract => LoftCutContracts.CreateLoftedCut;

    protected override (LoftBossSpec Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, failure) = LoftCutInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, LoftBossSpec spec) =>
        new LoftCutExecutor().Execute(doc, spec);
}
