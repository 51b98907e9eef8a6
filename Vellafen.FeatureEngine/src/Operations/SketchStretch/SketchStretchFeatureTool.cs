/*
 * Registers the stretch as the dispatchable tool sketch_stretch_entities:
 * SketchStretchInputNormalizer parses its JSON input, and each call runs on a new
 * SketchStretchExecutor.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SketchStretch;

public sealed class SketchStretchFeatureTool : NativeFeatureTool<SketchStretchSpec>
{
    /// <summary>Dispatch: Sketch Stretch.</summary>
    public static readonly SketchStretchFeatureTool Instance = new();

    /// <summary>
    /// The private constructor leaves Instance as the only instance.
    /// </summary>
    private SketchStretchFeatureTool()
    {
    }

    public override string Name => "sketch_stretch_entities";
    public override NativeToolContract Contract => SketchStretchContracts.SketchStretch;

    protected override (SketchStretchSpec Spec, Contracts.IOperationResult? Error) Parse(string inputJson) =>
        SketchStretchInputNormalizer.Parse(inputJson);

    protected override Contracts.IOperationResult Execute(
        SolidWorks.Interop.sldworks.IModelDoc2 doc, SketchStretchSpec spec) =>
        new SketchStretchExecutor().Execute(doc, spec);
}
