#nullable enable

using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// A box bounding one face. Named fields rather than <c>ValueTuple</c> because <see cref="FaceBoxMm.ToString"/> keys off the field
/// names — an unnamed tuple would print as <c>(Item1, Item2)</c> in mismatch diagnostics.
/// </summary>
public readonly record struct FaceBoxMm(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ);

/// <summary>
/// Outcome of resolving a face selector against a live <see cref="IModelDoc2"/>.
/// </summary>
public sealed record FaceResolution
{
    /// <summary>
    /// Whether a face was located. <see cref="Face"/> must not be used when this is false.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// The resolved face. Null when <see cref="Success"/> is false.
    /// </summary>
    public IFace2? Face { get; init; }

    /// <summary>
    /// The selector exactly as the caller wrote it (<c>datumPlane:front</c>, <c>face:2</c>). Carried so downstream diagnostics
    /// can name the request.
    /// </summary>
    public string? Selector { get; init; }

    /// <summary>
    /// The persistent id of the face the resolver examined, issued as a handle for handoff in <see cref="ToResultDetail"/>.
    /// Null when none is known.
    /// </summary>
    public string? FacePid { get; init; }

    /// <summary>Outward normal vector — unit-length when the surface is planar.</summary>
    public double NormalX { get; init; }

    /// <inheritdoc cref="NormalX" />
    public double NormalY { get; init; }

    /// <inheritdoc cref="NormalX" />
    public double NormalZ { get; init; }

    /// <summary>
    /// Face centroid in millimetres.
    /// </summary>
    public double CentroidXmm { get; init; }

    /// <inheritdoc cref="CentroidXmm" />
    public double CentroidYmm { get; init; }

    /// <inheritdoc cref="CentroidXmm" />
    public double CentroidZmm { get; init; }

    /// <summary>
    /// Face surface area in square millimetres. Only meaningful when <see cref="AreaMeasured"/> is true.
    /// </summary>
    public double AreaMm2 { get; init; }

    /// <summary>
    /// True when the face's normal was measured and is meaningful.
    /// </summary>
    /// <remarks>
    /// Defaults to <c>true</c>. A site that does not read the normal must set it false, so a zero normal there is reported as
    /// unavailable rather than printed as though it were a measured vector.
    /// </remarks>
    public bool NormalMeasured { get; init; } = true;

    /// <summary>
    /// True when the face's area was genuinely measured.
    /// Defaults to true: see the note on <see cref="NormalMeasured"/> for why.
    /// </summary>
    public bool AreaMeasured { get; init; } = true;

    /// <summary>
    /// True when a centroid was actually measured, false when only the origin fallback is on offer.
    /// </summary>
    /// <remarks>
    /// Defaults to true for the same reason <see cref="NormalMeasured"/> does — every site that does not genuinely measure one
    /// sets it false, rather than a fabricated (0,0,0) being reported as though it were a position on the part.
    /// </remarks>
    public bool CentroidMeasured { get; init; } = true;

    /// <summary>
    /// Number of distinct faces the resolver considered equally valid candidates for the request.
    /// </summary>
    public int CandidateCount { get; init; }

    /// <summary>How many candidates were tied at the nearest projection.</summary>
    public int TiedCount { get; init; } = 1;

    /// <summary>
    /// True when more than one candidate matched and the tie-break could not separate them, so the chosen face is one of
    /// several equally-good matches rather than the unique best.
    /// </summary>
    public bool Ambiguous { get; init; }

    /// <summary>
    /// Every candidate, nearest-first, for the diagnostic summary.
    /// </summary>
    /// <remarks>
    /// Defaulted to an empty list rather than <c>required</c>: <see cref="Fail"/> builds a failure with nothing to enumerate,
    /// and making it required would force that one site to fabricate something just to express "there are none".
    /// </remarks>
    public IReadOnlyList<FaceCandidate> Candidates { get; init; } = [];

    /// <summary>
    /// The 0-based body this face belongs to — the same indexing <c>face:N</c> uses. Null when not known.
    /// </summary>
    public int? BodyIndex { get; init; }

    /// <summary>
    /// A <c>facePid:</c> that was supplied but could not be read as one at all.
    /// </summary>
    /// <remarks>
    /// Carried separately from <see cref="SuppliedPidUnusable"/> because <i>why</i> the handle was unusable matters to the
    /// person reading.
    /// </remarks>
    public string? FacePidMalformedReason { get; init; }

    /// <summary>
    /// True when the supplied facePid resolved to nothing, and the resolver fell back to the selector.
    /// </summary>
    public bool SuppliedPidUnusable { get; init; }

    /// <inheritdoc cref="SuppliedPidUnusable" />
    public bool SubstitutedForUnusablePid { get; init; }

    /// <summary>
    /// The document had no solid body to resolve against — as distinct from a selector that simply matched no face.
    /// </summary>
    public bool DocumentHasNoSolid { get; init; }

    /// <summary>
    /// Free-text diagnostic describing how the resolution went.
    /// </summary>
    public string? Diag { get; init; } = "";

