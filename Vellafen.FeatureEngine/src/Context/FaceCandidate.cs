using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One face a selection could mean, with enough of its own identity to be told apart from the others.
/// </summary>
/// <remarks>
/// Built by the caller from the interop handle so this type stays unit-testable.
/// </remarks>
public sealed class FaceCandidate
{
    public required IFace2 Face { get; init; }

    /// <summary>
    /// 0-based index of the body carrying this face, matching <c>face:</c>'s convention.
    /// </summary>
    public int BodyIndex { get; init; }

    /// <summary>
    /// Normal components are stored as given; nothing here normalises them or checks their length.
    /// </summary>
    public double NormalX { get; init; }
    public double NormalY { get; init; }
    public double NormalZ { get; init; }

    /// <summary>
    /// Centroid is in millimetres and is also the fallback for PointOnFace when no point was set.
    /// </summary>
    public double CentroidXmm { get; init; }
    public double CentroidYmm { get; init; }
    public double CentroidZmm { get; init; }

    /// <summary>
    /// A point that is on the face.
    /// </summary>
    /// <remarks>
    /// Defaults to the centroid rather than to <c>default</c>, on purpose: a point at the origin would silently stand for a
    /// position on the part.
    /// </remarks>
    public double PointOnFaceXmm { get => _pointOnFaceXmm ?? CentroidXmm; init => _pointOnFaceXmm = value; }
    public double PointOnFaceYmm { get => _pointOnFaceYmm ?? CentroidYmm; init => _pointOnFaceYmm = value; }
    public double PointOnFaceZmm { get => _pointOnFaceZmm ?? CentroidZmm; init => _pointOnFaceZmm = value; }

    public double AreaMm2 { get; init; }

    // Backing fields for PointOnFaceXYZmm. Nullable rather than merely defaulted so "not set" is recoverable — see the note there.
    private readonly double? _pointOnFaceXmm;
    /// <summary>
    /// Each axis is tracked on its own, so setting only the X point leaves Y and Z falling back to
    /// the centroid.
    /// </summary>
    private readonly double? _pointOnFaceYmm;
    private readonly double? _pointOnFaceZmm;

    /// <summary>
    /// Distance from the current datum plane, along its normal.
    /// </summary>
    public double ProjectionMm { get; init; }

    /// <summary>
    /// Defaults to true, so a candidate built without stating planarity is treated as planar.
    /// </summary>
    public bool IsPlanar { get; init; } = true;

    /// <summary>
    /// The cylinder's own radius, in millimetres, or <c>null</c> for a face that is not a cylinder.
    /// </summary>
    public double? CylinderRadiusMm { get; init; }

    /// <summary>Direction of the cylinder's own axis.</summary>
    public double AxisX { get; init; }
    public double AxisY { get; init; }
    /// <summary>
    /// The axis defaults to (0,0,0) when unset, so AxialPositionMm is only meaningful for a
    /// cylinder whose axis was filled in.
    /// </summary>
    public double AxisZ { get; init; }

    /// <summary>A point on the cylinder's axis, in millimetres.</summary>
    public double AxisPointXmm { get; init; }
    public double AxisPointYmm { get; init; }
    public double AxisPointZmm { get; init; }

    /// <summary>
    /// Null exactly when the radius is null, so a non-cylinder never gets a diameter; a radius of
    /// 12.5 gives 25.
    /// </summary>
    public double? CylinderDiameterMm => CylinderRadiusMm is { } r ? 2 * r : null;

    /// <summary>
    /// Where along the axis this cylinder sits — the projection of its centroid onto its own axis.
    /// </summary>
    /// <remarks>
    /// This is what tells two concentric cylinders apart: they share an axis and so the same direction. Measured against the
    /// cylinder's <i>own</i> axis rather than the workspace's.
    /// </remarks>
    public double? AxialPositionMm => CylinderRadiusMm is null
        ? null
        : CentroidXmm * AxisX + CentroidYmm * AxisY + CentroidZmm * AxisZ;

    /// <summary>
    /// Extent of the face's own boundary, as distinct from the part's. <c>null</c> when no box was read.
    /// </summary>
    public FaceBoxMm? BoxMm { get; init; }
}
