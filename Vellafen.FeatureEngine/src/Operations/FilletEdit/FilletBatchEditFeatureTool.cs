/*
 * Exposes batch fillet editing as the native tool edit_fillet_batch: Parse hands raw JSON to
 * FilletBatchEditInputNormalizer, and Execute runs the resulting spec against the model document.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// Native tool — batch edit of fillet features in a part or assembly.
/// </summary>
public sealed class FilletBatchEditFeatureTool : NativeFeatureTool<FilletBatchEditSpec>
{
    /// <summary>
    /// Private, so the static Instance field is the only instance of this tool.
    /// </summary>
    private FilletBatchEditFeatureTool() { }

    /// <summary>The single shared instance.</summary>
    public static readonly FilletBatchEditFeatureTool Instance = new();

    public override string Name => "edit_fillet_batch";

    public override NativeToolContract Contract => FilletBatchEditContracts.EditFilletBatch;

    protected override (FilletBatchEditSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, failure) = FilletBatchEditInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    /// <summary>
    /// A new executor is constructed on every call; none is kept on this singleton.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, FilletBatchEditSpec spec) =>
        new FilletBatchEditExecutor().Execute(doc, spec);
}
