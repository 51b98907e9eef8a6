/*
 * Registers the revolve boss as the create_revolve_boss tool. It parses with the shared revolve
 * parser fixed to the Boss variant and runs RevolveBaseExecutor. The executor's result is wrapped
 * as an operation result, with the spec's ignored inputs attached as warnings.
 */
using System.Collections.Generic;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.RevolveBase;

// The rotational first body as a feature tool. The thin shell parses and maps; everything shared
// lives alongside (spec, executor, contract, parser).

public sealed class RevolveBaseFeatureTool : NativeFeatureTool<RevolveSpec>
{
    private RevolveBaseFeatureTool() { }
    public static readonly RevolveBaseFeatureTool Instance = new();

    public override string Name => "create_revolve_boss";
    public override NativeToolContract Contract => RevolveBaseContracts.CreateRevolveBoss;

    protected override (RevolveSpec, IOperationResult) Parse(string inputJson)
    {
        var (spec, failure) = RevolveInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    /// <summary>
    /// Inputs the parser set aside are reported back as warnings rather than dropped silently.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, RevolveSpec spec)
        => OperationResult
            .From(new RevolveBaseExecutor().Execute(doc, spec))
            .WithWarnings(spec.IgnoredInputs);
}

public static class RevolveInputNormalizer
{
    /// <summary>
    /// This is the accepted key set for the Boss variant, taken from the shared revolve vocabulary.
    /// </summary>
    public static readonly IReadOnlySet<string> Keys = RevolveInputVocabulary.KeysFor(RevolveVariant.Boss);

    public static (RevolveSpec?, OperationResult?) Parse(string inputJson)
        => RevolveInputParser.Parse(inputJson, RevolveVariant.Boss);
}
