/*
 * Exposes sketch_trim_power as one shared instance whose Parse hands the raw JSON to
 * SketchTrimPowerInputNormalizer and whose Execute runs a new SketchTrimPowerExecutor on each
 * call.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SketchTrimPower;

public sealed class SketchTrimPowerFeatureTool : NativeFeatureTool<SketchTrimPowerSpec>
{
    /// <summary>
    /// Private, so Instance stays the only object.
    /// </summary>
    private SketchTrimPowerFeatureTool() { }

    public static readonly SketchTrimPowerFeatureTool Instance = new();

    public override string Name => "sketch_trim_power";

    public override NativeToolContract Contract => SketchTrimPowerContracts.SketchTrimPower;

    protected override (SketchTrimPowerSpec Spec,
                        Vellafen.FeatureEngine.Contracts.IOperationResult? Error) Parse(string inputJson)
        => SketchTrimPowerInputNormalizer.Parse(inputJson);

    protected override Vellafen.FeatureEngine.Contracts.IOperationResult Execute(
        SolidWorks.Interop.sldworks.IModelDoc2 doc, SketchTrimPowerSpec spec)
        => new SketchTrimPowerExecutor().Execute(doc, spec);
}
