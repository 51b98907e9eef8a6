using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.PatternEdit;

/// <summary>
/// The <c>edit_pattern</c> native tool: rewrites a circular or linear pattern's instance count
/// and spacing in place.
/// </summary>
public sealed class PatternEditFeatureTool : NativeFeatureTool<PatternEditSpec>
{
    /// <summary>
    /// One shared instance; each Execute creates a new executor, so no restore points or state
    /// carry over between calls.
    /// </summary>
    public static readonly PatternEditFeatureTool Instance = new();

    private PatternEditFeatureTool() {}

    public override string Name => FeatureTypeNames.EditPatternVerb;

    public override NativeToolContract Contract => PatternEditContracts.EditPattern;

    protected override (PatternEditSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
    {
        // Either the spec or the failure is set; the base class is expected to stop on a failure
        // before calling Execute.
        var (spec, failure) = PatternEditInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, PatternEditSpec spec)
    {
        return new PatternEditExecutor().Execute(doc, spec);
    }
}
