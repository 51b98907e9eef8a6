/*
 * Adds a converted value to a result row, with keys chosen by the dimension kind. Angles and
 * lengths are converted by MeasurementPrecision, counts are rounded, and other kinds store the raw
 * value plus an unresolved-unit flag.
 */
using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static class DimensionValueProjection
{
    internal const string UnitMm = "mm";
    internal const string UnitDeg = "deg";
    internal const string UnitCount = "count";

    internal static void Project(Dictionary<string, object> row, DimensionKind kind, double? systemValue)
    {
        // A null value adds no keys, not even valueUnit, so readers must check whether the keys
        // are present.
        if (systemValue is not { } raw)
        {
            return;
        }

        switch (kind)
        {
            case DimensionKind.Angle:
                row["valueDeg"] = MeasurementPrecision.AngleDegFromRadians(raw);
                row["valueUnit"] = UnitDeg;
                break;
            case DimensionKind.Count:
                // Math.Round rounds halves to even, so 2.5 stores 2 and 3.5 stores 4.
                row["valueCount"] = Math.Round(raw);
                row["valueUnit"] = UnitCount;
                break;
            case DimensionKind.Length:
                row["valueMm"] = MeasurementPrecision.LengthMmFromMeters(raw);
                row["valueUnit"] = UnitMm;
                break;
            default:
                row["valueRaw"] = raw;
                row["valueUnitUnresolved"] = true;
                break;
        }
    }
}
