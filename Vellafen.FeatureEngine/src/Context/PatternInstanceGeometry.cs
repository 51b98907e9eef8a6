using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Where each instance a native pattern <b>realized</b> actually lies, read off the solid — not off
/// the count.
/// </summary>
/// <remarks>
/// For each copy it answers one question: <i>does the transform of this copy put some sampled seed
/// point onto a face of a solid body?</i>
/// </remarks>
public static class PatternInstanceGeometry
{
    /// <summary>A bounding box is two corners of three coordinates each.</summary>
    private const int BoxCorners = 6;

    /// <summary>How far a point may lie from a body face and still count as on it, in metres (0.02 mm).</summary>
    private static readonly double OnFaceToleranceM = UnitConvert.MmToMeters(0.02);

    /// <summary>
    /// Where the seed lies, sampled off the faces of the seed feature, in metres. Empty when there is
    /// nothing to anchor a transform to.
    /// </summary>
    /// <remarks>
    /// One point per face: two interface calls per face — box, then a point clamped onto it.
    /// </remarks>
    public static PatternSeedSamples Capture(IModelDoc2 doc, string seedFeatureName)
    {
        // Any failure while reading the seed yields no samples, so Count reports the reading as
        // unmeasured instead of throwing into the caller.
        try
        {
            var feature = SketchEditHelper.FindFeatureByName(doc, SketchTreeHelper.StripSwStatusPrefix(seedFeatureName));
            // A missing feature or a feature with no face array leaves nothing to anchor a
            // transform to.
            if (feature?.GetFaces() is not object[] faces)
            {
                return PatternSeedSamples.None;
            }

            var points = new List<Vec3>(faces.Length);
            foreach (var face in faces.OfType<IFace2>())
            {
                // Faces whose box or closest point cannot be read are skipped; the rest still
                // count, so a partial sample set is possible.
                if (SamplePoint(face) is { } point)
                {
                    points.Add(point);
                }
            }

            return new PatternSeedSamples(points);
        }
        catch
        {
            return PatternSeedSamples.None;
        }
    }

    /// <summary>
    /// Counts how many of the pattern's instances put at least one seed point onto a face of a solid
    /// body. <see cref="PatternArtifactCheck.RealizedInstanceCount"/> is unmeasured when this could not
    /// take the reading at all — no seed points, no transforms or no body faces.
    /// </summary>
    public static PatternArtifactCheck.RealizedInstanceCount Count(
        IModelDoc2 doc, IFeature pattern, PatternSeedSamples seed, int requestedInstances)
    {
        // With no seed points every instance would count as unrealized, which would read as a
        // measured zero; unmeasured keeps that apart from a real miss.
        if (seed.PointsM.Count == 0 || InstanceTransforms(pattern, requestedInstances) is not { } transforms)
        {
            return PatternArtifactCheck.RealizedInstanceCount.Unmeasured;
        }

        var bodyFaces = BodyFaces(doc);
        // No body faces means the check cannot be taken at all, not that no copy landed.
        if (bodyFaces.Count == 0)
        {
            return PatternArtifactCheck.RealizedInstanceCount.Unmeasured;
        }

        return new PatternArtifactCheck.RealizedInstanceCount(
            Measured: true,
            Instances: Realized(transforms, seed.PointsM, point => bodyFaces.Any(face => face.Holds(point))));
    }

    /// <summary>
    /// How many of the supplied transforms map at least one of <paramref name="seedPointsM"/> onto a
    /// body. Split from <see cref="Count"/> so the matching is pure and testable without SOLIDWORKS.
    /// </summary>
    public static int Realized(
        IReadOnlyList<double[]> transforms,
        IReadOnlyList<Vec3> seedPointsM,
        Func<Vec3, bool> onBody)
        => transforms.Count(transform => seedPointsM.Any(point => onBody(ComponentTransform.TransformPointMeters(transform, point))));

