/*
 * Exposes manage_configuration as a single shared Instance that supplies the tool's name and
 * contract. It hands raw JSON to the normalizer and passes each parsed spec, together with the
 * document, to a newly built executor.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Configuration;

/// <summary>
/// The <c>manage_configuration</c> tool entrypoint. Parsing is delegated to
/// <see cref="ManageConfigurationInputNormalizer"/> and execution to
/// <see cref="ManageConfigurationExecutor"/>.
/// </summary>
public sealed class ManageConfigurationFeatureTool : NativeFeatureTool<ManageConfigurationSpec>
{
    public static readonly ManageConfigurationFeatureTool Instance = new();

    private ManageConfigurationFeatureTool()
    {
    }

    public override string Name => "manage_configuration";

    public override NativeToolContract Contract => ManageConfigurationContracts.ManageConfiguration;

    protected override (ManageConfigurationSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = ManageConfigurationInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    /// <summary>
    /// Each call builds a fresh executor. The executor holds no fields beyond a constant, so
    /// nothing carries over between requests.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, ManageConfigurationSpec spec)
        => new ManageConfigurationExecutor().Execute(doc, spec);
}
