using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SwDocType = SolidWorks.Interop.swconst.swDocumentTypes_e;

namespace Vellafen.FeatureEngine.Operations.LinearPattern;

/// <summary>
/// Tool adapter for <c>create_linear_pattern</c>. Its name and contract
/// (schema, usage notes, error codes, composition hint) ship with it; execution
/// is delegated to <see cref="LinearPatternExecutor"/>.
/// </summary>
public sealed class LinearPatternFeatureTool : NativeFeatureTool<LinearPatternSpec>
{
    /// <summary>
    /// There is a single shared instance, and the private constructor prevents any others.
    /// </summary>
    public static readonly LinearPatternFeatureTool Instance = new();

    private LinearPatternFeatureTool() { }

    public override string Name => "create_linear_pattern";

    public override NativeToolContract Contract => LinearPatternContracts.CreateLinearPattern;

    /// <summary>
    /// Parsing and normalization happen in LinearPatternInputNormalizer, which also fills in any
    /// implied settings before validation.
    /// </summary>
    protected override (LinearPatternSpec Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, validationFailure) = LinearPatternInputNormalizer.Parse(inputJson);
        return (spec, validationFailure);
    }

    /// <summary>
    /// A new executor is created for each call, so no state carries over between calls.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, LinearPatternSpec spec) =>
        new LinearPatternExecutor().Execute(doc, spec);
}
