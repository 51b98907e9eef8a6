namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// One face's verdicts and the facts they were read from.
///
/// Every rule's "could not measure" value is null here, not something that reads
/// like a finding: a report that renders it as zero would tell the user the part
/// passed.
/// </summary>
public sealed class FaceManufacturability
{
    /// <summary>
    /// Position of the face in the order the host returned its faces for this
    /// body.
    /// </summary>
    public required int FaceIndex { get; init; }

    /// <summary>
    /// Face area in mm^2, from IFace2.GetArea (see MeasurementPrecision.AreaMm2FromSquareMeters).
    /// </summary>
    public double? AreaMm2 { get; init; }

    /// <summary>
    /// A face the draft rule could not judge carries DraftVerdict.Unknown rather than a pass or
    /// fail.
    /// </summary>
    public required DraftReading Draft { get; init; }

    /// <summary>
    /// Internal radius in mm, for internal faces on cylindrical and toroidal
    /// surfaces. Null means not applicable — cylinder face read from outside,
    /// plane, NURBS, or an unreadable surface type — and is never 0.
    /// </summary>
    public double? InternalRadiusMm { get; init; }

    /// <summary>
    /// The thinnest wall in mm found along the face's probe rays, or null when no
    /// wall was measured. Never 0 for that, because zero would read as "there is
    /// no wall" and arm the thin-wall gate with no evidence.
    /// </summary>
    public double? WallThicknessMm { get; init; }

    /// <summary>
    /// Undercut.Trapped is null when no verdict was reached; BodyManufacturability counts those
    /// faces.
    /// </summary>
    public required UndercutReading Undercut { get; init; }

    /// <summary>
    /// How far along the pull direction this face reaches, in mm
    /// (StockDepthRule.DeepestAlongPullMm). Null when not measured, never zero
    /// for that.
    /// </summary>
    public double? DepthAlongPullMm { get; init; }

    /// <summary>
    /// The host's own name for this face's surface type (see SurfaceTypeNames).
    /// "Unknown" when the surface could not be read.
    /// </summary>
    public string SurfaceType { get; init; } = "Unknown";
}
