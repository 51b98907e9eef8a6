using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchTrimCorner;

/// <summary>
/// Native MCP tool: extend/trim two non-collinear sketch segments to a corner.
/// Operates on an existing sketch identified by <c>sketchName</c> or
/// <c>sketchPid</c>.
/// </summary>
public sealed class SketchTrimCornerFeatureTool : NativeFeatureTool<SketchTrimCornerSpec>
{
    /// <summary>
    /// Single shared instance; the private constructor keeps it the only one, and each Execute call
    /// builds a fresh executor.
    /// </summary>
    public static readonly SketchTrimCornerFeatureTool Instance = new();

    private SketchTrimCornerFeatureTool() { }

    public override string Name => "sketch_trim_corner";

    public override NativeToolContract Contract => SketchTrimCornerContracts.SketchTrimCorner;

    /// <summary>
    /// Input normalization, including the segmentPids alternative, happens in the normalizer; a
    /// non-null Error ends the call before execution.
    /// </summary>
    protected override (SketchTrimCornerSpec Spec, IOperationResult? Error) Parse(string inputJson)
        => SketchTrimCornerInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(IModelDoc2 doc, SketchTrimCornerSpec spec)
        => new SketchTrimCornerExecutor().Execute(doc, spec);
}
