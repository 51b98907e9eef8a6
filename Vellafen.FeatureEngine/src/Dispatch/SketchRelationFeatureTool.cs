/*
 * Exposes the sketch-relation operation to the dispatcher through one shared tool object. The
 * normalizer turns input JSON into either a spec or an error result, and each parsed spec is run
 * against the given document by a new executor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.SketchRelation;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// Operator binding for <c>add_sketch_relation</c> — wraps the existing
/// <see cref="SketchRelationExecutor"/> so the orchestrator can dispatch it.
/// </summary>
public sealed class SketchRelationFeatureTool : NativeFeatureTool<SketchRelationSpec>
{
    public static readonly SketchRelationFeatureTool Instance = new();

    /// <summary>
    /// Private, so Instance is the only object of this type.
    /// </summary>
    private SketchRelationFeatureTool() { }

    public override string Name => "add_sketch_relation";
    public override NativeToolContract Contract => SketchRelationContracts.AddSketchRelation;

    protected override (SketchRelationSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
        => SketchRelationInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, SketchRelationSpec spec)
        => new SketchRelationExecutor().Execute(doc, spec);
}
