using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ComponentDelete;

/// <summary>
/// <c>delete_component</c> — permanently remove an assembly component instance. Irreversible.
/// </summary>
/// <remarks>
/// This is deliberately NOT <c>NativeMacroFeatureTool</c>, unlike sibling component-management
/// tools such as <c>suppress_component</c>: the authoritative result comes from
/// <c>ComponentDeleteExecutor</c>'s own before/after evidence instead.
/// </remarks>
public sealed class ComponentDeleteFeatureTool : NativeFeatureTool<ComponentDeleteSpec>
{
    /// <summary>Singleton instance.</summary>
    public static readonly ComponentDeleteFeatureTool Instance = new();
    /// <summary>
    /// The private constructor keeps Instance the only object; a new executor is still made for
    /// each call, so no state carries between calls.
    /// </summary>
    private ComponentDeleteFeatureTool() { }

    /// <inheritdoc/>
    public override string Name => "delete_component";

    /// <inheritdoc/>
    public override NativeToolContract Contract => ComponentDeleteContracts.DeleteComponent;

    /// <inheritdoc/>
    protected override (ComponentDeleteSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        // Parse errors come back as results, not exceptions, so an invalid input never reaches
        // Execute.
        var (value, error) = ComponentDeleteInputNormalizer.Parse(inputJson);
        return (value, error);
    }

    /// <inheritdoc/>
    protected override IOperationResult Execute(IModelDoc2 doc, ComponentDeleteSpec spec)
        => new ComponentDeleteExecutor().Execute(doc, spec);
}
