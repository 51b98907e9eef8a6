using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Primitive for feature operations that edit a feature's DISPLAY dimensions.
/// SOLIDWORKS exposes a feature's size parameters (a hole
/// wizard's diameters, a fillet's radii, a pattern's spacing) as dimensions that
/// are reachable through the feature.
/// </summary>
/// <remarks>
/// Every COM call here is guarded.
/// <c>GetDimension2</c> can come back null or throw.
/// </remarks>
public static class FeatureDisplayDimensions
{
    /// <summary><c>IDimension.GetType() == 2</c> is an angle: stored and measured in RADIANS.</summary>
    public const int AngularParamType = 2;

    public static List<FeatureDimensionHandle> Read(IFeature feature)
    {
        var dimensions = new List<FeatureDimensionHandle>();
        if (feature == null)
            return dimensions;

        try
        {
            // Display dimensions form a linked chain: first, then next-from-current, until a
            // non-display value ends it.
            object? raw = feature.GetFirstDisplayDimension();
            while (raw is IDisplayDimension display)
            {
                try
                {
                    IDimension? dimension = display.GetDimension2(0);
                    if (dimension != null)
                    {
                        // A dimension with no selection name cannot be targeted later, so it is
                        // left out of the list.
                        string name = dimension.GetNameForSelection() ?? "";
                        if (name.Length > 0)
                            dimensions.Add(new FeatureDimensionHandle(display, dimension, name));
                    }
                }
                catch
                {
                    // Skip a display dimension that cannot be read rather than
                    // fail the whole feature read.
                }

                try
                {
                    // A failing step ends the walk but keeps the dimensions already collected.
                    raw = feature.GetNextDisplayDimension(display);
                }
                catch
                {
                    break;
                }
            }
        }
        catch
        {
            // No display dimensions: an empty list, never an exception.
        }

        return dimensions;
    }

    /// <summary>
    /// The first angular display dimension's value, in SI radians. The test is
    /// the dimension's numeric type code.
    /// </summary>
    public static bool TryReadFirstAngularRadians(IFeature feature, out double radians)
    {
        radians = 0;
        foreach (FeatureDimensionHandle handle in Read(feature))
        {
            try
            {
                // This is IDimension.GetType from SOLIDWORKS, not object.GetType, so it returns
                // the numeric type code.
                if (handle.Dimension.GetType() != AngularParamType)
                    continue;
            }
            catch
            {
                continue;
            }

            // An angular dimension whose value cannot be read is skipped and the search moves on
            // to the next angular one.
            if (DimensionValueReader.TryReadSystemValue(handle.Dimension, out double value))
            {
                radians = value;
                return true;
            }
        }

        return false;
    }
}
