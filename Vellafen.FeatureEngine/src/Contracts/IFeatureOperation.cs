/*
 * Runs a typed spec against a SolidWorks document, returning an IOperationResult.
 */
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Contracts;

public interface IFeatureOperation<TSpec>
{
    IOperationResult Execute(IModelDoc2 doc, TSpec spec);
}
