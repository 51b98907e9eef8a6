using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ReplaceComponent;

/// <summary>
/// <see cref="NativeFeatureTool"/> binding for <c>replace_component</c>.
/// Wires up the contract, input normalizer, and executor into a single
/// tool surface that the dispatcher can route to.
/// </summary>
public sealed class ReplaceComponentFeatureTool
    : NativeFeatureTool<ReplaceComponentSpec>
{
    /// <summary>
    /// Single shared instance; the constructor is private so the dispatcher always routes to this
    /// one.
    /// </summary>
    public static readonly ReplaceComponentFeatureTool Instance = new();

    private ReplaceComponentFeatureTool() { }

    public override string Name => "replace_component";
    public override NativeToolContract Contract => ReplaceComponentContracts.ReplaceComponent;

    protected override (ReplaceComponentSpec? Spec, IOperationResult? Error) Parse(string inputJson)
        => ReplaceComponentInputNormalizer.Parse(inputJson);

    /// <summary>
    /// A fresh executor per call, so no state carries between invocations.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, ReplaceComponentSpec spec)
        => new ReplaceComponentExecutor().Execute(doc, spec);
}
