using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ComponentSuppress;

/// <summary>
/// <c>suppress_component</c> and its <c>unsuppress_component</c> alias. Both carry the same spec shape —
/// <see cref="ComponentSuppressContracts"/> holds the two contracts — and differ only in whether the
/// named component is suppressed or unsuppressed; <see cref="Parse"/> carries that direction in
/// <see cref="ComponentSuppressSpec.Suppress"/>.
/// </summary>
public sealed class ComponentSuppressFeatureTool : NativeFeatureTool<ComponentSuppressSpec>
{
    /// <summary>
    /// Singleton with a private constructor; one instance per tool name.
    /// </summary>
    public static readonly ComponentSuppressFeatureTool Instance = new();

    private ComponentSuppressFeatureTool()
    {
    }

    public override string Name => "suppress_component";

    public override NativeToolContract Contract => ComponentSuppressContracts.SuppressComponent;

    protected override (ComponentSuppressSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
    {
        // The direction is fixed by the tool, not read from the JSON, so callers can't flip it
        // through an input field.
        var parsed = ComponentSuppressInputNormalizer.Parse(inputJson, suppress: true);
        return (parsed.Spec, parsed.Error);
    }

    /// <summary>
    /// A fresh executor per call, so no state carries over between invocations.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, ComponentSuppressSpec spec) =>
        new ComponentSuppressExecutor().Execute(doc, spec);
}

/// <summary>The <c>unsuppress_component</c> alias of <see cref="ComponentSuppressFeatureTool"/>.</summary>
public sealed class ComponentUnsuppressFeatureTool : NativeFeatureTool<ComponentSuppressSpec>
{
    public static readonly ComponentUnsuppressFeatureTool Instance = new();

    private ComponentUnsuppressFeatureTool()
    {
    }

    public override string Name => "unsuppress_component";

    public override NativeToolContract Contract => ComponentSuppressContracts.UnsuppressComponent;

    protected override (ComponentSuppressSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
    {
        // Same spec shape as suppress_component; only suppress: false differs.
        var parsed = ComponentSuppressInputNormalizer.Parse(inputJson, suppress: false);
        return (parsed.Spec, parsed.Error);
    }

    /// <summary>
    /// Shares the executor with suppress_component; Suppress in the spec picks the target state.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, ComponentSuppressSpec spec) =>
        new ComponentSuppressExecutor().Execute(doc, spec);
}