    /// <summary>
    /// One transform per requested instance, read from the linear or circular pattern definition.
    /// Null when the definition is of another kind or any transform cannot be read.
    /// </summary>
    private static IReadOnlyList<double[]>? InstanceTransforms(IFeature pattern, int requestedInstances)
    {
        object? definition;
        try
        {
            definition = pattern.GetDefinition();
        }
        catch
        {
            return null;
        }

        // Only linear and circular pattern definitions expose a per-instance transform here; any
        // other kind returns null and the count is unmeasured.
        Func<int, object?>? getTransform = definition switch
        {
            ILinearPatternFeatureData linear => linear.GetTransform,
            ICircularPatternFeatureData circular => circular.GetTransform,
            _ => null,
        };
        if (getTransform is null)
        {
            return null;
        }

        var transforms = new List<double[]>(requestedInstances);
        // Indices run 0 to requestedInstances - 1; with zero requested the list is empty and
        // Realized returns 0.
        for (var i = 0; i < requestedInstances; i++)
        {
            try
            {
                if (getTransform(i) is not IMathTransform transform
                    || transform.ArrayData as double[] is not { } data)
                {
                    // One unreadable transform discards them all, since a partial list would
                    // undercount realized instances.
                    return null;
                }

                transforms.Add(data);
            }
            catch
            {
                return null;
            }
        }

        return transforms;
    }

    /// <summary>
    /// A point genuinely on the face: the midpoint of its box, clamped onto the surface. A box
    /// midpoint alone is not guaranteed to lie on a curved face.
    /// </summary>
    private static Vec3? SamplePoint(IFace2 face)
    {
        try
        {
            // The box holds min x, y, z then max x, y, z, so fewer than six values cannot give a
            // midpoint.
            if (face.GetBox() is not double[] box || box.Length < BoxCorners)
            {
                return null;
            }

            // For a box from (0, 0, 0) to (0.01, 0.02, 0) the midpoint is (0.005, 0.01, 0), then
            // clamped onto the face.
            var midX = (box[0] + box[3]) / 2;
            var midY = (box[1] + box[4]) / 2;
            var midZ = (box[2] + box[5]) / 2;
            return face.GetClosestPointOn(midX, midY, midZ) is double[] closest && closest.Length >= 3
                ? new Vec3(closest[0], closest[1], closest[2])
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every face of every solid body of a part, each with its bounding box cached. Empty when the
    /// document is not a part or the faces cannot be read.
    /// </summary>
    private static List<BodyFace> BodyFaces(IModelDoc2 doc)
    {
        var faces = new List<BodyFace>();
        try
        {
            // Only solid bodies are read, so a copy landing on a surface body does not count.
            if (doc is not IPartDoc part || part.GetBodies2((int)swBodyType_e.swSolidBody, false) is not object[] bodies)
            {
                return faces;
            }

            foreach (var body in bodies.OfType<IBody2>())
            {
                if (body.GetFaces() is not object[] bodyFaces)
                {
                    continue;
                }

                foreach (var face in bodyFaces.OfType<IFace2>())
                {
                    if (face.GetBox() is not double[] box || box.Length < BoxCorners)
                    {
                        continue;
                    }

                    faces.Add(new BodyFace(face, box));
                }
            }
        }
        catch
        {
            // A failure partway through clears what was gathered, so callers see either all faces
            // or none and report unmeasured.
            faces.Clear();
        }

        return faces;
    }

    /// <param name="Face">A face of a solid body.</param>
    /// <param name="Box">The face's bounding box, cached once so each check can reject by box first.</param>
    private sealed record BodyFace(IFace2 Face, double[] Box)
    {
        /// <summary>
        /// Whether <paramref name="point"/> is on this face. Points outside the face's box, widened by
        /// the tolerance, are rejected without calling into SOLIDWORKS.
        /// </summary>
        public bool Holds(Vec3 point)
        {
            // The box test runs first because it is cheap; the tolerance widens it so a point just
            // outside a flat face's zero-thickness box is not rejected.
            if (point.X < Box[0] - OnFaceToleranceM || point.X > Box[3] + OnFaceToleranceM
                || point.Y < Box[1] - OnFaceToleranceM || point.Y > Box[4] + OnFaceToleranceM
                || point.Z < Box[2] - OnFaceToleranceM || point.Z > Box[5] + OnFaceToleranceM)
            {
                return false;
            }

            try
            {
                if (Face.GetClosestPointOn(point.X, point.Y, point.Z) is not double[] closest || closest.Length < 3)
                {
                    return false;
                }

                // A point 0.015 mm from the closest surface point is held; 0.025 mm is not,
                // against the 0.02 mm tolerance.
                return Math.Sqrt(Math.Pow(closest[0] - point.X, 2)
                    + Math.Pow(closest[1] - point.Y, 2)
                    + Math.Pow(closest[2] - point.Z, 2)) <= OnFaceToleranceM;
            }
            catch
            {
                return false;
            }
        }
    }
}
