/*
 * Lets shared feature-editing code open and close a chamfer definition's selections through the
 * IFeatureDefinitionAccessor contract. CanAccess checks the COM type, Access opens selections
 * against the top document and component, and Release ends that access. Both cast directly, so a
 * definition failing CanAccess throws InvalidCastException.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// <c>IChamferFeatureData2.AccessSelections(model, component)</c> and its release.
/// </summary>
public sealed class ChamferDefinitionAccessor : IFeatureDefinitionAccessor
{
    /// <summary>
    /// The class holds no state, so this single instance can serve every caller.
    /// </summary>
    public static readonly ChamferDefinitionAccessor Instance = new();

    public string DefinitionTypeName => "IChamferFeatureData2";

    public bool CanAccess(object definition) => definition is SolidWorks.Interop.sldworks.IChamferFeatureData2;

    public void Access(object definition, SolidWorks.Interop.sldworks.IModelDoc2 topDoc, SolidWorks.Interop.sldworks.IComponent2 component)
    {
        ((SolidWorks.Interop.sldworks.IChamferFeatureData2)definition).AccessSelections(topDoc, component);
    }

    /// <summary>
    /// Pairs with Access on the same definition, closing the selection access it opened.
    /// </summary>
    public void Release(object definition)
    {
        ((SolidWorks.Interop.sldworks.IChamferFeatureData2)definition).ReleaseSelectionAccess();
    }
}
