/*
 * Exposes renaming as a singleton tool named "rename" that parses JSON input through the
 * normalizer and runs a new FeatureRenameExecutor on the given document.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.FeatureRename;

public sealed class FeatureRenameFeatureTool : NativeFeatureTool<FeatureRenameSpec>
{
    public static readonly FeatureRenameFeatureTool Instance = new();

    private FeatureRenameFeatureTool()
    {
    }

    public override string Name => "rename";
    public override NativeToolContract Contract => FeatureRenameContracts.Rename;

    protected override (FeatureRenameSpec Spec, IOperationResult? Error) Parse(string inputJson)
        => FeatureRenameInputNormalizer.Parse(inputJson);

    /// <summary>
    /// A new executor is created per call, so no executor state carries between calls.
    /// </summary>
    protected override IOperationResult Execute(
        SolidWorks.Interop.sldworks.IModelDoc2 doc,
        FeatureRenameSpec spec)
        => new FeatureRenameExecutor().Execute(doc, spec);
}
