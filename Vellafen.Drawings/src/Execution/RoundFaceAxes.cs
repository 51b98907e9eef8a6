using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The diameters of the turned faces whose axis runs along one of the drawing's own across-axes.
/// </summary>
public sealed class RoundFaceAxes
{
    /// <summary>How far, in millimetres, a face's centre may sit off the middle of the envelope and still count as on its turning axis.</summary>
    private const double CentredWithinMm = 0.5;

    private readonly IReadOnlyList<RoundFace> _faces;
    private readonly ExtentsMm? _envelope;

    private RoundFaceAxes(IReadOnlyList<RoundFace> faces, ExtentsMm? envelope)
    {
        _faces = faces;
        _envelope = envelope;
    }

    /// <summary>The index for a model with nothing round in it, or whose indexer found nothing - for which every question asked of it answers no.</summary>
    public static readonly RoundFaceAxes Unknown = new(new List<RoundFace>(), null);

    /// <summary>Every turned feature read off <paramref name="geometry"/> - cylinders and holes alike, the two carriers of a diameter.</summary>
    public static RoundFaceAxes Of(ModelGeometryIndex? geometry) =>
        geometry is null
            ? Unknown
            : new RoundFaceAxes(
                geometry.Cylinders
                    .Where(cylinder => cylinder is { RadiusMm: > 0, Axis: not null })
                    .Select(cylinder => new RoundFace(cylinder.RadiusMm * 2, cylinder.Axis!, cylinder.Center))
                    .Concat(geometry.Holes
                        .Where(hole => hole is { DiameterMm: > 0, Axis: not null })
                        .Select(hole => new RoundFace(hole.DiameterMm, hole.Axis!, null)))
                    .ToList(),
                geometry.Envelope);

    /// <summary>The size <paramref name="diameterMm"/> stands for as a diameter measured across a turned face's axis, or <see langword="null"/> when no such face shows it.</summary>
    internal StatedSize? StatedByADiameter(double diameterMm) => StatedAcross(diameterMm, OfDiameter(diameterMm));

    /// <summary>
    /// The size <paramref name="radiusMm"/> stands for as a diameter measured across a turned face's axis - the same
    /// read the diameter twice its size answers to, but only when every face showing that diameter turns about a line
    /// the part's ends are centred on.
    /// </summary>
    internal StatedSize? StatedByARadius(double radiusMm)
    {
        var diameterMm = 2 * radiusMm;
        var faces = OfDiameter(diameterMm);
        // No face of that diameter gives null, rather than the vacuous true All would return.
        return faces.Count > 0 && faces.All(OnTheTurningAxis) ? StatedAcross(diameterMm, faces) : null;
    }

    /// <summary>The faces showing <paramref name="diameterMm"/>.</summary>
    private List<RoundFace> OfDiameter(double diameterMm) =>
        _faces.Where(face => EnvelopeDimensionWriter.Matches(face.DiameterMm, diameterMm)).ToList();

    /// <summary><paramref name="sizeMm"/> stated across the one axis every one of <paramref name="faces"/> turns about, or <see langword="null"/> when they do not all turn about one.</summary>
    private static StatedSize? StatedAcross(double sizeMm, IReadOnlyList<RoundFace> faces) =>
        TurnedAbout(faces) is { } axis ? new StatedSize(sizeMm, EnvelopeDimensionWriter.AcrossTheAxis(axis), false) : null;

    /// <summary>The one across-axis every one of <paramref name="faces"/> turns about, or <see langword="null"/> when there is none or they turn about more than one.</summary>
    private static int? TurnedAbout(IReadOnlyList<RoundFace> faces)
    {
        // A single face whose axis is not axis-aligned voids the whole answer, even if the others
        // agree.
        if (faces.Count == 0 || faces.Any(face => !face.Axis.IsAxisAligned))
        {
            return null;
        }

        var axes = faces.Select(face => face.Axis.DominantAxis).Distinct().ToList();
        return axes.Count == 1 ? axes[0] : null;
    }

    /// <summary>Whether <paramref name="face"/> turns about a line the part's ends are centred on.</summary>
    private bool OnTheTurningAxis(RoundFace face)
    {
        // With no centre, no envelope, or a skewed axis, the face is never treated as centred.
        if (face.Centre is not { } centre || _envelope is not { } envelope || !face.Axis.IsAxisAligned)
        {
            return false;
        }

        var turn = face.Axis.DominantAxis;
        return GeometryAxis.All
            .Where(across => across != turn)
            .All(across => Math.Abs(centre.Along(across) - (envelope.MinAlong(across) + envelope.MaxAlong(across)) / 2) <= CentredWithinMm);
    }

    private sealed record RoundFace(double DiameterMm, DirectionXyz Axis, PointMm? Centre);
}
