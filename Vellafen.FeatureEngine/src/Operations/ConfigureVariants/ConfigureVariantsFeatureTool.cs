/*
 * Exposes configure_variants as one shared tool instance: JSON input is turned into a spec by the
 * input normalizer, and each execution hands the document and spec to a new
 * ConfigureVariantsExecutor.
 */
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.ConfigureVariants;

public sealed class ConfigureVariantsFeatureTool : NativeFeatureTool<ConfigureVariantsSpec>
{
    public static readonly ConfigureVariantsFeatureTool Instance = new();
    private ConfigureVariantsFeatureTool() { }

    public override string Name => "configure_variants";
    public override NativeToolContract Contract => ConfigureVariantsContracts.ConfigureVariants;

    protected override (ConfigureVariantsSpec Spec, Contracts.IOperationResult? Error) Parse(string inputJson)
    {
        var parsed = ConfigureVariantsInputNormalizer.Parse(inputJson);
        // The normalizer's unnamed tuple is repackaged by position, so its first item must be the
        // spec and its second the error.
        return (parsed.Item1, parsed.Item2);
    }

    protected override Contracts.IOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, ConfigureVariantsSpec spec)
        => new ConfigureVariantsExecutor().Execute(doc, spec);
}
