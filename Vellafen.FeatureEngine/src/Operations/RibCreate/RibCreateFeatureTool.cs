/*
 * Exposes rib creation as the create_rib tool by plugging into a typed template. Raw JSON
 * arguments are turned into a rib spec by the input normalizer, and each valid spec is handed to a
 * new rib executor to build against the open document.
 */
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.RibCreate;

/// <summary>
/// <see cref="INativeFeatureTool"/> for <c>create_rib</c>.
///
/// Typed pipeline:
///   Parse   → RibCreateInputNormalizer
///   Validate → RibCreateExecutor.ValidateSpec
///   Execute  → RibCreateExecutor.Execute
/// </summary>
public sealed class RibCreateFeatureTool : NativeFeatureTool<RibCreateSpec>
{
    /// <summary>
    /// The one shared instance; the private constructor below stops any other from being made.
    /// </summary>
    public static readonly RibCreateFeatureTool Instance = new();

    private RibCreateFeatureTool() { }

    // ------------------------------------------------------------------
    // INativeFeatureTool
    // ------------------------------------------------------------------

    public override string Name => "create_rib";

    public override NativeToolContract Contract => RibCreateContracts.CreateRib;

    // ------------------------------------------------------------------
    // Typed template
    // ------------------------------------------------------------------

    protected override (RibCreateSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        // The normalizer returns exactly one of the two: a spec with a null error, or a null spec
        // with a validation failure.
        var (spec, error) = RibCreateInputNormalizer.Parse(inputJson);
        // Widen the error to the interface type expected by the template.
        return (spec, (IOperationResult?)error);
    }

    /// <summary>
    /// A fresh executor is created on every call, so no state carries over from one rib to the
    /// next.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, RibCreateSpec spec)
        => new RibCreateExecutor().Execute(doc, spec);
}
