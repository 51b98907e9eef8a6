/*
 * Registers create_reference_axis as a native tool: its input JSON goes through
 * RefAxisInputNormalizer into a RefAxisSpec, and each execution runs on a fresh RefAxisExecutor.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.RefAxis;

public sealed class RefAxisFeatureTool : NativeFeatureTool<RefAxisSpec>
{
    public static readonly RefAxisFeatureTool Instance = new();

    private RefAxisFeatureTool() { }

    public override string Name => "create_reference_axis";
    public override NativeToolContract Contract => RefAxisContracts.CreateReferenceAxis;

    protected override (RefAxisSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = RefAxisInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    /// <summary>
    /// A new executor is built per call because RefAxisExecutor keeps the component scope in an
    /// instance field between its selection steps.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, RefAxisSpec spec) =>
        new RefAxisExecutor().Execute(doc, spec);
}
