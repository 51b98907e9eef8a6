/*
 * Registers save_or_export as one shared tool instance: input JSON is decoded by
 * SaveExportInputNormalizer.Parse, and each call is run by a new SaveExportExecutor, so no
 * executor state is shared between calls.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.SaveExport
{
    // The spec decodes through SaveExportInputNormalizer.Parse(...).
    public sealed class SaveExportFeatureTool : NativeFeatureTool<SaveExportSpec>
    {
        public static readonly SaveExportFeatureTool Instance = new SaveExportFeatureTool();

        private SaveExportFeatureTool()
        {
        }

        public override string Name => "save_or_export";

        public override NativeToolContract Contract => SaveExportContracts.SaveOrExport;

        protected override (SaveExportSpec Spec, IOperationResult? Error) Parse(string inputJson)
        {
            var parsed = SaveExportInputNormalizer.Parse(inputJson);
            // Parse returns a pair: the first item is the spec, the second is the error result
            // handed back to the tool.
            return (parsed.Item1, parsed.Item2);
        }

        protected override IOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, SaveExportSpec spec)
        {
            return new SaveExportExecutor().Execute(doc, spec);
        }
    }
}
