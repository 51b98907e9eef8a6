// File: DrivingDimensionReport.cs
// Purpose: Report dimensions a model DIRECTLY defines, with their values in mm or
//          degrees.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// One dimension a feature directly defines, qualified by its feature.
/// </summary>
public sealed record DrivingDimension(string Name, double Value, string Unit);

/// <summary>
/// Reads the dimensions directly defined by a part's features. These are numbers
/// the plugin alone observes by reading a native model dimension, never a
/// recomputation of the formula that derived them.
/// </summary>
/// <remarks>
///   - Values come from the dimension's system value (metres or radians) in this
///     configuration.
///   - Linear dimensions are reported in mm and angular ones in degrees; other
///     kinds are skipped.
/// </remarks>
public static class DrivingDimensionReport
{
    public const string DetailKey = "dimensions";

    // Three fractional digits: a micron, or a thousandth of a degree.
    private const int ReportedDecimals = 3;

    /// <summary>
    /// The dimensions a feature directly defines, in mm or degrees. Public so a
    /// consumer asserting on one feature's drivers reads them through THIS filter
    /// instead of reading a raw IDimension.SystemValue, which is in SOLIDWORKS'
    /// internal metres or radians.
    /// </summary>
    public static IReadOnlyList<DrivingDimension> Of(IFeature feature, string featureName) =>
        FeatureDisplayDimensions.Read(feature)
            .Select(handle => Read(handle.Dimension, featureName))
            .OfType<DrivingDimension>()
            .ToList();

    private static DrivingDimension? Read(IDimension dimension, string featureName)
    {
        var name = NameOf(dimension);
        // An unnamed dimension or one without a readable value is dropped, so every reported entry
        // has both.
        if (name is not { Length: > 0 } || !DimensionValueReader.TryReadSystemValue(dimension, out var systemValue))
        {
            return null;
        }

        // Example: dimension "D1" on feature "Boss-Extrude1" is reported as "D1@Boss-Extrude1".
        var qualified = name + "@" + featureName;
        // Only the parameter type is used here, not the display fallback, so a dimension whose
        // parameter type is unreadable is left out.
        return DimensionKindReader.FromParameterType(DimensionKindReader.TryReadParameterType(dimension)) switch
        {
            DimensionKind.Linear => new DrivingDimension(
                qualified,
                Math.Round(UnitConvert.MetersToMm(systemValue), ReportedDecimals),
                "mm"),
            DimensionKind.Angular => new DrivingDimension(
                qualified,
                Math.Round(UnitConvert.RadiansToDegrees(systemValue), ReportedDecimals),
                "deg"),
            _ => null, // counts, unclassifiable, or unreadable: not a driver this report can state
        };
    }

    private static string? NameOf(IDimension dimension)
    {
        try
        {
            return dimension.Name;
        }
        catch (COMException)
        {
            return null;
        }
        catch (InvalidComObjectException)
        {
            return null;
        }
    }
}
