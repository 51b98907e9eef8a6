/*
 * Lets shared feature-editing code open and close a simple fillet definition's selections through
 * the IFeatureDefinitionAccessor contract. CanAccess checks the COM type, Access opens selections
 * against the top document and component, and Release ends that access. Both cast directly, so any
 * other definition throws InvalidCastException.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// <c>ISimpleFilletFeatureData2.AccessSelections(model, component)</c> and its release.
/// </summary>
public sealed class SimpleFilletDefinitionAccessor : IFeatureDefinitionAccessor
{
    /// <summary>
    /// Stateless, so one shared instance is enough for all callers.
    /// </summary>
    public static readonly SimpleFilletDefinitionAccessor Instance = new();

    /// <summary>
    /// Matches the interface that CanAccess tests for.
    /// </summary>
    public string DefinitionTypeName => "ISimpleFilletFeatureData2";

    public bool CanAccess(object definition) => definition is SolidWorks.Interop.sldworks.ISimpleFilletFeatureData2;

    public void Access(object definition, SolidWorks.Interop.sldworks.IModelDoc2 topDoc, SolidWorks.Interop.sldworks.IComponent2 component)
    {
        ((SolidWorks.Interop.sldworks.ISimpleFilletFeatureData2)definition).AccessSelections(topDoc, component);
    }

    /// <summary>
    /// Undoes the AccessSelections call made by Access on this definition.
    /// </summary>
    public void Release(object definition)
    {
        ((SolidWorks.Interop.sldworks.ISimpleFilletFeatureData2)definition).ReleaseSelectionAccess();
    }
}
