using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The lease over a variable fillet's <c>IVariableFilletFeatureData2</c>. Same
/// shape as the simple fillet accessor. The variable fillet is a different
/// interface and not an <c>ISimpleFilletFeatureData2</c>, hence a separate accessor.
/// </summary>
public sealed class VariableFilletDefinitionAccessor : IFeatureDefinitionAccessor
{
    /// <summary>
    /// One shared instance serves every variable fillet; the accessor keeps no per-feature state.
    /// </summary>
    public static readonly VariableFilletDefinitionAccessor Instance = new();

    public string DefinitionTypeName => "IVariableFilletFeatureData2";

    /// <summary>
    /// Tested by COM interface, since a variable fillet's data does not implement the simple fillet
    /// interface.
    /// </summary>
    public bool CanAccess(object definition) =>
        definition is IVariableFilletFeatureData2;

    /// <summary>
    /// The AccessSelections result is discarded here, so a failed lock surfaces only if the call
    /// throws.
    /// </summary>
    public void Access(object definition, IModelDoc2 topDoc, IComponent2 component) =>
        ((IVariableFilletFeatureData2)definition).AccessSelections(topDoc, component);

    public void Release(object definition) =>
        ((IVariableFilletFeatureData2)definition).ReleaseSelectionAccess();
}
