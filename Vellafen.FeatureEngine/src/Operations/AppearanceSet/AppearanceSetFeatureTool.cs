/*
 * Exposes the appearance executor as a native tool. One shared instance parses the input JSON into
 * a spec through the input normaliser, and each execution passes that spec to a newly built
 * executor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.AppearanceSet;

public sealed class AppearanceSetFeatureTool : NativeFeatureTool<AppearanceSetSpec>
{
    public static readonly AppearanceSetFeatureTool Instance = new();

    /// <summary>
    /// The private constructor leaves Instance as the only way to get this tool.
    /// </summary>
    private AppearanceSetFeatureTool() { }

    public override string Name => "set_appearance";

    public override NativeToolContract Contract => AppearanceSetContracts.SetAppearance;

    protected override (AppearanceSetSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        // Input normalisation, including any 0–255 or 0–100 to 0–1 scaling, is left to
        // AppearanceSetInputNormalizer.
        var (spec, error) = AppearanceSetInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    /// <summary>
    /// A new executor is built for every call instead of reusing one.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, AppearanceSetSpec spec)
        => new AppearanceSetExecutor().Execute(doc, spec);
}
