using System.Diagnostics.CodeAnalysis;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.FeatureDelete;

/// <summary>
/// Removes the most recent committed build step without a feature name. This capability
/// is a separate SDK tool, not a different import mode.
/// </summary>
[SuppressMessage("Design", "CA1052:Static holder types should be Static or NotInheritable",
    Justification = "Tool holders are registered by instance until the descriptor family is split.")]
public sealed class RevertLastStepFeatureTool : NativeFeatureTool<FeatureDeleteSpec>
{
    /// <summary>
    /// Same single-instance pattern as delete_feature; both tools share one executor.
    /// </summary>
    public static readonly RevertLastStepFeatureTool Instance = new();

    private RevertLastStepFeatureTool()
    {
    }

    public override string Name => "revert_last_step";

    public override NativeToolContract Contract => FeatureDeleteContracts.RevertLastStep;

    /// <summary>
    /// Revert mode always comes with an empty spec, so no component path applies and the executor
    /// works on the top-level document.
    /// </summary>
    protected override (FeatureDeleteSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
    {
        (var spec, var rejection) = FeatureDeleteInputNormalizer.Parse(inputJson, revertLast: true);
        return (spec, rejection);
    }

    protected override IOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, FeatureDeleteSpec spec) =>
        new FeatureDeleteExecutor().Execute(doc, spec);
}
