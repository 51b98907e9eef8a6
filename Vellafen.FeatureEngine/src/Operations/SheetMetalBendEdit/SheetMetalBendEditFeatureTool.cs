/*
 * Exposes the bend-radius edit as a native tool named edit_sheet_metal_bends, turning JSON input
 * into a typed spec through the input normalizer and passing the document and spec to a bend-edit
 * executor.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;

public sealed class SheetMetalBendEditFeatureTool : NativeFeatureTool<SheetMetalBendEditSpec>
{
    public static readonly SheetMetalBendEditFeatureTool Instance = new();

    private SheetMetalBendEditFeatureTool() { }

    public override string Name => "edit_sheet_metal_bends";

    public override NativeToolContract Contract => SheetMetalBendEditContracts.EditSheetMetalBends;

    protected override (SheetMetalBendEditSpec? Spec, IOperationResult? Error) Parse
        (string inputJson) =>
        SheetMetalBendEditInputNormalizer.Parse(inputJson);

    /// <summary>
    /// A new executor is built for every call, so no executor state carries over between
    /// invocations.
    /// </summary>
    protected override IOperationResult Execute(IModelDoc2 doc, SheetMetalBendEditSpec spec) =>
        new SheetMetalBendEditExecutor().Execute(doc, spec);
}
