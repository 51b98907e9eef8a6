using System;
using Vellafen.FeatureEngine.Context;
using Frame = Vellafen.FeatureEngine.Context.SketchDatum.Frame;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Which frame the Hole Wizard's placement sketch is built in for a hole measured on a face of
/// another body.
/// </summary>
public static class PlacementSketchFrame
{
    /// <summary>The one sentence naming the degraded interior-component placement.</summary>
    public const string UnreadableComponentTransform =
        "The component's placement transform (IComponent2.Transform2) could not be read, so a face "
      + "measured in the assembly cannot be projected into the component part's placement sketch. "
      + "Placing at the part's own coordinates would put the holes wherever the component's local "
      + "origin falls, so nothing was cut.";

    /// <summary>What the reader can do about it.</summary>
    public const string UnreadableComponentTransformResolution =
        "Resolve/reload the component (a suppressed, lightweight or virtual instance often will not "
      + "report a transform), then retry. Opening the component's part and drilling there also works.";

    /// <summary>
    /// The frame the placement sketch must be constructed in: either <paramref name="asRead"/> or
    /// that frame brought across by <paramref name="partToFaceDoc"/>. Which one is kept is decided
    /// against the face itself: the frame whose plane lies closer to the face centre wins, and the
    /// converted frame is kept unless the frame as read is closer by more than a small tolerance.
    /// </summary>
    /// <param name="asRead">
    /// The face's part-local frame as its document reports it; <c>null</c> yields <c>null</c>.
    /// </param>
    /// <param name="partToFaceDoc">
    /// The transform that brings <paramref name="asRead"/> across into the top-level document frame;
    /// may be <c>null</c>.
    /// </param>
    /// <param name="faceCentreM">
    /// The face centre, in the top-level frame; <c>null</c> keeps the converted frame.
    /// </param>
    public static Frame? InFaceSpace(Frame? asRead, double[]? partToFaceDoc, Vec3? faceCentreM)
    {
        if (asRead is not { } read)
        {
            return null;
        }

        // Convert before testing the face centre, so that a null centre can return the converted
        // frame directly.
        Frame candidate = SketchDatum.ToTopDocSpace(read, partToFaceDoc);
        if (faceCentreM is not { } face)
        {
            // With no face centre there is nothing to measure against, so the converted frame is
            // the default.
            return candidate;
        }

        // Keep the converted frame unless the frame as read is closer by more than 1e-06 m. A tie,
        // or a near-tie from rounding, therefore goes to the converted frame. Example: gaps of
        // 0.0020 m as read and 0.0020005 m converted still keep the converted frame.
        return PlaneGap(read, face) + 1e-06 < PlaneGap(candidate, face)
            ? read
            : candidate;
    }

    /// <summary>
    /// The frame's plane normal: the cross product of its two in-plane axes.
    /// </summary>
    public static Vec3 PlaneNormal(Frame frame) => new(
        frame.XAxis.Y * frame.YAxis.Z - frame.XAxis.Z * frame.YAxis.Y,
        frame.XAxis.Z * frame.YAxis.X - frame.XAxis.X * frame.YAxis.Z,
        frame.XAxis.X * frame.YAxis.Y - frame.XAxis.Y * frame.YAxis.X);

    /// <summary>
    /// Absolute distance from <paramref name="pointM"/> to <paramref name="frame"/>'s plane, both in
    /// metres, measured along the normalised plane normal.
    /// </summary>
    private static double PlaneGap(Frame frame, Vec3 pointM)
    {
        // Normalising makes the dot product a true distance in metres, whatever the length of the
        // axes. Collinear axes give a zero normal, and the result then depends on how Normalized
        // handles zero.
        Vec3 normal = PlaneNormal(frame).Normalized();

        double dx = pointM.X - frame.OriginM.X;
        double dy = pointM.Y - frame.OriginM.Y;
        double dz = pointM.Z - frame.OriginM.Z;

        // The absolute value ignores which side of the plane the face lies on. Only how close the
        // plane is counts.
        return Math.Abs((dx * normal.X) + (dy * normal.Y) + (dz * normal.Z));
    }
}
