using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The datum a scripted sketch is measured from: the sketch's frame in model space, read from the
/// sketch's own transform, and the arithmetic that carries points between the sketch plane and model space.
/// </summary>
public static class SketchDatum
{
    /// <summary>
    /// The fewest ArrayData values a sketch→model transform must carry: the rotation's 9 then the
    /// translation's 3.
    /// </summary>
    public const int SketchToModelArrayLength = 12;

    /// <summary>
    /// The sketch→model transform numbers of a sketch, or no numbers with the reason none could be had.
    ///
    /// <para>Not model-space numbers for its geometry — the transform knows nothing about which
    /// points the sketch holds.</para>
    /// </summary>
    public static double[]? TryReadSketchToModel(ISketch? sketch, out string blocker)
    {
        // Any exception from the COM calls is turned into a blocker rather than thrown, so a
        // caller always gets either the numbers or a reason, never both.
        try
        {
            IMathTransform? toSketch = sketch?.ModelToSketchTransform as IMathTransform;
            if (toSketch is null)
            {
                blocker = "ISketch.ModelToSketchTransform returned no transform.";
                return null;
            }

            // The sketch only exposes model→sketch; inverting it gives the sketch→model transform
            // whose translation is where the sketch origin lands in model space.
            if (toSketch.Inverse() is not IMathTransform toModel)
            {
                blocker = "IMathTransform.Inverse() returned null — the model→sketch transform is not invertible.";
                return null;
            }

            // A shorter array cannot hold the 9 rotation plus 3 translation values that
            // FrameFromSketchToModel reads, so it is refused here rather than indexed out of range
            // later.
            if (toModel.ArrayData is not double[] data || data.Length < SketchToModelArrayLength)
            {
                // Separates "no array at all" from "array too short" in the message, e.g. "carried
                // 9" against "carried no".
                var found = (toModel.ArrayData as double[])?.Length.ToString() ?? "no";
                blocker = $"the sketch→model transform carried {found} ArrayData values; "
                    + $"at least {SketchToModelArrayLength} are required (9 rotation + 3 translation).";
                return null;
            }

            // Empty blocker on success; callers should test the returned array, not this string.
            blocker = "";
            return data;
        }
        catch (Exception ex)
        {
            blocker = "reading the sketch→model transform threw " + ex.GetType().Name + ".";
            return null;
        }
    }

    /// <summary>The sketch's frame in model space, or null when none could be read.</summary>
    public static Frame? TryReadFrame(ISketch? sketch)
    {
        // The blocker is discarded here; callers that must report why no frame was read use
        // TryReadSketchToModel instead.
        double[]? data = TryReadSketchToModel(sketch, out _);
        return data is null ? null : FrameFromSketchToModel(data);
    }

    /// <summary>A sketch's frame in model space.</summary>
    /// <param name="OriginM">The sketch origin, in metres.</param>
    /// <param name="XAxis">The unit vector a sketch's X coordinate runs along.</param>
    /// <param name="YAxis">The unit vector a sketch's Y coordinate runs along.</param>
    public readonly record struct Frame(Vec3 OriginM, Vec3 XAxis, Vec3 YAxis);

    /// <summary>
    /// The frame a sketch→model transform's array data describes: where the sketch origin lands, and
    /// the normalised directions the sketch's X and Y axes run along.
    /// </summary>
    public static Frame FrameFromSketchToModel(double[] sketchToModelArrayData)
    {
        // The origin goes through the full transform but the axes through the direction-only one,
        // so translation never leaks into them; normalising strips any scale the rotation part
        // carries.
        return new Frame(
            OriginM: ComponentTransform.TransformPointMeters(sketchToModelArrayData, new Vec3(0, 0, 0)),
            XAxis: ComponentTransform.TransformDirection(sketchToModelArrayData, new Vec3(1, 0, 0)).Normalized(),
            YAxis: ComponentTransform.TransformDirection(sketchToModelArrayData, new Vec3(0, 1, 0)).Normalized());
    }

    /// <summary>
    /// The frame carried into the top document's space: the origin rides the part→top-document
    /// transform and both axes are rotated onto it. A null transform leaves the frame untouched.
    /// </summary>
    public static Frame ToTopDocSpace(Frame frame, double[]? partToTopDoc)
    {
        if (partToTopDoc is null)
        {
            return frame;
        }

        // Axes are renormalised after the part→top transform so the frame stays in unit directions
        // even if that transform scales.
        return new Frame(
            OriginM: ComponentTransform.TransformPointMeters(partToTopDoc, frame.OriginM),
            XAxis: ComponentTransform.TransformDirection(partToTopDoc, frame.XAxis).Normalized(),
            YAxis: ComponentTransform.TransformDirection(partToTopDoc, frame.YAxis).Normalized());
    }

