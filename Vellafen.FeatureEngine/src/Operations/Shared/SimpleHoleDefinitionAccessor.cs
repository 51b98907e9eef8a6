/*
 * Adapts a simple hole's ISimpleHoleFeatureData2 to the accessor contract that
 * FeatureDefinitionLease drives: CanAccess checks the COM type, Access locks selections against
 * the top document and component, and Release unlocks them.
 */
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The lease over a simple hole's <c>ISimpleHoleFeatureData2</c> (an <see cref="IFeatureDefinitionAccessor"/>).
/// </summary>
public sealed class SimpleHoleDefinitionAccessor : IFeatureDefinitionAccessor
{
    public static readonly SimpleHoleDefinitionAccessor Instance = new();

    public string DefinitionTypeName => "ISimpleHoleFeatureData2";

    public bool CanAccess(object definition) =>
        definition is ISimpleHoleFeatureData2;

    /// <summary>
    /// The cast assumes CanAccess already passed, which TryAcquire checks before it calls Access.
    /// </summary>
    public void Access(object definition, IModelDoc2 topDoc, IComponent2 component) =>
        ((ISimpleHoleFeatureData2)definition).AccessSelections(topDoc, component);

    public void Release(object definition) =>
        ((ISimpleHoleFeatureData2)definition).ReleaseSelectionAccess();
}
