// File: DimensionValueReader.cs
// Purpose: Own the COM call for reading a native SOLIDWORKS dimension value
//          through IDimension::GetSystemValue3 and the conversion of its result.
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Reads a dimension's numeric system value.
/// </summary>
public static class DimensionValueReader
{
    // swInConfigurationOpts_e.swThisConfiguration: the value in the active
    // configuration.
    private const int ThisConfiguration = 1;

    /// <summary>
    /// Reads the dimension's system value (metres or radians) in this
    /// configuration.  Returns false when the value cannot be obtained.
    /// </summary>
    public static bool TryReadSystemValue(IDimension? dimension, out double systemValue)
    {
        systemValue = 0d;
        if (dimension is null)
        {
            return false;
        }

        try
        {
            // Owned by the release scope so the returned COM array is released after the first
            // value is copied out.
            var value = ComReleaseScope.Own(dimension.GetSystemValue3(ThisConfiguration, "")!);
            // GetSystemValue3 returns an array of values, which interop may surface
            // as an object[] of boxed doubles or as a typed double[].
            if (FirstDouble(value) is not { } first)
            {
                return false;
            }

            systemValue = first;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The first double of a GetSystemValue3 / GetSystemValue3ByName result.
    /// </summary>
    public static double? FirstDouble(object? getResult)
    {
        switch (getResult)
        {
            case null:
                return null;
            case object[] values:
                // An empty result array is "no value", not zero.
                return values.Length == 0 ? null : NumberTokens.Read(values[0]);
            case double[] doubles:
                return doubles.Length == 0 ? null : doubles[0];
            default:
                // Any other shape is tried as a single number; a failed parse is "no value" rather
                // than an exception.
                try { return NumberTokens.Read(getResult); }
                catch { return null; }
        }
    }
}
