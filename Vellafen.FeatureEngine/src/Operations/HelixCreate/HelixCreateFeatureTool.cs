using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.HelixCreate
{
    /// <summary>
    /// Native MCP tool registration: contract and input-JSON normalisation live in the operation's own sibling
    /// files, and this file supplies only the typed <see cref="NativeFeatureTool{TSpec}"/> boilerplate.
    /// </summary>
    public sealed class HelixCreateFeatureTool : NativeFeatureTool<HelixCreateSpec>
    {
        public static readonly HelixCreateFeatureTool Instance = new();

        private HelixCreateFeatureTool()
        {
        }

        public override string Name => "create_helix";

        public override NativeToolContract Contract => HelixCreateContracts.CreateHelix;

        /// <summary>
        /// The tuple is split and rebuilt here because the normalizer's tuple element names differ
        /// from the names in the override's signature.
        /// </summary>
        protected override (HelixCreateSpec Spec, IOperationResult Error) Parse(string inputJson)
        {
            var (spec, parseError) = HelixCreateInputNormalizer.Parse(inputJson);
            return (spec, parseError);
        }

        /// <summary>
        /// A new executor is created for each call because restore points are registered on the
        /// instance, so one call's rollback cannot carry over into another.
        /// </summary>
        protected override IOperationResult Execute(IModelDoc2 doc, HelixCreateSpec spec) =>
            new HelixCreateExecutor().Execute(doc, spec);
    }
}
