using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ExplodedView;

/// <summary>
/// The <c>create_exploded_view</c> tool registration — the seam between the
/// JSON dispatcher and <see cref="ExplodedViewExecutor"/>.
///
/// <para>
/// The parsed spec is handed straight to the executor. A second call with the
/// same inputs rebuilds the same view in place rather than producing a second one.
/// </para>
/// </summary>
public sealed class ExplodedViewFeatureTool : NativeFeatureTool<ExplodedViewSpec>
{
    /// <summary>
    /// The tool holds no state, so one shared instance serves every call; the constructor is
    /// private to keep it the only one.
    /// </summary>
    public static readonly ExplodedViewFeatureTool Instance = new();

    private ExplodedViewFeatureTool()
    {
    }

    public override string Name => "create_exploded_view";
    public override NativeToolContract Contract => ExplodedViewContracts.CreateExplodedView;

    protected override (ExplodedViewSpec? Spec, IOperationResult? Error) Parse(string? inputJson)
        => ExplodedViewInputNormalizer.Parse(inputJson);

    /// <summary>
    /// A new executor is made for each call, so nothing carries over from one request to the next.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, ExplodedViewSpec spec)
        => new ExplodedViewExecutor().Execute(doc, spec);
}
