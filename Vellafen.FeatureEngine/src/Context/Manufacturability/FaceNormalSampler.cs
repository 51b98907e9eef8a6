using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// One sampled point on a face: where it is, and which way the surface faces there.
/// </summary>
/// <param name="PointM">The sample position, metres.</param>
/// <param name="OutwardNormal">The unit normal of the face there.</param>
public readonly record struct FaceSample(double[] PointM, double[] OutwardNormal);

/// <summary>
/// From one face, either its sampled points and normals ready for <see cref="DraftRule"/>, or
/// NOTHING — this must never fail a caller. Each sample is a tessellation triangle's vertex
/// centroid together with that triangle's normalised tessellation normal.
/// </summary>
internal static class FaceNormalSampler
{
    /// <summary>A draft field is sampled, not solved: the tessellation is strided so that roughly
    /// this many triangles are read rather than walking a dense tessellation.</summary>
    internal const int MaxSampledTriangles = 400;

    /// <summary>The most ray origins taken from one face's samples.</summary>
    internal const int MaxRayOrigins = 12;

    /// <summary>A SolidWorks tessellation is contiguous triangles of three vertices, three
    /// coordinates each: nine entries per triangle.</summary>
    private const int FloatsPerTriangle = 9;

    /// <summary>
    /// Reads the face's tessellation and samples its triangles: each sample's point is the
    /// triangle's vertex centroid, its normal the triangle's first tessellation normal,
    /// normalised. Triangles whose normal cannot be normalised are skipped. Empty when the face
    /// carries no tessellation or it cannot be read.
    /// </summary>
    internal static IReadOnlyList<FaceSample> Sample(IFace2 face)
    {
        // Both arrays come back as objects; anything other than float[] is treated as no
        // tessellation.
        float[]? triangles;
        float[]? tessNorms;
        try
        {
            triangles = face.GetTessTriangles(true) as float[];
            tessNorms = face.GetTessNorms() as float[];
        }
        catch
        {
            // Any kernel exception yields no samples; this sampler must never fail its caller.
            return Array.Empty<FaceSample>();
        }
        if (triangles is null || tessNorms is null)
            return Array.Empty<FaceSample>();
        // Pairs are bounded by the shorter array so a mismatched normal array never indexes past
        // its end.
        int count = Math.Min(triangles.Length, tessNorms.Length) / FloatsPerTriangle;
        if (count == 0)
            return Array.Empty<FaceSample>();
        // Integer division makes the stride approximate: 1000 triangles gives step 2 and 500
        // samples, not 400.
        int step = count > MaxSampledTriangles ? count / MaxSampledTriangles : 1;
        var samples = new List<FaceSample>();
        for (int t = 0; t < count; t += step)
        {
            // Normals are indexed with the triangle's offset, so each triangle's first vertex
            // normal is the one read.
            int n = t * FloatsPerTriangle;
            double[]? normal = SurfaceClassificationReader.NormalizeOrNull(
                new double[] { tessNorms[n], tessNorms[n + 1], tessNorms[n + 2] });
            // A normal that cannot be normalised, such as a zero vector, is dropped rather than
            // sampled.
            if (normal is null) continue;
            samples.Add(new FaceSample(new double[]
            {
                (triangles[n] + triangles[n + 3] + triangles[n + 6]) / 3.0,
                (triangles[n + 1] + triangles[n + 4] + triangles[n + 7]) / 3.0,
                (triangles[n + 2] + triangles[n + 5] + triangles[n + 8]) / 3.0
            }, normal));
        }
        return samples;
    }

    internal static IReadOnlyList<double[]> OutwardNormals(IReadOnlyList<FaceSample> samples)
    {
        var normals = new List<double[]>(samples.Count);
        foreach (var sample in samples) normals.Add(sample.OutwardNormal);
        return normals;
    }

    /// <summary>
    /// Up to <see cref="MaxRayOrigins"/> samples taken at an even stride through
    /// <paramref name="samples"/>, each snapped onto the face when the kernel allows.
    /// </summary>
    internal static IReadOnlyList<FaceSample> RayOrigins(IFace2 face, IReadOnlyList<FaceSample> samples)
    {
        var origins = new List<FaceSample>();
        if (samples.Count == 0) return origins;
        // With fewer than 12 samples the step is 1 and every sample is taken; the count bound in
        // the loop stops at 12 when the stride would overshoot, e.g. 25 samples, step 2 → 12
        // origins.
        int step = Math.Max(1, samples.Count / MaxRayOrigins);
        for (int i = 0; i < samples.Count && origins.Count < MaxRayOrigins; i += step)
            origins.Add(SnappedToFace(face, samples[i]));
        return origins;
    }

    /// <summary>
    /// Falls back to the unsnapped sample when the kernel throws or returns too short an array.
    /// </summary>
    private static FaceSample SnappedToFace(IFace2 face, FaceSample sample)
    {
        try
        {
            // Only the point moves onto the face; the sample keeps its own normal.
            if (face.GetClosestPointOn(sample.PointM[0], sample.PointM[1], sample.PointM[2]) is double[] p && p.Length >= 3)
                return sample with { PointM = [p[0], p[1], p[2]] };
        }
        catch { }
        return sample;
    }
}
