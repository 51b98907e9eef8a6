/*
 * Exposes scale_part as a native feature tool through a single shared instance, with a private
 * constructor. Parsing is delegated to ScalePartInputNormalizer and its result is returned
 * unchanged. Each Execute call builds a fresh ScalePartExecutor and runs the spec against the
 * given document.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.sldworks;
using System.Text.Json;

namespace Vellafen.FeatureEngine.Operations.ScalePart;

/// <summary>
/// Thin native tool adapter that routes ExecuteCommand("scale_part") through the
/// ScalePartExecutor.
/// </summary>
public sealed class ScalePartFeatureTool : NativeFeatureTool<ScalePartSpec>
{
    public static readonly ScalePartFeatureTool Instance = new();

    private ScalePartFeatureTool() { }

    public override string Name => "scale_part";

    public override NativeToolContract Contract => ScalePartContracts.ScalePart;

    protected override (ScalePartSpec Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, err) = ScalePartInputNormalizer.Parse(inputJson);
        return (spec, err);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, ScalePartSpec spec)
    {
        var executor = new ScalePartExecutor();
        return executor.Execute(doc, spec);
    }
}
