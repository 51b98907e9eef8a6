/*
 * Gives edit_mate a single shared tool object whose Parse hands raw JSON to
 * EditMateInputNormalizer and whose Execute runs the resulting spec through a new
 * EditMateExecutor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.EditMate;

public sealed class EditMateFeatureTool : NativeFeatureTool<EditMateSpec>
{
    public static readonly EditMateFeatureTool Instance = new();

    /// <summary>
    /// The private constructor leaves Instance as the only object of this type.
    /// </summary>
    private EditMateFeatureTool() { }

    public override string Name => "edit_mate";
    public override NativeToolContract Contract => EditMateContracts.EditMate;

    protected override (EditMateSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = EditMateInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, EditMateSpec spec)
        => new EditMateExecutor().Execute(doc, spec);
}
