using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Equation;

/// <summary>
/// Native-stack tool for set_equation — add or edit one equation via
/// <see cref="EquationInputNormalizer"/> + <see cref="EquationSetExecutor"/>.
/// </summary>
public sealed class EquationSetFeatureTool : NativeFeatureTool<EquationSpec>
{
    /// <summary>Shared instance registered in the composition root.</summary>
    public static readonly EquationSetFeatureTool Instance = new();

    /// <summary>
    /// The constructor is private so that only the shared Instance exists.
    /// </summary>
    private EquationSetFeatureTool()
    {
    }

    /// <inheritdoc />
    public override string Name => OperationTags.EquationSet;

    /// <inheritdoc />
    public override NativeToolContract Contract => EquationContracts.SetEquation;

    /// <inheritdoc />
    protected override (EquationSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        // Parse failures are returned as-is. The executor never runs when Spec is null.
        var (spec, failure) = EquationInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    /// <inheritdoc />
    protected override IOperationResult Execute(IModelDoc2 doc, EquationSpec spec) =>
        new EquationSetExecutor().Execute(doc, spec);
}
