/*
 * Exposes the create_chamfer tool as one shared instance. Parse hands the raw JSON to the input
 * normalizer and returns its spec or failure unchanged, and Execute creates a new executor for
 * each call to build the chamfer in the model document.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ChamferCreate;

/// <summary>
/// The <c>create_chamfer</c> native feature tool: input is parsed by
/// <see cref="ChamferCreateInputNormalizer"/> and the chamfer is built by
/// <see cref="ChamferCreateExecutor"/>.
/// </summary>
public sealed class ChamferCreateFeatureTool : NativeFeatureTool<ChamferCreateSpec>
{
    public static readonly ChamferCreateFeatureTool Instance = new ChamferCreateFeatureTool();

    /// <summary>
    /// The private constructor leaves Instance as the only way to get this tool.
    /// </summary>
    private ChamferCreateFeatureTool()
    {
    }

    public override string Name => "create_chamfer";

    public override NativeToolContract Contract => ChamferCreateContracts.CreateChamfer;

    protected override (ChamferCreateSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        (ChamferCreateSpec? spec, OperationResult? failure) = ChamferCreateInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, ChamferCreateSpec spec)
        => new ChamferCreateExecutor().Execute(doc, spec);
}
