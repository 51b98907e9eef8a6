/*
 * Exposes set_custom_property as a typed native tool: it reports the shared contract, turns input
 * JSON into a CustomPropertySpec through the input normalizer, and runs a new
 * CustomPropertyExecutor against the document.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.CustomProperty;

/// <summary>
/// Typed <see cref="INativeTool"/> for <c>set_custom_property</c>.
/// </summary>
public sealed class CustomPropertyFeatureTool : NativeFeatureTool<CustomPropertySpec>
{
    public static readonly CustomPropertyFeatureTool Instance = new();

    /// <summary>
    /// The private constructor makes Instance the only way to get this tool.
    /// </summary>
    private CustomPropertyFeatureTool() { }

    public override string Name => "set_custom_property";

    public override NativeToolContract Contract => CustomPropertyContracts.SetCustomProperty;

    protected override (CustomPropertySpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = CustomPropertyInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, CustomPropertySpec spec)
        => new CustomPropertyExecutor().Execute(doc, spec);
}