    /// <summary>
    /// Everything other than Success and Diag keeps its default, so the Measured flags stay true
    /// and CandidateCount stays 0; callers must check Success before reading measurements.
    /// </summary>
    public static FaceResolution Fail(string diag) => new() { Success = false, Diag = diag };

    /// <summary>
    /// A point that is on the face — what selecting it at its "position" actually means.
    /// </summary>
    /// <remarks>
    /// Defaults to the <i>centroid</i> rather than to <c>default</c>, for the same reason <see cref="FaceCandidate"/> does.
    /// It is the position reported by <see cref="Summary"/>.
    /// </remarks>
    public (double X, double Y, double Z) ReportablePointMm
    {
        // An unset point falls back to the centroid, so Summary and ToResultDetail report the
        // centroid when no point on the face was supplied.
        get => _pointOnFaceMm ?? (CentroidXmm, CentroidYmm, CentroidZmm);
        init => _pointOnFaceMm = value;
    }

    private readonly (double X, double Y, double Z)? _pointOnFaceMm;

    /// <summary>
    /// One readable sentence naming the targeted face, where it is and, when it applies, that it was substituted.
    /// </summary>
    public string Summary()
    {
        // A null, empty or whitespace selector is reported as just "face" instead of quoting an
        // empty name.
        var what = string.IsNullOrWhiteSpace(Selector) ? "face" : $"'{Selector}' face";
        // The count is only shown when more than one candidate existed; with 0 or 1 nothing is
        // appended.
        var ofMany = CandidateCount > 1 ? $" (1 of {CandidateCount} candidates)" : "";
        var (x, y, z) = ReportablePointMm;
        var warning = SubstitutedForUnusablePid
            ? " WARNING: the facePid supplied could not be used, so this face was re-resolved from the selector — it is NOT the face that was verified earlier. Confirm it is the intended one."
            : "";
        // Components are rounded to two decimals, so a normal of 0.7071 prints as 0.71.
        var normal = NormalMeasured
            ? $"normal ({NormalX:F2}, {NormalY:F2}, {NormalZ:F2})"
            : "normal unavailable (non-planar face)";
        // Area is printed with no decimals, so 153.6 mm² prints as 154 mm², and the clause is
        // dropped entirely when the area was not measured.
        var area = AreaMeasured ? $", {AreaMm2:F0} mm²" : "";
        var position = CentroidMeasured
            ? $"at ({x:F0}, {y:F0}, {z:F0}) mm"
            : "at a position that could not be measured (its face box could not be read)";
        // The substitution warning always comes after the final full stop, so the sentence about
        // the face reads the same with or without it.
        return $"Targeted the {what} {position}, {normal}{area}{ofMany}.{warning}";
    }

    /// <summary>
    /// The <see cref="Summary"/> when something about this resolution needs a warning, otherwise null.
    /// </summary>
    public string? WarningTheDetailDoesNotAlreadyState()
    {
        // Null means nothing needs a warning: not substituted, and both centroid and normal were
        // measured. An unmeasured area alone does not trigger a warning.
        if (!SubstitutedForUnusablePid && CentroidMeasured && NormalMeasured)
        {
            return null;
        }

        return Summary();
    }

    /// <summary>
    /// The resolution as a result detail: rounded measurements, null where a value was not measured.
    /// </summary>
    public Dictionary<string, object?> ToResultDetail()
    {
        // Values are rounded so the normal has 3 decimals, positions have 1 and area has 0; a
        // measurement that was not taken is written as null, never as 0.
        var detail = new Dictionary<string, object?>
        {
            ["selector"] = Selector,
            ["normal"] = NormalMeasured
                ? new { x = Math.Round(NormalX, 3), y = Math.Round(NormalY, 3), z = Math.Round(NormalZ, 3) }
                : null,
            ["centroidMm"] = CentroidMeasured
                ? new { x = Math.Round(CentroidXmm, 1), y = Math.Round(CentroidYmm, 1), z = Math.Round(CentroidZmm, 1) }
                : null,
            ["pointOnFaceMm"] = CentroidMeasured
                ? new { x = Math.Round(ReportablePointMm.X, 1), y = Math.Round(ReportablePointMm.Y, 1), z = Math.Round(ReportablePointMm.Z, 1) }
                : null,
            ["areaMm2"] = AreaMeasured ? (object?)Math.Round(AreaMm2, 0) : null,
            ["candidateCount"] = CandidateCount,
            ["substitutedForUnusablePid"] = SubstitutedForUnusablePid,
        };

        // The key is left out entirely rather than set to null when the body is unknown.
        if (BodyIndex is { } bodyIndex)
        {
            detail["bodyIndex"] = bodyIndex;
        }

        // An empty or whitespace id is treated as absent, so no handle is issued for it.
        if (!string.IsNullOrWhiteSpace(FacePid))
        {
            // The raw persistent id is never put in the detail; only the handle issued from it
            // under the 'f' tag is.
            detail["facePid"] = TopologyHandles.Issue('f', FacePid);
        }

        return detail;
    }
}
