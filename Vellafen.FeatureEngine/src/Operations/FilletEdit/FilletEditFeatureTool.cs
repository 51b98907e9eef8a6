/*
 * Registers edit_fillet as a native feature tool. One shared instance exposes the name and
 * contract, Parse hands the raw JSON to FilletEditInputNormalizer, and Execute runs a new
 * FilletEditExecutor for each call.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

public sealed class FilletEditFeatureTool : NativeFeatureTool<FilletEditSpec>
{
    /// <summary>
    /// The private constructor makes Instance the only object of this type.
    /// </summary>
    private FilletEditFeatureTool() { }

    public static readonly FilletEditFeatureTool Instance = new();

    public override string Name => "edit_fillet";

    public override NativeToolContract Contract => FilletEditContracts.EditFillet;

    protected override (FilletEditSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, result) = FilletEditInputNormalizer.Parse(inputJson);
        return (spec, result);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, FilletEditSpec spec)
        => new FilletEditExecutor().Execute(doc, spec);
}
