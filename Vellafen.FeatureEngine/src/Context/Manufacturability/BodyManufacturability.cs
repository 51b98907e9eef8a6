using System.Collections.Generic;
using System.Linq;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// One body's faces and the counts a consumer asks of the whole body.
/// </summary>
public sealed class BodyManufacturability
{
    /// <summary>The host's name for the body; null when it could not be read.</summary>
    public required string? BodyName { get; set; }

    /// <summary>
    /// Faces skipped for a bad slot are not in this list, so it can be shorter than FacesRead.
    /// </summary>
    public List<FaceManufacturability> Faces { get; } = new();

    /// <summary>
    /// How many face slots were examined for this body, capped at
    /// ManufacturabilityAnalyzer.MaxFacesPerBody.
    /// </summary>
    public int FacesRead { get; set; }

    /// <summary>The thinnest wall reported anywhere on this body, mm; null when no face reported one.</summary>
    public double? ThinnestWallMm =>
        WallThicknessRule.ThinnestOf(Faces.Select(face => face.WallThicknessMm));

    /// <summary>
    /// How many of this body's faces carry no draft verdict at all. A consumer
    /// needs to know whether a clean result is clean because the body is, or
    /// because these faces were not looked at.
    /// </summary>
    public int FacesWithoutDraft => Faces.Count(face => face.Draft.Verdict == DraftVerdict.Unknown);

    /// <summary>
    /// How many of this body's faces carry no wall thickness — see
    /// FacesWithoutDraft.
    /// </summary>
    public int FacesWithoutWallThickness => Faces.Count(face => face.WallThicknessMm is null);

    /// <summary>
    /// How many of this body's faces carry no undercut verdict at all — see
    /// FacesWithoutDraft.
    /// </summary>
    public int FacesWithoutUndercutVerdict => Faces.Count(face => face.Undercut.Trapped is null);

    /// <summary>
    /// How many of this body's faces carry no depth at all — see FacesWithoutDraft.
    /// </summary>
    public int FacesWithoutDepth => Faces.Count(face => face.DepthAlongPullMm is null);
}
