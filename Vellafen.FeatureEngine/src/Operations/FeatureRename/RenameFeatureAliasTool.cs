using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.FeatureRename;

/// <summary>
/// Thin alias over <see cref="FeatureRenameFeatureTool"/> so every `rename_feature` invocation
/// — current Vellafen dispatcher path or legacy surface — ends up at the same
/// semantic executor.
/// </summary>
public sealed class RenameFeatureAliasTool : INativeFeatureTool
{
    /// <summary>
    /// Private constructor with a shared Instance keeps a single stateless alias object.
    /// </summary>
    private RenameFeatureAliasTool() { }
    public static readonly RenameFeatureAliasTool Instance = new();

    public string Name => "rename_feature";
    public NativeToolContract Contract => FeatureRenameContracts.Rename;

    public NormalizedToolInput Normalize(string inputJson) =>
        FeatureRenameFeatureTool.Instance.Normalize(inputJson);

    /// <summary>
    /// Delegates the raw JSON unchanged, so parsing and validation are exactly those of the
    /// single-rename tool.
    /// </summary>
    public IOperationResult NormalizeAndExecute(IModelDoc2? doc, string inputJson) =>
        FeatureRenameFeatureTool.Instance.NormalizeAndExecute(doc, inputJson);
}
