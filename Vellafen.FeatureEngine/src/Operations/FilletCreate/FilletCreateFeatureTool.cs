/*
 * Registers create_fillet as a native feature tool with one shared instance. Parse hands the raw
 * JSON to FilletCreateInputNormalizer, and Execute passes the resulting spec, with the open
 * document, to a FilletCreateExecutor built for that call.
 */
namespace Vellafen.FeatureEngine.Operations.FilletCreate;

using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

public sealed class FilletCreateFeatureTool : NativeFeatureTool<FilletCreateSpec>
{
    /// <summary>
    /// The constructor is private, so Instance is the only object of this type.
    /// </summary>
    private FilletCreateFeatureTool() { }

    public static readonly FilletCreateFeatureTool Instance = new();

    public override string Name => "create_fillet";

    public override NativeToolContract Contract => FilletCreateContracts.CreateFillet;

    protected override (FilletCreateSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = FilletCreateInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    /// <summary>
    /// The executor runs only when Parse returned a spec and no error.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, FilletCreateSpec spec) =>
        new FilletCreateExecutor().Execute(doc, spec);
}
