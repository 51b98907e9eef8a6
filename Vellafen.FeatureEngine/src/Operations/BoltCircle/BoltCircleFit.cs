using Vellafen.FeatureEngine.Base;
using System;

namespace Vellafen.FeatureEngine.Operations.BoltCircle;

/// <summary>
/// Whether a bolt circle of a given pitch radius, hole count and hole diameter is buildable
/// at all — none of its holes runs into a neighbour, and the whole ring sits on the face.
/// </summary>
public static class BoltCircleFit
{
    /// <summary>
    /// Only a non-positive radius fails outright. Fewer than 2 holes, or no positive diameter,
    /// always clears.
    /// </summary>
    public static bool HolesClearEachOther(double pcdRadiusM, int count, double holeDiameterM, out string failure)
    {
        failure = "";
        if (pcdRadiusM <= 0)
        {
            failure = "the pitch radius must be greater than zero";
            return false;
        }

        if (count < 2 || holeDiameterM <= 0) return true;

        // n holes evenly on a circle of radius R sit 2 R sin(π/n) apart. They merge when that chord
        // is not longer than the hole they are supposed to be.
        var chordM = 2.0 * pcdRadiusM * Math.Sin(Math.PI / count);
        if (chordM > holeDiameterM) return true;

        failure = $"{count} holes of {Mm(holeDiameterM)} mm on a {Mm(pcdRadiusM * 2)} mm pitch circle " +
                  $"sit {Mm(chordM)} mm apart centre to centre, so they would merge into one another";
        return false;
    }

    public static string DescribeRingOffFace(double pcdRadiusM, double holeDiameterM)
        => $"a {Mm(pcdRadiusM * 2)} mm pitch circle of {Mm(holeDiameterM)} mm holes does not lie on the target " +
           "face — part of the ring falls outside its boundary or over an opening in it";

    private static string Mm(double metres) => UnitConvert.MetersToMm(metres).ToString("0.##");
}
