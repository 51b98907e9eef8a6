/*
 * Holds a drawn edge's entity, raw curve parameters and circle, and unpacks those parameters into
 * start and end points and an optional sweep.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using System;
namespace Vellafen.Drawings.Execution
{
#nullable enable
internal readonly record struct EdgeGeometry(Entity Entity, double[]? Ends, EdgeCircle Circle);

internal readonly record struct EdgeEnds(Vec3 Start, Vec3 End, double? Sweep)
{
    private const int StartPoint = 0;
    private const int EndPoint = 3;
    private const int PointsLength = 6;
    private const int StartParameter = 6;
    private const int EndParameter = 7;
    public static EdgeEnds? Of(double[]? curveParams)
    {
        // Null or fewer than six values (two xyz points) yields no ends.
        if (curveParams is not { Length: >= PointsLength } doubles) {
            return null;
        }
        // Sweep is |p[7] − p[6]| only with eight or more values; 0.5 and 2.0 give 1.5.
        return new EdgeEnds(PointAt(doubles, StartPoint), PointAt(doubles, EndPoint), doubles.Length > EndParameter ? Math.Abs(doubles[EndParameter] - doubles[StartParameter]) : null);
    }
    private static Vec3 PointAt(double[] curveParams, int first)
    {
        return new Vec3(curveParams[first], curveParams[first + 1], curveParams[first + 2]);
    }
}
}
