using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// delete_sketch_relation — remove relations from a sketch, by index, in one call.
/// This is the reversal paired with add_sketch_relation: read the named relation's
/// index[] from get_sketch_introspection (or from a check_references entry) and
/// remove it here.
/// </summary>
public sealed class DeleteSketchRelationFeatureTool
    : NativeFeatureTool<DeleteSketchRelationSpec>
{
    /// <summary>
    /// A single shared instance; Execute builds a new executor for each call, so no state carries
    /// over between calls.
    /// </summary>
    public static readonly DeleteSketchRelationFeatureTool Instance = new();

    private DeleteSketchRelationFeatureTool()
    {
    }

    public override string Name => "delete_sketch_relation";

    public override NativeToolContract Contract => DeleteSketchRelationContracts.DeleteSketchRelation;

    /// <summary>
    /// Parse errors come back as an operation result instead of an exception, so the dispatcher can
    /// return them directly.
    /// </summary>
    protected override (DeleteSketchRelationSpec? Spec, IOperationResult? Error) Parse(string inputJson)
        => DeleteSketchRelationInputNormalizer.Parse(inputJson);

    protected override IOperationResult Execute(IModelDoc2 doc, DeleteSketchRelationSpec spec)
        => new DeleteSketchRelationExecutor().Execute(doc, spec);
}