    /// <summary>
    /// The sketch plane's coordinate of a model point — arithmetic on a frame that was read.
    /// </summary>
    public static SketchPointM ModelToSketch(Frame frame, Vec3 modelPointM)
    {
        // Projection onto each axis assumes XAxis and YAxis are unit length and perpendicular;
        // e.g. origin (0,0,0), X axis (1,0,0), point (0.02,0.05,0.3) gives XM 0.02, the
        // out-of-plane Z part dropping away.
        Vec3 d = new(modelPointM.X - frame.OriginM.X, modelPointM.Y - frame.OriginM.Y, modelPointM.Z - frame.OriginM.Z);
        return new SketchPointM(d.Dot(frame.XAxis), d.Dot(frame.YAxis));
    }

    /// <summary>
    /// The model point a sketch plane coordinate locates under that frame — model meters. The inverse of
    /// <see cref="ModelToSketch"/> on the plane.
    /// </summary>
    public static Vec3 SketchToModel(Frame frame, SketchPointM pointM)
    {
        // origin + XM·XAxis + YM·YAxis; e.g. origin (0.01,0,0), X axis (0,1,0), Y axis (0,0,1),
        // point (0.02,0.03) lands at (0.01,0.02,0.03).
        return new Vec3(
            frame.OriginM.X + frame.XAxis.X * pointM.XM + frame.YAxis.X * pointM.YM,
            frame.OriginM.Y + frame.XAxis.Y * pointM.XM + frame.YAxis.Y * pointM.YM,
            frame.OriginM.Z + frame.XAxis.Z * pointM.XM + frame.YAxis.Z * pointM.YM);
    }

    /// <summary>
    /// Where an offset measured from the sketch origin lands when it must lie inside a face's model-space
    /// box (min X, Y, Z then max X, Y, Z): the offset as given when it lands there, else the first sign
    /// combination that does, else the offset unchanged. Mirrored says whether any sign was flipped.
    /// </summary>
    public static OffsetCorrection CorrectOffsetOntoFace(Frame frame, double[] boxM, SketchPointM offset)
        => CorrectOffsetOntoFace(frame, boxM, SketchPointM.Origin, offset);

    /// <summary>The same, for an offset measured from a corner that is not the sketch origin.</summary>
    public static OffsetCorrection CorrectOffsetOntoFace(Frame frame, double[] boxM, SketchPointM anchor, SketchPointM offset)
    {
        // With no usable box nothing can be tested, so the offset is applied as given and reported
        // as not mirrored.
        if (boxM is null || boxM.Length < 6)
        {
            return new OffsetCorrection(Point: anchor.Plus(offset), Mirrored: false);
        }

        // (1,1) comes first, so an offset that already lands on the face is kept exactly; later
        // entries flip Y, then X, then both.
        foreach (var (xScale, yScale) in MirrorSweep)
        {
            SketchPointM mirrored = offset.Scaled(xScale, yScale);
            if (OnFace(anchor.Plus(mirrored)))
            {
                // Compares against the typed offset rather than the scale, so an offset with a
                // zero component flipped on that axis counts as unchanged.
                return new OffsetCorrection(Point: anchor.Plus(mirrored), Mirrored: mirrored != offset);
            }
        }

        // No sign combination lands on the face: the typed offset goes in unchanged.
        return new OffsetCorrection(Point: anchor.Plus(offset), Mirrored: false);

        bool OnFace(SketchPointM candidate)
        {
            Vec3 corner = SketchToModel(frame, candidate);
            // A tolerance of 0.0001 m (0.1 mm) on every side lets a corner lying exactly on the
            // box edge still count as on the face despite rounding.
            return corner.X >= boxM[0] - 0.0001 && corner.X <= boxM[3] + 0.0001
                && corner.Y >= boxM[1] - 0.0001 && corner.Y <= boxM[4] + 0.0001
                && corner.Z >= boxM[2] - 0.0001 && corner.Z <= boxM[5] + 0.0001;
        }
    }

    /// <summary>
    /// The order here decides which mirror wins when several land on the face.
    /// </summary>
    private static readonly (double xScale, double yScale)[] MirrorSweep =
        [(1, 1), (1, -1), (-1, 1), (-1, -1)];

    /// <summary>Where a corrected offset lands on the sketch plane, and whether any of its signs was flipped.</summary>
    public readonly record struct OffsetCorrection(SketchPointM Point, bool Mirrored);
}
