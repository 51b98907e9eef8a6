/*
 * Registers sketch_add_dimension as a native tool. Parse turns the input JSON into a spec through
 * SketchDimAddInputNormalizer, and Execute runs a new SketchDimAddExecutor on each call, so no
 * executor state carries from one call to the next.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SketchDimAdd;

/// <summary><c>sketch_add_dimension</c> — a driving dimension on chosen sketch entities.</summary>
public sealed class SketchDimAddFeatureTool : NativeFeatureTool<SketchDimAddSpec>
{
    public static readonly SketchDimAddFeatureTool Instance = new();

    /// <summary>
    /// The private constructor makes Instance the only object of this type.
    /// </summary>
    private SketchDimAddFeatureTool() { }

    public override string Name => "sketch_add_dimension";

    public override NativeToolContract Contract => SketchDimAddContracts.SketchAddDimension;

    protected override (SketchDimAddSpec? Spec, IOperationResult? Error) Parse(string inputJson)
        => SketchDimAddInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(IModelDoc2 doc, SketchDimAddSpec spec)
        => new SketchDimAddExecutor().Execute(doc, spec);
}
