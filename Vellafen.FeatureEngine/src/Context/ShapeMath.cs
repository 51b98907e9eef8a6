/*
 * Reduces a tessellated shape to a ShapeSignature by slicing it along X, Y and Z. From takes the
 * vertex bounding box, has SectionProfile measure cross-section box areas at twelve stations per
 * axis, and scores each row with Constancy. It keeps the steadiest axis as the constant-section
 * axis and the least steady one as the varying axis. Vertices are read in consecutive triples, one
 * triangle each.
 */
namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The shape measurements a <see cref="ShapeSignature"/> is built from.
/// </summary>
public static class ShapeMath
{
    /// <summary>How many equal steps the section axis is measured in.</summary>
    public const int Stations = 12;

    /// <summary>The share of the axis left out at each end so no station sits exactly on an end face.</summary>
    private const double InteriorMargin = 0.05;

    /// <summary>The constancy at or above which a shape reads as a constant-section extrusion.</summary>
    public const double ConstantSectionThreshold = 0.85;

    /// <summary>Whether a signature reads as a constant-section extrusion.</summary>
    public static bool ReadsAsAConstantSectionExtrusion(ShapeSignature signature) =>
        signature.SolidBodies > 0 && signature.MaxSectionConstancy >= ConstantSectionThreshold;

    /// <summary>Section area profile and derived axis for every tessellated triangle vertex stream.</summary>
    public static ShapeSignature From(
        IReadOnlyList<double[]> verticesMm, double volumeMm3, int solidBodies,
        int planarFaces, int curvedFaces)
    {
        // No vertices or no bodies gives Empty, whose zero body count keeps
        // ReadsAsAConstantSectionExtrusion false despite its constancy of 1.
        if (verticesMm.Count == 0 || solidBodies == 0)
            return ShapeSignature.Empty;

        var lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
        var hi = new[] { double.MinValue, double.MinValue, double.MinValue };
        foreach (var vertex in verticesMm)
            for (int axis = 0; axis < 3; axis++)
            {
                if (vertex[axis] < lo[axis]) lo[axis] = vertex[axis];
                if (vertex[axis] > hi[axis]) hi[axis] = vertex[axis];
            }

        var extents = new[] { hi[0] - lo[0], hi[1] - lo[1], hi[2] - lo[2] };
        double boxVolume = extents[0] * extents[1] * extents[2];
        double bestConstancy = -1;
        int bestAxis = -1;
        double[] bestProfile = Array.Empty<double>();
        double worstConstancy = double.MaxValue;
        int worstAxis = -1;
        for (int axis = 0; axis < 3; axis++)
        {
            var profile = SectionProfile(verticesMm, axis, lo[axis], hi[axis]);
            double constancy = Constancy(profile);
            // Both comparisons keep the earlier axis on a tie, so equal constancy on every axis
            // reports X (0) as both the best and the worst axis.
            if (constancy < worstConstancy)
            {
                worstConstancy = constancy;
                worstAxis = axis;
            }
            if (!(constancy <= bestConstancy))
            {
                bestConstancy = constancy;
                bestAxis = axis;
                bestProfile = profile;
            }
        }

        // For example, 500 mm3 in a 10x10x10 mm box gives fill 0.5; a flat box gives 0 rather than
        // dividing by zero.
        return new ShapeSignature(
            solidBodies, volumeMm3, extents,
            boxVolume <= 1e-9 ? 0 : volumeMm3 / boxVolume,
            bestProfile,
            bestConstancy < 0 ? 1 : bestConstancy,
            bestAxis,
            planarFaces, curvedFaces,
            verticesMm.Count / 3)
        {
            MinSectionConstancy = worstAxis < 0 ? 1 : worstConstancy,
            VaryingSectionAxis = worstAxis,
        };
    }

    /// <summary>How constant a section profile is: its smallest value over its largest, <c>1</c> when it is empty or all zero.</summary>
    public static double Constancy(double[] profile)
    {
        // Empty or all-zero profiles read as fully constant; [50, 100, 80] gives 50 / 100 = 0.5.
        if (profile.Length == 0) return 1;
        double max = profile.Max();
        return max <= 1e-9 ? 1 : profile.Min() / max;
    }

    /// <summary>One bounding-box area of the section per station, the stations inset by the interior margin at both ends.</summary>
    public static double[] SectionProfile(IReadOnlyList<double[]> verticesMm, int axis, double lo, double hi)
    {
        double w = hi - lo;
        if (w <= 1e-9) return Array.Empty<double>();
        // a and b are the other two axes in cyclic order: slicing along X measures Y and Z, and
        // slicing along Z measures X and Y.
        int a = (axis + 1) % 3, b = (axis + 2) % 3;
        var profile = new double[Stations];
        for (int i = 0; i < Stations; i++)
        {
            // Stations sit mid-step across the inner 90% of the width; for lo 0 and hi 100 they
            // run from 8.75 to 91.25, 7.5 apart.
            double section = lo + w * (InteriorMargin + (1 - 2 * InteriorMargin) * (i + 0.5) / Stations);
            double minA = double.MaxValue, maxA = double.MinValue, minB = double.MaxValue, maxB = double.MinValue;
            bool crossed = false;
            for (int t = 0; t + 2 < verticesMm.Count; t += 3)
                for (int edge = 0; edge < 3; edge++)
                {
                    var p = verticesMm[t + edge];
                    var q = verticesMm[t + (edge + 1) % 3];
                    double dp = p[axis] - section, dq = q[axis] - section;
                    // Edges in the plane or wholly on one side are skipped, and an edge with one
                    // end exactly on the plane is kept, so dp - dq is never zero and f is 0 or 1
                    // there.
                    if (dp == 0 && dq == 0 || dp > 0 == dq > 0 && dp != 0 && dq != 0)
                        continue;
                    double f = dp / (dp - dq);
                    double xa = p[a] + f * (q[a] - p[a]);
                    double xb = p[b] + f * (q[b] - p[b]);
                    crossed = true;
                    if (xa < minA) minA = xa;
                    if (xa > maxA) maxA = xa;
                    if (xb < minB) minB = xb;
                    if (xb > maxB) maxB = xb;
                }
            // This is the area of the rectangle around all crossing points, not the true section
            // area, so a hollow tube scores like a solid bar of the same outline; an uncrossed
            // station scores 0.
            profile[i] = crossed ? (maxA - minA) * (maxB - minB) : 0;
        }
        return profile;
    }
}

/// <summary>A shape's signature together with what could not be read while making it.</summary>
/// <param name="Signature">The measured signature; <see cref="ShapeSignature.Empty"/> where nothing could be measured.</param>
/// <param name="UnreadableReads">What could not be read and why, distinguishing unreadable from genuinely empty.</param>
public sealed record ShapeSignatureRead(
    ShapeSignature Signature,
    IReadOnlyList<string> UnreadableReads);
