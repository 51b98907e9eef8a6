/*
 * Registers delete_mate as a native tool. Input JSON goes through DeleteMateInputNormalizer.Parse,
 * and a parsed spec goes to DeleteMateExecutor against the supplied document.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.DeleteMate;

/// <summary>
/// Fast-path native feature tool for <c>delete_mate</c>.
///
/// <para>Parses with <see cref="DeleteMateInputNormalizer.Parse"/> and delegates to
/// <see cref="DeleteMateExecutor"/>.</para>
/// </summary>
public sealed class DeleteMateFeatureTool : NativeFeatureTool<DeleteMateSpec>
{
    /// <summary>
    /// Single shared instance; the private constructor below stops any other from being created.
    /// </summary>
    public static readonly DeleteMateFeatureTool Instance = new();

    private DeleteMateFeatureTool() { }

    public override string Name
    {
        get { return "delete_mate"; }
    }

    public override NativeToolContract Contract => DeleteMateContracts.DeleteMate;

    protected override (DeleteMateSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, failure) = DeleteMateInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, DeleteMateSpec spec)
    {
        // A fresh executor is made on every call, so no executor state carries over between calls.
        var executor = new DeleteMateExecutor();
        return executor.Execute(doc, spec);
    }
}
