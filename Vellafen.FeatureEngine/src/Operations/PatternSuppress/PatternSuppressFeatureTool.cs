using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.PatternSuppress;

/// <summary>
/// INativeFeatureTool wrapper for the suppress_pattern_instance handler.
/// Delegates to <see cref="PatternSuppressExecutor"/> after the input parser builds
/// the typed <see cref="PatternSuppressSpec"/>.
///
/// Tool name and input keys mirror the MCP catalog row:
/// suppress_pattern_instance with featureName + instanceNumbers.
/// </summary>
public sealed class PatternSuppressFeatureTool : NativeFeatureTool<PatternSuppressSpec>
{
    /// <summary>
    /// Single shared instance; the constructor is private so the registry cannot create duplicates.
    /// </summary>
    public static readonly PatternSuppressFeatureTool Instance = new();
    private PatternSuppressFeatureTool() { }

    public override string Name => "suppress_pattern_instance";

    public override NativeToolContract Contract => PatternSuppressContracts.SuppressPatternInstance;

    protected override (PatternSuppressSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = PatternSuppressInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    /// <summary>
    /// A new executor per call, so no state carries over between invocations.
    /// </summary>
    protected override IOperationResult Execute(
        SolidWorks.Interop.sldworks.IModelDoc2 doc, PatternSuppressSpec spec)
        => new PatternSuppressExecutor().Execute(doc, spec);
}
