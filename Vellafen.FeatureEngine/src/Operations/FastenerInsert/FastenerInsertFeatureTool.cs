using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using RegisterToolAttribute = Vellafen.FeatureEngine.Dispatch.RegisterToolAttribute;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert;

/// <summary>
/// MCP dispatch adapter for <c>insert_fastener</c> (fill a hole with a sized, auto-mated screw).
/// Contract lives in <see cref="FastenerInsertContracts"/>, input normalization in
/// <see cref="FastenerInsertInputNormalizer"/>, and the executor performs preconditions/validation/mutation.
/// </summary>
[RegisterTool]
public sealed class FastenerInsertFeatureTool : NativeFeatureTool<FastenerInsertSpec>
{
    /// <summary>
    /// A single shared instance is kept for registration; a fresh executor is built per call, so no
    /// per-call state lives on the tool.
    /// </summary>
    public static readonly FastenerInsertFeatureTool Instance = new();

    private FastenerInsertFeatureTool() { }

    public override string Name => "insert_fastener";
    public override NativeToolContract Contract => FastenerInsertContracts.InsertFastener;

    protected override (FastenerInsertSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
    {
        (FastenerInsertSpec? spec, OperationResult? parseError) = FastenerInsertInputNormalizer.Parse(inputJson);
        return (spec, parseError);
    }

    /// <summary>
    /// Doc type and preconditions are rechecked by the executor, not here.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, FastenerInsertSpec spec)
        => new FastenerInsertExecutor().Execute(doc, spec);
}
