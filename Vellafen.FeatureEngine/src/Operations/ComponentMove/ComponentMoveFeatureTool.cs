/*
 * Exposes `move_component` through the native dispatch as one shared instance. It hands input JSON
 * to the normalizer for parsing and passes each parsed spec to a new ComponentMoveExecutor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ComponentMove;

/// <summary>
/// <c>move_component</c> — translate, rotate, or both, an existing assembly component in an open
/// assembly.
/// </summary>
public sealed class ComponentMoveFeatureTool : NativeFeatureTool<ComponentMoveSpec>
{
    public static readonly ComponentMoveFeatureTool Instance = new();

    private ComponentMoveFeatureTool() { }

    public override string Name => "move_component";
    public override NativeToolContract Contract => ComponentMoveContracts.MoveComponent;

    protected override (ComponentMoveSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = ComponentMoveInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    /// <summary>
    /// Each call gets a fresh executor, so no state carries over between moves.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, ComponentMoveSpec spec)
        => new ComponentMoveExecutor().Execute(doc, spec);
}
