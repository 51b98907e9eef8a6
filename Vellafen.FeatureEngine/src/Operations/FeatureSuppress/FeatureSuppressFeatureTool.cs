/*
 * Exposes the suppress direction as a tool: input is parsed by the shared normalizer with the
 * direction fixed to suppress, and each call runs a new executor on the open document.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.FeatureSuppress
{
    public sealed class FeatureSuppressFeatureTool : NativeFeatureTool<FeatureSuppressSpec>
    {
        /// <summary>
        /// Single shared instance; the private constructor keeps callers from creating others.
        /// </summary>
        public static readonly FeatureSuppressFeatureTool Instance = new();
        private FeatureSuppressFeatureTool() { }

        public override string Name => "suppress_feature";

        public override NativeToolContract Contract => FeatureSuppressContracts.SuppressFeature;

        protected override (FeatureSuppressSpec Spec, IOperationResult? Error) Parse(string inputJson)
        {
            // On a parse failure Spec is null and Failure carries the error.
            var result = FeatureSuppressInputNormalizer.Parse(inputJson, suppress: true);
            return (result.Spec, result.Failure);
        }

        protected override IOperationResult Execute(IModelDoc2 doc, FeatureSuppressSpec spec)
            => new FeatureSuppressExecutor().Execute(doc, spec);
    }
}
