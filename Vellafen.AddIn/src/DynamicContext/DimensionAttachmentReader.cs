/*
 * Turns a display dimension's reference points into millimetre coordinates and a measured span,
 * then copies them into a result row. Read pulls the dimension object from the display, gets its
 * raw points, and drops any point that coincides with an earlier one. It keeps at most four
 * points. When two or more points remain, it measures the straight-line distance between the first
 * two and names an axis if that distance runs almost entirely along X, Y or Z. Apply writes the
 * result into a row dictionary, adding the optional keys only when they have values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.Shared;
using Vellafen.FeatureEngine;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static class DimensionAttachmentReader
{
    /// <summary>
    /// Result of Read: up to four distinct points in millimetres, plus a span and axis that are set
    /// only when at least two points exist.
    /// </summary>
    internal sealed record DimensionSpan(
        IReadOnlyList<double[]> PointsMm,
        double? SpanMm,
        string? Axis,
        bool Truncated = false);

    private const int MaxReferencePoints = 4;
    private const double DuplicatePointToleranceMm = 0.0001;

    /// <summary>
    /// A null span leaves the row untouched. The spansMm, spansAxis and referencePointsTruncated
    /// keys are written only when there is a value, so readers must treat a missing key as
    /// "unknown", not zero. Existing keys with the same names are overwritten.
    /// </summary>
    internal static void Apply(
        Dictionary<string, object?> row,
        DimensionSpan? span)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (span is null)
        {
            return;
        }
        row["referencePointsMm"] = span.PointsMm;
        if (span.SpanMm is { } width)
        {
            row["spansMm"] = width;
        }
        if (span.Axis is not null)
        {
            row["spansAxis"] = span.Axis;
        }
        if (span.Truncated)
        {
            row["referencePointsTruncated"] = true;
        }
    }

    internal static DimensionSpan? Read(IDisplayDimension display)
    {
        object? dimension = ComInteropHelpers.SafeInvokeObject(display, "GetDimension2", 0);
        if (dimension is null)
        {
            return null;
        }

        // An empty list means the property was missing or no element gave three coordinates; in
        // that case the dimension yields no span at all.
        List<double[]> points = ReadReferencePoints(dimension);
        if (points.Count == 0)
        {
            return null;
        }

        // Duplicates are dropped before the cap is applied, so four repeated copies of one point
        // count as one. Only the first occurrence of each point is kept, in its original order.
        var distinct = new List<double[]>();
        foreach (var point in points)
        {
            if (distinct.Any(existing => Coincident(existing, point)))
            {
                continue;
            }
            distinct.Add(point);
            if (distinct.Count >= MaxReferencePoints)
            {
                break;
            }
        }
        if (distinct.Count == 0)
        {
            return null;
        }

        double? spanMm = null;
        string? axis = null;
        // Only the first two distinct points feed the span. For example, (0,0,0) and (3,4,0) give
        // a span of 5 and no axis, because neither 3 nor 4 reaches 99% of 7.
        if (distinct.Count >= 2)
        {
            double[] start = distinct[0];
            double[] end = distinct[1];
            double dx = start[0] - end[0];
            double dy = start[1] - end[1];
            double dz = start[2] - end[2];
            spanMm = MeasurementPrecision.LengthMm(
                Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz)));
            axis = DominantAxis(start, end);
        }

        return new DimensionSpan(distinct, spanMm, axis);
    }

    private static List<double[]> ReadReferencePoints(object dimension)
    {
        var points = new List<double[]>();
        var raw = ComInteropHelpers.SafeGetPropertyArray(dimension, "ReferencePoints");
        if (raw is null)
        {
            return points;
        }

        foreach (var element in raw)
        {
            if (PointMm(element) is { } point)
            {
                points.Add(point);
            }
        }

        return points;
    }

    /// <summary>
    /// Accepts either a raw double array or an object exposing ArrayData. Non-double arrays are
    /// converted element by element through NumberTokens.Read. Anything with fewer than three
    /// components is rejected. Only X, Y and Z are kept, and they are converted from metres to
    /// millimetres.
    /// </summary>
    private static double[]? PointMm(object? element)
    {
        if (element is null)
        {
            return null;
        }
        double[]? meters = element as double[];
        if (meters is null)
        {
            var data = ComInteropHelpers.SafeGetPropertyArray(element, "ArrayData");
            if (data is double[] arrayData)
            {
                meters = arrayData;
            }
            else if (data is not null && data.Length >= 3)
            {
                meters = new double[data.Length];
                for (int i = 0; i < data.Length; i++)
                {
                    meters[i] = NumberTokens.Read(data.GetValue(i));
                }
            }
        }
        if (meters is null || meters.Length < 3)
        {
            return null;
        }
        return new[]
        {
            MeasurementPrecision.LengthMmFromMeters(meters[0]),
            MeasurementPrecision.LengthMmFromMeters(meters[1]),
            MeasurementPrecision.LengthMmFromMeters(meters[2]),
        };
    }

    /// <summary>
    /// Compares each coordinate on its own against the tolerance, so this is a box test rather than
    /// a distance test.
    /// </summary>
    private static bool Coincident(double[] a, double[] b)
    {
        return Math.Abs(a[0] - b[0]) < DuplicatePointToleranceMm
            && Math.Abs(a[1] - b[1]) < DuplicatePointToleranceMm
            && Math.Abs(a[2] - b[2]) < DuplicatePointToleranceMm;
    }

    /// <summary>
    /// Sums the absolute per-axis differences, which is not the Euclidean span. An axis is named
    /// only when its share of that sum is at least 99%. Example: (0,0,0) to (10,0.05,0) gives d =
    /// [10, 0.05, 0] and a total of 10.05; since 10 ≥ 9.9495, the result is "X". Equal largest
    /// components resolve to the lower index.
    /// </summary>
    private static string? DominantAxis(double[] a, double[] b)
    {
        var d = new[]
        {
            Math.Abs(a[0] - b[0]),
            Math.Abs(a[1] - b[1]),
            Math.Abs(a[2] - b[2]),
        };
        double total = d.Sum();
        // Points that are practically identical have no meaningful direction, so no axis is
        // reported.
        if (total <= DuplicatePointToleranceMm)
        {
            return null;
        }
        int i = 0;
        for (int j = 1; j < 3; j++)
        {
            if (d[j] > d[i])
            {
                i = j;
            }
        }
        const string axisNames = "XYZ";
        return d[i] >= 0.99 * total
            ? axisNames[i].ToString()
            : null;
    }
}
