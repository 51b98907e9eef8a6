using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// Writes a single-radius fillet's radius through its driving dimension rather than the definition store.
/// </summary>
/// <remarks>
/// The dimension is only wrapped when it holds the radius the definition reports, so a feature that shows its
/// radius somewhere else falls back to the store rather than moving the wrong dimension.
/// </remarks>
public static class FilletRadiusDimension
{
    /// <summary>Null when there is no one dimension that is plainly the radius; the caller falls back to the definition store.</summary>
    public static IDimension? DrivingRadiusOf(IFeature feature, IReadOnlyList<double> currentRadiiMeters)
    {
        // More than one radius, or one that is not a positive finite length, is more than one dimension can stand for.
        if (currentRadiiMeters.Count != 1
            || !double.IsFinite(currentRadiiMeters[0]) || currentRadiiMeters[0] <= 0)
        {
            return null;
        }

        // Stays null until exactly one display dimension yields a dimension.
        IDimension? found = null;
        try
        {
            var display = feature.GetFirstDisplayDimension() as IDisplayDimension;
            while (display is not null)
            {
                // Display entries with no dimension are skipped rather than counted as a second
                // dimension.
                var candidate = display.GetDimension2(0);
                if (candidate is not null)
                {
                    // A second dimension means the fillet is shown more than one way, and guessing which is the
                    // radius there means moving the wrong one.
                    if (found is not null) return null;
                    found = candidate;
                }
                display = feature.GetNextDisplayDimension(display) as IDisplayDimension;
            }
        }
        catch
        {
            return null;
        }

        if (found is null) return null;

        double valueMeters;
        try
        {
            valueMeters = found.SystemValue;
        }
        catch
        {
            return null;
        }

        // A lone dimension that does not hold the reported radius is not the radius, so the store
        // is used instead.
        if (!FilletRadiusTolerance.Match(valueMeters, currentRadiiMeters[0])) return null;

        return found;
    }

    /// <summary>False only when SetSystemValue3 reports failure.</summary>
    /// <remarks>
    /// Rebuilding is left to the caller.
    /// </remarks>
    public static bool TrySet(IDimension dimension, double meters)
    {
        try
        {
            // Sets the value in this configuration only; any status other than success, or an
            // exception, returns false.
            return dimension.SetSystemValue3(
                       meters,
                       (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration,
                       null) == (int)swSetValueReturnStatus_e.swSetValue_Successful;
        }
        catch
        {
            return false;
        }
    }
}
