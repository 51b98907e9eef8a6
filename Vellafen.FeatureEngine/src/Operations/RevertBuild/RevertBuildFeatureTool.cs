/*
 * Exposes the run revert as the revert_build tool. Input parsing goes to the normalizer, and each
 * call builds a new RevertBuildExecutor to do the work.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.RevertBuild;

public sealed class RevertBuildFeatureTool : NativeFeatureTool<RevertBuildSpec>
{
    /// <summary>
    /// The private constructor leaves Instance as the only tool object.
    /// </summary>
    private RevertBuildFeatureTool() { }
    public static readonly RevertBuildFeatureTool Instance = new();

    public override string Name => "revert_build";
    public override NativeToolContract Contract => RevertBuildContracts.RevertBuild;

    protected override (RevertBuildSpec, IOperationResult) Parse(string inputJson)
    {
        var (spec, failure) = RevertBuildInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, RevertBuildSpec spec)
        => new RevertBuildExecutor().Execute(doc, spec);
}
