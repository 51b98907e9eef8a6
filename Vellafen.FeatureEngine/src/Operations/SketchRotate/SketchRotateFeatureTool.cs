/*
 * Binds the name sketch_rotate_entities to its contract, its input parser and its executor through
 * one shared instance. Each Execute call creates a fresh SketchRotateExecutor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchRotate;

public sealed class SketchRotateFeatureTool : NativeFeatureTool<SketchRotateSpec>
{
    public static readonly SketchRotateFeatureTool Instance = new();

    /// <summary>
    /// The private constructor makes Instance the only instance.
    /// </summary>
    private SketchRotateFeatureTool() { }

    public override string Name => "sketch_rotate_entities";

    public override NativeToolContract Contract => SketchRotateContracts.SketchRotate;

    protected override (SketchRotateSpec? Spec, IOperationResult? Error) Parse(string inputJson) =>
        SketchRotateInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(IModelDoc2 doc, SketchRotateSpec spec) =>
        new SketchRotateExecutor().Execute(doc, spec);
}
