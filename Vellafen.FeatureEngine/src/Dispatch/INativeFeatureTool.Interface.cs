/*
 * A named tool with a contract; it normalizes input JSON, or normalizes it and executes it on a
 * document in one call.
 */
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Dispatch;

public interface INativeFeatureTool
{
    string Name { get; }
    NativeToolContract Contract { get; }
    NormalizedToolInput Normalize(string inputJson);
    IOperationResult NormalizeAndExecute(IModelDoc2 doc, string inputJson);
}
