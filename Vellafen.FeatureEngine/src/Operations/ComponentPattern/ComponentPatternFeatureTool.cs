/*
 * Exposes the component pattern as a named native tool. Parsing goes to
 * ComponentPatternInputNormalizer, and each Execute call builds a new ComponentPatternExecutor for
 * the document and spec.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.ComponentPattern;

/// <summary>Assembly component pattern — repeats whole components as one linked feature.</summary>
public sealed class ComponentPatternFeatureTool : NativeFeatureTool<ComponentPatternSpec>
{
    /// <summary>
    /// The private constructor makes this the only instance.
    /// </summary>
    public static readonly ComponentPatternFeatureTool Instance = new();

    private ComponentPatternFeatureTool()
    {
    }

    public override string Name => "create_component_pattern";
    public override NativeToolContract Contract => ComponentPatternContracts.CreateComponentPattern;

    protected override (ComponentPatternSpec? Spec, IOperationResult? Error) Parse(string inputJson)
        => ComponentPatternInputNormalizer.Parse(inputJson);

    /// <summary>
    /// A new executor per call, so no operator state is shared between calls.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, ComponentPatternSpec spec)
        => new ComponentPatternExecutor().Execute(doc, spec);
}
