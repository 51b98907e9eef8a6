/*
 * Exposes 3D sketch creation as the "create_3d_sketch" native tool through one shared instance. It
 * parses input JSON with the input normalizer and runs each request on a new executor. The outcome
 * then passes through the batch scope's sketch-creation handling before it is returned.
 */
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Sketch3DCreate
{
    public sealed class Sketch3DCreateFeatureTool : NativeFeatureTool<Sketch3DCreateSpec>
    {
        public static readonly Sketch3DCreateFeatureTool Instance = new();

        /// <summary>
        /// Private constructor, so callers use the shared Instance.
        /// </summary>
        private Sketch3DCreateFeatureTool() { }

        public override string Name => "create_3d_sketch";

        public override NativeToolContract Contract => Sketch3DCreateContracts.Create3DSketch;

        protected override (Sketch3DCreateSpec Spec, IOperationResult Error) Parse(string inputJson)
            => Sketch3DCreateInputNormalizer.Parse(inputJson);

        protected override IOperationResult Execute(IModelDoc2 doc, Sketch3DCreateSpec spec)
            => new Sketch3DCreateExecutor().Execute(doc, spec);

        protected override IOperationResult Complete(IOperationResult outcome)
            => ToolBatchScope.NoteSketchCreationOutcome(outcome);
    }
}
