namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// The change in geometry between two snapshots, and whether that change "had effect".
/// </summary>
public sealed record GeometryDelta(
    int BodyDelta,
    int FaceDelta,
    int EdgeDelta,
    double? VolumeDeltaM3,
    bool CountsKnown = true,
    int? BodiesBefore = null,
    int? BodiesAfter = null,
    double? VolumeBeforeM3 = null)
{
    /// <summary>Volume changes at or below this many m³ (0.001 mm³) are treated as
    /// floating point noise rather than a genuine change.</summary>
    public const double VolumeEpsilonM3 = 1e-12;

    public bool VolumeKnown => VolumeDeltaM3 is not null;

    /// <summary>Total volume after the operation, in m³.</summary>
    public double? VolumeAfterM3 =>
        VolumeBeforeM3 is { } before && VolumeDeltaM3 is { } delta ? before + delta : null;

    /// <summary>
    /// A null delta counts as neither increased nor decreased, so unknown volume never reads as a
    /// change.
    /// </summary>
    public bool VolumeIncreased => VolumeDeltaM3 is double delta && delta > VolumeEpsilonM3;

    public bool VolumeDecreased => VolumeDeltaM3 is double delta && delta < -VolumeEpsilonM3;

    public bool VolumeChanged => VolumeIncreased || VolumeDecreased;

    /// <summary>
    /// Face or edge changes count even when the body count stays the same.
    /// </summary>
    public bool AnyCountChange => CountsKnown && (BodyDelta != 0 || FaceDelta != 0 || EdgeDelta != 0);

    /// <summary>Fewer bodies after than before.</summary>
    public bool BodiesDisappeared => CountsKnown && BodyDelta < 0;

    /// <summary>The body count rose while the face or edge count fell.</summary>
    public bool TopologyWentBackwards => CountsKnown && BodyDelta > 0 && (FaceDelta < 0 || EdgeDelta < 0);

    /// <summary>
    /// There WAS at least one body before the operation and none after: the part
    /// was emptied. Distinct from <see cref="BodiesDisappeared"/>, which also covers
    /// a body being removed from a part that still has other bodies in it.
    /// </summary>
    public bool PartWasEmptied => CountsKnown && BodiesBefore > 0 && BodiesAfter == 0;

    /// <summary>
    /// Both snapshots are trusted readings AND every count matches exactly.
    ///
    /// <para>Volume is deliberately NOT required to match: <c>VolumeKnown</c>
    /// can be false (<c>GeometryCounts.VolumeM3 == null</c>).</para>
    /// </summary>
    public bool CountsConfirmedUnchanged => CountsKnown && BodyDelta == 0 && FaceDelta == 0 && EdgeDelta == 0;

    /// <summary>
    /// False when both the counts and the volume are unknown, so it cannot tell "no effect" apart
    /// from "nothing measured"; use CountsConfirmedUnchanged for a positive no-change answer.
    /// </summary>
    public bool HadChange => AnyCountChange || VolumeChanged;

    /// <summary>
    /// Subtracts snapshot fields. Both snapshots should come from the same part, taken before and
    /// after one operation; the deltas mean nothing across different parts.
    /// </summary>
    public static GeometryDelta Between(GeometryCounts before, GeometryCounts after)
    {
        // Volume delta is null unless both readings have a volume, e.g. 2.5e-6 before and 3.0e-6
        // after gives 5e-7 m³.
        var volumeDelta = before.VolumeM3 is { } previous && after.VolumeM3 is { } next
            ? next - previous
            : (double?)null;

        // One untrusted reading spoils the comparison, so the count deltas are still computed but
        // every count-based flag reports false.
        var countsTrusted = before.CountsKnown && after.CountsKnown;

        return new GeometryDelta(
            BodyDelta: after.Bodies - before.Bodies,
            FaceDelta: after.Faces - before.Faces,
            EdgeDelta: after.Edges - before.Edges,
            VolumeDeltaM3: volumeDelta,
            CountsKnown: countsTrusted,
            BodiesBefore: countsTrusted ? before.Bodies : null,
            BodiesAfter: countsTrusted ? after.Bodies : null,
            VolumeBeforeM3: before.VolumeM3);
    }
}
