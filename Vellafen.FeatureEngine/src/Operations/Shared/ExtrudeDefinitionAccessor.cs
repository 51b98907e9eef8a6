using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The lease over an extrude's <c>IExtrudeFeatureData2</c> (an <see cref="IFeatureDefinitionAccessor"/>).
/// </summary>
/// <remarks>
/// <see cref="Access"/> maps a false <c>AccessSelections</c> return to an
/// exception so a caller cannot commit an unlocked data object.
/// </remarks>
public sealed class ExtrudeDefinitionAccessor : IFeatureDefinitionAccessor
{
    /// <summary>
    /// Stateless singleton; the lease carries the per-feature definition, document and component.
    /// </summary>
    public static readonly ExtrudeDefinitionAccessor Instance = new();

    public string DefinitionTypeName => "IExtrudeFeatureData2";

    public bool CanAccess(object definition) =>
        definition is IExtrudeFeatureData2;

    public void Access(object definition, IModelDoc2 topDoc, IComponent2 component)
    {
        // A false return means the definition is not locked, so throwing makes TryAcquire report
        // the failure instead of handing out a lease that would commit unlocked data.
        if (!((IExtrudeFeatureData2)definition).AccessSelections(topDoc, component))
            throw new InvalidOperationException("AccessSelections returned false.");
    }

    public void Release(object definition) =>
        ((IExtrudeFeatureData2)definition).ReleaseSelectionAccess();
}
