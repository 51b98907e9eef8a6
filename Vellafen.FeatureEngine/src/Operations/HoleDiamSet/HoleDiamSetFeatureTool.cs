/*
 * Registers set_hole_diameter as one shared tool instance. Parse hands the JSON to
 * HoleDiamSetInputNormalizer and returns its spec or error unchanged. Execute builds a fresh
 * HoleDiamSetExecutor for each call, so no executor state carries over between calls.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.HoleDiamSet;

/// <summary>
/// Changes a hole's diameter.
/// </summary>
public sealed class HoleDiamSetFeatureTool : NativeFeatureTool<HoleDiamSetSpec>
{
    public const string ToolName = "set_hole_diameter";

    public static readonly HoleDiamSetFeatureTool Instance = new();

    /// <summary>
    /// The constructor is private, so Instance is the only object of this type.
    /// </summary>
    private HoleDiamSetFeatureTool() { }

    public override string Name => ToolName;

    public override NativeToolContract Contract => HoleDiamSetContracts.SetHoleDiameter;

    protected override (HoleDiamSetSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = HoleDiamSetInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, HoleDiamSetSpec spec) =>
        new HoleDiamSetExecutor().Execute(doc, spec);
}
