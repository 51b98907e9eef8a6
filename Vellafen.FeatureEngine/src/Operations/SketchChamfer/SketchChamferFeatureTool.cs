/*
 * Exposes the chamfer as the native tool named sketch_chamfer, handing JSON parsing to
 * SketchChamferInputNormalizer and execution to a new SketchChamferExecutor on each call.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchChamfer;

public sealed class SketchChamferFeatureTool : NativeFeatureTool<SketchChamferSpec>
{
    /// <summary>
    /// The private constructor leaves this shared instance as the only one.
    /// </summary>
    public static readonly SketchChamferFeatureTool Instance = new();

    private SketchChamferFeatureTool() { }

    public override string Name => "sketch_chamfer";

    public override NativeToolContract Contract => SketchChamferContracts.SketchChamfer;

    protected override (SketchChamferSpec Spec, IOperationResult? Error) Parse(
        string? inputJson)
        => SketchChamferInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(IModelDoc2 doc, SketchChamferSpec spec)
        => new SketchChamferExecutor().Execute(doc, spec);
}
