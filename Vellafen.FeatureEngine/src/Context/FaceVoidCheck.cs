using System;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Checks that a placement position lies ON its target face rather than inside an opening or
/// past the face's edge.
///
/// "On the face" is measured with <c>IFace2::GetClosestPointOn</c> — the face's surface, not its
/// bounding box: a box test proves only that a point is inside a cuboid, and a curved face can
/// reach outside the region a box test would accept. Positions are given in millimetres and
/// converted to metres for SolidWorks.
/// </summary>
public static class FaceVoidCheck
{
    /// <summary>Distance from the face (mm) below which the position counts as on it.</summary>
    public const double OnFaceToleranceMm = 0.05;

    /// <summary>
    /// Message for the null result of TryFindMiss, when the nearest point could not be read.
    /// </summary>
    public const string Unreadable =
        "SolidWorks would not report the nearest point on the target face, so whether this position " +
        "lands on solid material or inside an opening could not be checked";

    /// <summary>
    /// True when the position (<paramref name="xMm"/>,<paramref name="yMm"/>,<paramref name="zMm"/>)
    /// is farther than <see cref="OnFaceToleranceMm"/> from the nearest point on <paramref name="face"/>;
    /// false when it is on the face. NULL when SolidWorks could not answer — callers treat
    /// that as "not confirmed", never as pass.
    ///
    /// On a miss, <paramref name="miss"/> carries how far off the face the position is
    /// and where on the face it IS, so the refusal can name the nearest position that works.
    /// </summary>
    public static bool? TryFindMiss(IFace2 face,
                                    double xMm, double yMm, double zMm,
                                    out FaceMiss miss)
    {
        miss = default;
        try
        {
            // SolidWorks works in metres, so the millimetre position is divided by 1000 going in
            // and the reply multiplied by 1000 coming back.
            if (face.GetClosestPointOn(xMm / 1000.0, yMm / 1000.0, zMm / 1000.0) is not double[] p
                || p.Length < 3)
                return null;

            double nx = p[0] * 1000.0, ny = p[1] * 1000.0, nz = p[2] * 1000.0;
            double d = Math.Sqrt(Sq(nx - xMm) + Sq(ny - yMm) + Sq(nz - zMm));
            // The tolerance is inclusive: a position exactly 0.05 mm off still counts as on the
            // face.
            if (d <= OnFaceToleranceMm) return false;

            // The miss carries the nearest point so the refusal can name a position on the face.
            miss = new FaceMiss(d, new[] { nx, ny, nz });
            return true;
        }
        catch (ExternalException) { return null; }
        catch (InvalidComObjectException) { return null; }
    }

    /// <summary>A named miss — the distance off the face and the nearest position on it, in mm.</summary>
    public static string Describe(FaceMiss miss, double xMm, double yMm, double zMm) =>
        $"the placement lands at ({xMm:F1}, {yMm:F1}, {zMm:F1}) mm, which is not on the target face — " +
        $"it sits {miss.DistanceMm:F1} mm inside an opening or past the edge. The nearest point that " +
        $"IS on the face is ({miss.NearestOnFaceMm[0]:F1}, {miss.NearestOnFaceMm[1]:F1}, {miss.NearestOnFaceMm[2]:F1}) mm";

    private static double Sq(double v) => v * v;
}

/// <summary>How far a placement is from the face it must land on, and where on the face it is.</summary>
public readonly record struct FaceMiss(double DistanceMm, double[] NearestOnFaceMm);
