/*
 * Binds the create_draft tool to its contract: input JSON is parsed into a DraftCreateSpec, or a
 * failure result, by DraftCreateInputNormalizer, and execution hands the document and spec to a
 * new DraftCreateExecutor.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.DraftCreate;

/// <summary>
/// Native dispatch binding for <c>create_draft</c>.
/// </summary>
public sealed class DraftCreateFeatureTool : NativeFeatureTool<DraftCreateSpec>
{
    /// <summary>
    /// The private constructor leaves Instance as the only object of this class.
    /// </summary>
    private DraftCreateFeatureTool() { }

    /// <summary>Singleton instance.</summary>
    public static readonly DraftCreateFeatureTool Instance = new();

    public override string Name => "create_draft";

    public override NativeToolContract Contract => DraftCreateContracts.CreateDraft;

    protected override (DraftCreateSpec?, IOperationResult?) Parse(string? inputJson)
    {
        var (spec, failure) = DraftCreateInputNormalizer.Parse(inputJson);
        return (spec, failure);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, DraftCreateSpec spec)
        => new DraftCreateExecutor().Execute(doc, spec);
}
