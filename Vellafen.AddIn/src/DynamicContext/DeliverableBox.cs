using System;
using System.Collections.Generic;
using System.Globalization;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One body's box a plan step commits to: <c>[xMin,xMax,yMin,yMax,zMin,zMax]</c> mm, the form the
/// update_plan spec's bounds take (boxes back to back). A body measuring outside every box
/// re-opens the step; a placement skew that lies where a box puts it is planned, not a slip.
/// </summary>
internal readonly record struct DeliverableBox(
    double XMin, double XMax, double YMin, double YMax, double ZMin, double ZMax)
{
    private const int ValuesPerBox = 6;

    /// <summary>The rounding a measured size may differ from a committed one by, in mm.</summary>
    private const double ToleranceMm = 0.5;

    /// <summary>The boxes a spec's bounds hold; a trailing incomplete box is left out.</summary>
    internal static List<DeliverableBox> In(IReadOnlyList<double>? boundsMm)
    {
        var boxes = new List<DeliverableBox>();
        if (boundsMm == null) return boxes;
        for (var start = 0; start + ValuesPerBox <= boundsMm.Count; start += ValuesPerBox)
        {
            boxes.Add(new DeliverableBox(
                Math.Min(boundsMm[start], boundsMm[start + 1]), Math.Max(boundsMm[start], boundsMm[start + 1]),
                Math.Min(boundsMm[start + 2], boundsMm[start + 3]), Math.Max(boundsMm[start + 2], boundsMm[start + 3]),
                Math.Min(boundsMm[start + 4], boundsMm[start + 5]), Math.Max(boundsMm[start + 4], boundsMm[start + 5])));
        }
        return boxes;
    }

    private double SizeX => XMax - XMin;
    private double SizeY => YMax - YMin;
    private double SizeZ => ZMax - ZMin;

    /// <summary>Whether a measured body's envelope fits this box, axis by axis.</summary>
    internal bool Holds(MeasuredEnvelopeMm envelope) =>
        envelope.XMm <= SizeX + ToleranceMm
        && envelope.YMm <= SizeY + ToleranceMm
        && envelope.ZMm <= SizeZ + ToleranceMm;

    /// <summary>Whether this box puts a body where the skew found it: the same span along the skew's axis.</summary>
    internal bool Places(SymmetrySkew skew)
    {
        var (min, max) = (skew.Axis ?? "").Trim().ToUpperInvariant() switch
        {
            "X" => (XMin, XMax),
            "Y" => (YMin, YMax),
            "Z" => (ZMin, ZMax),
            _ => (double.NaN, double.NaN),
        };
        return Math.Abs(min - skew.MinMm) <= ToleranceMm && Math.Abs(max - skew.MaxMm) <= ToleranceMm;
    }

    /// <summary>The box as the step commits to it.</summary>
    internal string Describe() =>
        $"x {Num(XMin)}…{Num(XMax)}, y {Num(YMin)}…{Num(YMax)}, z {Num(ZMin)}…{Num(ZMax)} mm";

    /// <summary>A measured envelope, for the same sentence.</summary>
    internal static string Describe(MeasuredEnvelopeMm envelope) =>
        $"{Num(envelope.XMm)} × {Num(envelope.YMm)} × {Num(envelope.ZMm)} mm";

    private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
