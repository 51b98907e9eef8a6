/*
 * Adapts the add_mate operation to native tool dispatch: JSON input is normalized into an
 * AddMateSpec, and a new executor applies that spec to the given document.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.AddMate;

public sealed class AddMateFeatureTool : NativeFeatureTool<AddMateSpec>
{
    /// <summary>
    /// Single shared instance; the private constructor prevents other instances, so dispatch always
    /// uses this one.
    /// </summary>
    public static readonly AddMateFeatureTool Instance = new();

    private AddMateFeatureTool() { }

    public override string Name => "add_mate";
    public override NativeToolContract Contract => AddMateContracts.AddMate;

    protected override (AddMateSpec Spec, IOperationResult? Error) Parse(string inputJson)
    {
        // The normalizer's spec and failure result are passed back unchanged as the pair.
        var (spec, failure) = AddMateInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    /// <summary>
    /// Each call builds a new executor, so no executor instance state carries between calls.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, AddMateSpec spec)
        => new AddMateExecutor().Execute(doc, spec);
}
