using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// One display dimension of a feature, with its dimension and the name used to select it.
/// </summary>
public readonly record struct FeatureDimensionHandle(
    IDisplayDimension Display,
    IDimension Dimension,
    string SelectionName);
