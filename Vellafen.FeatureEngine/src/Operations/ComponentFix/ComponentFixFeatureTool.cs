/*
 * Two singleton tools, fix_component and float_component, share one spec type, one input
 * normalizer and one executor; they differ only in the fix flag passed when parsing and in the
 * contract each exposes. Each call turns input JSON into a spec or an error result, and a spec is
 * run by a new executor against the document.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ComponentFix;

/// <summary><c>fix_component</c>.</summary>
public sealed class ComponentFixFeatureTool : NativeFeatureTool<ComponentFixSpec>
{
    public static readonly ComponentFixFeatureTool Instance = new();
    /// <summary>
    /// The private constructor leaves Instance as the only object of this tool.
    /// </summary>
    private ComponentFixFeatureTool() { }

    public override string Name => "fix_component";
    public override NativeToolContract Contract => ComponentFixContracts.FixComponent;

    protected override (ComponentFixSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        // The same normalizer serves both tools; only the fix flag differs, and it fixes ToolName
        // on the spec.
        var (value, error) = ComponentFixInputNormalizer.Parse(inputJson, fix: true);
        return (value, error);
    }

    /// <summary>
    /// A new executor is made on every call, so no executor state carries from one call to the
    /// next.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, ComponentFixSpec spec)
        => new ComponentFixExecutor().Execute(doc, spec);
}

/// <summary><c>float_component</c>.</summary>
public sealed class ComponentFloatFeatureTool : NativeFeatureTool<ComponentFixSpec>
{
    public static readonly ComponentFloatFeatureTool Instance = new();
    private ComponentFloatFeatureTool() { }

    public override string Name => "float_component";
    /// <summary>
    /// The spec type is the same as the fix tool's, but this tool exposes its own contract.
    /// </summary>
    public override NativeToolContract Contract => ComponentFixContracts.FloatComponent;

    protected override (ComponentFixSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        // fix: false makes the shared executor call UnfixComponent and expect IsFixed() to read
        // false.
        var (value, error) = ComponentFixInputNormalizer.Parse(inputJson, fix: false);
        return (value, error);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, ComponentFixSpec spec)
        => new ComponentFixExecutor().Execute(doc, spec);
}
