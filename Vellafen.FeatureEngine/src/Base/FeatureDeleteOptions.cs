namespace Vellafen.FeatureEngine.Base;

using SolidWorks.Interop.swconst;

/// <summary>
/// Maps an <see cref="AbsorbedSubFeatures"/> policy to the SolidWorks delete-option integer.
/// </summary>
public static class FeatureDeleteOptions
{
    /// <summary>
    /// Any value other than Remove, including values with no name in the enum, deletes the feature
    /// and its children and leaves what it absorbed (its sketch) in the model; Remove also deletes
    /// the absorbed features.
    /// </summary>
    public static int For(AbsorbedSubFeatures absorbed) => absorbed switch
    {
        AbsorbedSubFeatures.Remove => (int)(swDeleteSelectionOptions_e.swDelete_Absorbed | swDeleteSelectionOptions_e.swDelete_Children),
        _ => (int)swDeleteSelectionOptions_e.swDelete_Children,
    };
}
