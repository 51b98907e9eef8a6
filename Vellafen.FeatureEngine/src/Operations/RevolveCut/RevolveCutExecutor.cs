/*
 * Wires the revolved-cut operation into the native tool framework. RevolveCutExecutor is the cut
 * flavour of the shared revolve executor. RevolveCutFeatureTool is a singleton tool named
 * create_revolve_cut that parses input through the cut normalizer and runs a fresh executor
 * against the document.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.RevolveCut;

public sealed class RevolveCutExecutor : RevolveExecutor
{
    public RevolveCutExecutor() : base(RevolveVariant.Cut) { }
}

public sealed class RevolveCutFeatureTool : NativeFeatureTool<RevolveSpec>
{
    public static readonly RevolveCutFeatureTool Instance = new();

    private RevolveCutFeatureTool() { }

    public override string Name => "create_revolve_cut";
    public override NativeToolContract Contract => RevolveCutContracts.CreateRevolveCut;

    protected override (RevolveSpec Spec, Contracts.IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, failure) = RevolveCutInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    /// <summary>
    /// Warnings listing inputs that parsing ignored are attached to whatever result the executor
    /// produced.
    /// </summary>
    protected override Contracts.IOperationResult Execute(IModelDoc2 doc, RevolveSpec spec)
        => OperationResult.From(new RevolveCutExecutor().Execute(doc, spec)).WithWarnings(spec.IgnoredInputs);
}
