using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.InsertComponent;

/// <summary>
/// The native tool that places a supplied part or sub-assembly file into the
/// active assembly: arguments are read by <see cref="InsertComponentInputNormalizer"/>
/// and the insert itself is left to <see cref="InsertComponentExecutor"/>.
/// </summary>
public sealed class InsertComponentFeatureTool : NativeFeatureTool<InsertComponentSpec>
{
    /// <summary>
    /// One shared instance; the private constructor keeps it the only one.
    /// </summary>
    public static readonly InsertComponentFeatureTool Instance = new InsertComponentFeatureTool();

    private InsertComponentFeatureTool()
    {
    }

    public override string Name => "insert_component";

    public override NativeToolContract Contract => InsertComponentContracts.InsertComponent;

    protected override (InsertComponentSpec, IOperationResult) Parse(string inputJson)
    {
        // Argument reading and every refusal happen here, before the executor is reached; a
        // non-null failure means spec is null.
        var (spec, failure) = InsertComponentInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, InsertComponentSpec spec) =>
        new InsertComponentExecutor().Execute(doc, spec);
}
