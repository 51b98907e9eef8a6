/*
 * Registers the base flange under create_sheet_metal_base_flange. Input is parsed by
 * SheetMetalBaseFlangeInputNormalizer, and a parsed spec runs on a new
 * SheetMetalBaseFlangeExecutor for each call.
 */
namespace Vellafen.FeatureEngine.Operations.SheetMetalBaseFlange;

using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

public sealed class SheetMetalBaseFlangeFeatureTool
    : NativeFeatureTool<SheetMetalBaseFlangeSpec>
{
    public static readonly SheetMetalBaseFlangeFeatureTool Instance = new();

    /// <summary>
    /// The private constructor makes Instance the only way to reach the tool.
    /// </summary>
    private SheetMetalBaseFlangeFeatureTool() { }

    public override string Name => "create_sheet_metal_base_flange";
    public override NativeToolContract Contract => SheetMetalBaseFlangeContracts.CreateSheetMetalBaseFlange;

    protected override (SheetMetalBaseFlangeSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = SheetMetalBaseFlangeInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, SheetMetalBaseFlangeSpec spec)
        => new SheetMetalBaseFlangeExecutor().Execute(doc, spec);
}
