using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.CutExtrude;

/// <summary>
/// Native feature tool — cut-extrude (pocket / hole removal).
///
/// Parses the input with <see cref="CutExtrudeInputNormalizer"/> and creates
/// the cut through <see cref="CutExtrudeExecutor"/>.
///
/// Contract:
///   Name:        create_cut_extrude
/// </summary>
public sealed class CutExtrudeFeatureTool
    : NativeFeatureTool<CutExtrudeSpec>
{
    /// <summary>
    /// The constructor is private, so the shared Instance below is the only instance.
    /// </summary>
    private CutExtrudeFeatureTool()
    {
    }

    public static readonly CutExtrudeFeatureTool Instance = new();

    public override string Name => "create_cut_extrude";

    public override NativeToolContract Contract =>
        CutExtrudeContracts.CreateCutExtrude;

    protected override (CutExtrudeSpec Spec, IOperationResult? Error)
        Parse(string inputJson)
    {
        var (spec, result) = CutExtrudeInputNormalizer.Parse(inputJson);
        // The spec is null exactly when the normalizer returns an early result, so the
        // null-forgiving operator only hides null on the refusal path.
        return (spec!, result);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, CutExtrudeSpec spec)
    {
        // A new executor is made per call, so no state carries over between cuts.
        var exec = new CutExtrudeExecutor();
        return exec.Execute(doc, spec);
    }
}
