using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace Vellafen.FeatureEngine.Operations.CircularPattern;

/// <summary>
/// NativeTool for the <c>create_circular_pattern</c> MCP tool.
/// Creates a circular pattern of a named feature around an axis or face axis.
///
/// Wire format:
/// <code>
/// {
///   "seedFeatureName":   "HoleWzd1",    // from list_features
///   "axisName":          "Y",                    // 'X'/'Y'/'Z' or a reference axis name
///   "totalInstances":    6,
///   "equalSpacing":      true,                   // distribute 360° evenly
///   "spacingAngleDeg":   60,                     // used when equalSpacing=false
///   "reverseDir":        false,
///   "geometryPattern":   false                   // geometry pattern (no solid recompute)
/// }
/// </code>
/// </summary>
public sealed class CircularPatternFeatureTool : NativeFeatureTool<CircularPatternSpec>
{
    /// <summary>
    /// There is a single shared, stateless instance; each call builds a fresh executor, so no
    /// per-call state carries over between calls.
    /// </summary>
    public static readonly CircularPatternFeatureTool Instance = new();

    private CircularPatternFeatureTool() { }

    public override string Name => "create_circular_pattern";
    public override NativeToolContract Contract => CircularPatternContracts.CreateCircularPattern;

    protected override (CircularPatternSpec? Spec, IOperationResult? Error) Parse(
        string inputJson)
    {
        // Aliases and defaults are resolved by CircularPatternInputNormalizer, so the field names
        // in the wire format shown above may differ from what the parser accepts.
        var (spec, err) = CircularPatternInputNormalizer.Parse(inputJson);
        return (spec, err);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, CircularPatternSpec spec)
        => new CircularPatternExecutor().Execute(doc, spec);
}
