using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchCopy;

/// <summary>
/// Native tool seam for <c>sketch_copy_entities</c>. Input normalization owns alias
/// collapse and validation; execution is delegated to <see cref="SketchCopyExecutor"/>.
/// </summary>
public sealed class SketchCopyFeatureTool : NativeFeatureTool<SketchCopySpec>
{
    /// <summary>The registered singleton instance for <c>sketch_copy_entities</c>.</summary>
    public static readonly SketchCopyFeatureTool Instance = new();

    /// <summary>
    /// The private constructor leaves Instance as the only way to obtain the tool.
    /// </summary>
    private SketchCopyFeatureTool()
    {
    }

    /// <inheritdoc />
    public override string Name => "sketch_copy_entities";

    /// <inheritdoc />
    public override NativeToolContract Contract => SketchCopyContracts.SketchCopy;

    /// <inheritdoc />
    protected override (SketchCopySpec? Spec, IOperationResult? Error) Parse(string inputJson) =>
        SketchCopyInputNormalizer.Parse(inputJson);

    /// <inheritdoc />
    protected override IOperationResult Execute(IModelDoc2 doc, SketchCopySpec spec) =>
        new SketchCopyExecutor().Execute(doc, spec);
}
