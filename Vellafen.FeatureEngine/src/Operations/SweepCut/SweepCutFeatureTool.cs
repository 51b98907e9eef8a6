using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.SweepBoss;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SweepCut;

/// <summary>
/// Native tool for creating a swept cut — material removal by sweeping a profile sketch
/// along a path. The subtractive companion to <see cref="SweepBoss.SweepBossFeatureTool"/>:
/// both take a profile and a trajectory.
/// </summary>
public sealed class SweepCutFeatureTool : NativeFeatureTool<SweepBossSpec>
{
    /// <summary>
    /// A single shared instance; the private constructor stops any other from being made.
    /// </summary>
    public static readonly SweepCutFeatureTool Instance = new();

    private SweepCutFeatureTool() { }

    public override string Name => "create_swept_cut";
    public override NativeToolContract Contract => SweepCutContracts.CreateSweptCut;

    protected override (SweepBossSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = SweepCutInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    /// <summary>
    /// A new executor is created on each call, so no state carries over between runs.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, SweepBossSpec spec) =>
        new SweepCutExecutor().Execute(doc, spec);
}
