using System;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Whether a view shows an angle between two straight lines at its true size: the lines, carried
/// onto the sheet through the view's transform, still meet at the angle the dimension states.
/// A view that sees the angle's plane obliquely draws it wider or narrower than it is.
/// </summary>
internal static class ShownAngle
{
    /// <summary>How far the drawn angle may stray from the stated one, degrees.</summary>
    public const double WithinDegrees = 0.5;

    /// <summary>
    /// True when the lines given by their curve parameters (start and end points, model metres) meet
    /// on the sheet at <paramref name="degrees"/> or its supplement; false when they meet at another
    /// angle; null when the transform or either line cannot be read, or a line is seen end-on.
    /// </summary>
    public static bool? Shows(double degrees, double[]? modelToSheet, double[]? oneLine, double[]? otherLine)
    {
        if (modelToSheet is null || EdgeEnds.Of(oneLine) is not { } one || EdgeEnds.Of(otherLine) is not { } other)
        {
            return null;
        }
        var first = OnSheet(modelToSheet, one);
        var second = OnSheet(modelToSheet, other);
        if (first.Length < 1e-12 || second.Length < 1e-12)
        {
            return null;
        }
        double cosine = Math.Max(-1, Math.Min(1, first.Normalized().Dot(second.Normalized())));
        double drawn = UnitConvert.RadiansToDegrees(Math.Acos(cosine));
        double stated = Math.Abs(degrees) % 360;
        return Math.Abs(drawn - stated) <= WithinDegrees || Math.Abs((180 - drawn) - stated) <= WithinDegrees;
    }

    /// <summary>A line's direction turned into the sheet's plane, its depth dropped.</summary>
    private static Vec3 OnSheet(double[] modelToSheet, EdgeEnds line)
    {
        var along = new Vec3(line.End.X - line.Start.X, line.End.Y - line.Start.Y, line.End.Z - line.Start.Z);
        var turned = ComponentTransform.TransformDirection(modelToSheet, along);
        return new Vec3(turned.X, turned.Y, 0);
    }
}
