using System.Diagnostics.CodeAnalysis;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.FeatureDelete;

/// <summary>
/// Deletes a named feature, a committed ribcage step or an absorbed sketch from the
/// open Part or Assembly. The tool carries nothing but its SDK-facing declaration;
/// the workflow lives in FeatureDeleteExecutor.
/// </summary>
[SuppressMessage("Design", "CA1052:Static holder types should be Static or NotInheritable",
    Justification = "Tool holders are registered by instance until the descriptor family is split.")]
public sealed class FeatureDeleteFeatureTool : NativeFeatureTool<FeatureDeleteSpec>
{
    /// <summary>
    /// Single shared instance; the private constructor prevents others, and each Execute creates a
    /// fresh executor.
    /// </summary>
    public static readonly FeatureDeleteFeatureTool Instance = new();

    private FeatureDeleteFeatureTool()
    {
    }

    public override string Name => "delete_feature";

    public override NativeToolContract Contract => FeatureDeleteContracts.DeleteFeature;

    /// <summary>
    /// Always parsed as a named delete, so revert mode cannot be reached through this tool's input.
    /// </summary>
    protected override (FeatureDeleteSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
    {
        (var spec, var rejection) = FeatureDeleteInputNormalizer.Parse(inputJson, revertLast: false);
        return (spec, rejection);
    }

    protected override IOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, FeatureDeleteSpec spec) =>
        new FeatureDeleteExecutor().Execute(doc, spec);
}
