using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Chooses the lease for a fillet by the <b>COM type</b> of its definition,
/// never by the feature's type string.
/// </summary>
public static class FilletDefinitionAccessor
{
    /// <summary>
    /// Anything that is not a variable fillet falls through to the simple accessor, whose CanAccess
    /// then rejects a non-fillet definition.
    /// </summary>
    public static IFeatureDefinitionAccessor For(object definition) =>
        definition is IVariableFilletFeatureData2
            ? VariableFilletDefinitionAccessor.Instance
            : SimpleFilletDefinitionAccessor.Instance;
}
