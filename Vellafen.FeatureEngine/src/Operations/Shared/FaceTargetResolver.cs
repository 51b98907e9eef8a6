using System.Globalization;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Which argument names a default face, and which names its persistent reference, so the pair
/// cannot drift between the tools that use it.
/// </summary>
public readonly record struct FaceTargetFields(string SelectorField, string PidField)
{
    /// <summary>
    /// These are the field names a tool uses unless it passes its own pair through For.
    /// </summary>
    public static FaceTargetFields Default { get; } = new("faceSelector", "facePid");

    public static FaceTargetFields For(string selectorField, string pidField) => new(selectorField, pidField);
}

/// <summary>
/// Resolves a <c>facePid</c> / <c>faceSelector</c> pair to one face, and explains a failure ONCE.
///
/// <para>
/// The two arguments are not interchangeable, and both outcomes must survive all the way back:
/// </para>
/// <list type="bullet">
///   <item><description>a facePid that does not decode or resolve (<see
///     cref="FaceResolution.SuppliedPidUnusable"/>) is reported as <i>that</i> — wrapping it as "select
///     a face first" would misdirect the agent, whose fix is to re-pick the face, not to build one that
///     exists;</description></item>
///   <item><description>a direction word that ties (<see cref="FaceResolution.Ambiguous"/>) lists up to
///     three tied candidates WITH their persistent refs, so the agent can answer with the one it
///     meant.</description></item>
/// </list>
/// </summary>
public static class FaceTargetResolver
{
    /// <summary>
    /// Everything an ambiguity rejection listed, as detail rows — the per-face ground truth behind
    /// the one-line story. An agent picking among tied faces needs each one's area AND its cylinder
    /// read.
    /// </summary>
    internal const string CandidatesDetailKey = "candidates";

    private const int MaxNamedCandidates = 3;

    /// <returns>
    /// <c>true</c> with a usable <paramref name="resolution"/>, or <c>false</c> with the fully-worded
    /// <paramref name="failure"/> to return as-is.
    /// </returns>
    public static bool TryResolve(
        IModelDoc2 doc,
        string? facePid,
        string selector,
        string toolLabel,
        FaceTargetFields fields,
        out FaceResolution resolution,
        out IOperationResult? failure
    )
    {
        resolution = null!;
        failure = null;

        // Every failure case below is decided from this single resolution, so the doc is searched
        // only once per call.
        var res = AutoFaceResolver.Resolve(doc, facePid, selector);

        failure = Reject(
            res,
            selector,
            toolLabel,
            fields,
            c => c.Face is { } candFace ? AutoFaceResolver.TryGetPid(doc, candFace) : null
        );
        if (failure is not null)
            return false;

        // Report the resolved face's current persistent reference when one can be read.
        var committedFacePid = AutoFaceResolver.TryGetPid(doc, res.Face!);
        // When the resolved face's reference cannot be read, the resolution is returned with
        // whatever FacePid the resolver already carried.
        resolution = committedFacePid is null ? res : res with { FacePid = committedFacePid };
        return true;
    }

    /// <summary>The rejection for a face that could not be RESOLVED, or null when <paramref name="r"/> resolved.</summary>
    /// <remarks>
    /// Split out of <see cref="TryResolve"/> so a caller that holds a FaceResolution it did not ask
    /// this helper to pick still reports "the persistent reference is stale" as precisely that,
    /// rather than failing with a generic message that points at the wrong fix.
    /// </remarks>
    internal static IOperationResult? Reject(
        FaceResolution r,
        string selector,
        string toolLabel,
        FaceTargetFields fields,
        Func<FaceCandidate, string?> pidOf
    )
    {
        var pidField = fields.PidField;
        var selectorField = fields.SelectorField;

        // A malformed-reason present means the value never decoded; absent means it decoded but no
        // longer resolves, and each gets its own recovery text.
        if (r.SuppliedPidUnusable)
        {
            if (r.FacePidMalformedReason is null)
                return OperationResult.PreconditionFailed(
                    $"{toolLabel}: {pidField} is stale — it no longer resolves to a face on this "
                        + $"document (a rebuild or edit since it was captured invalidated the persistent "
                        + $"reference). Nothing was changed: re-resolving it from {selectorField} "
                        + $"would target a face you never verified.",
                    $"Call locate_face({selectorField}=...) for a fresh {pidField} (or drop {pidField} and "
                        + $"pass {selectorField} such as 'largest'/'top'/'front' on its own), then retry."
                );

            return OperationResult.PreconditionFailed(
                $"{toolLabel}: {pidField} is not a usable persistent reference — {r.FacePidMalformedReason}. "
                    + $"Nothing went stale; the value never decoded.",
                $"Resend {pidField} EXACTLY as locate_face/get_features_bulk returned it. "
                    + $"Or drop {pidField} and pass {selectorField}='largest'/'top' on its own."
            );
        }

        // EMPTY DOCUMENT, not a bad selector: there are no face-bearing bodies. The caller's selector
        // cannot change the answer, so the recovery must name the REAL prerequisite.
        if (r.DocumentHasNoSolid)
        {
            return OperationResult.PreconditionFailed(
                $"{toolLabel} has nothing to work on: {r.Diag}. No {selectorField} and no "
                    + $"{pidField} can name a face that does not exist yet, so re-sending this call "
                    + $"with different arguments cannot succeed.",
                $"Build the solid first — create_sketch then create_boss_extrude (or "
                    + $"create_revolve_boss / create_loft / create_sweep) — and then call "
                    + $"{toolLabel} on one of its faces."
            );
        }

        if (!r.Success || r.Face is null)
        {
            return OperationResult.PreconditionFailed(
                $"{toolLabel} could not resolve {selectorField}='{selector}': {r.Diag}. "
                    + $"Use one of front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x, largest/smallest, "
                    + $"outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper, or pass an explicit "
                    + $"{pidField}.",
                $"Call locate_face({selectorField}='{selector}') to see what's there, or pass a "
                    + $"{pidField} from get_features_bulk, then retry."
            );
        }

        // Ambiguity is only tested after success and a non-null face, so an ambiguous result still
        // carries a face but is rejected.
        if (r.Ambiguous)
            return AmbiguityFailure(r, selector, toolLabel, fields, pidOf);

        return null;
    }

    /// <summary>
    /// The ambiguity rejection, factored out of <see cref="Reject"/>. Quietly picking one of several
    /// tied faces would hide a genuine ambiguity, so ambiguity stops the call and lists the candidates.
    /// </summary>
    internal static OperationResult AmbiguityFailure(
        FaceResolution r,
        string selector,
        string toolLabel,
        FaceTargetFields fields,
        Func<FaceCandidate, string?> pidOf
    )
    {
        var pidField = fields.PidField;
        var selectorField = fields.SelectorField;

        // Only the first three candidates are described and detailed; TiedCount may be larger and
        // the rest are summarised as a count.
        var named = r.Candidates.Take(MaxNamedCandidates).ToList();
        var described = new List<string>(named.Count);
        var detail = new List<object?>(named.Count);

        for (var i = 0; i < named.Count; i++)
        {
            var c = named[i];
            var pid = pidOf(c);
            described.Add(
                $"#{i} at ({c.PointOnFaceXmm:F0}, {c.PointOnFaceYmm:F0}, {c.PointOnFaceZmm:F0}) mm / "
                    + $"{c.AreaMm2:F0} mm²{CylinderNote(c)}"
                    + $" on body {c.BodyIndex}"
                    + (pid is null ? " (no facePid)" : "")
            );
            // Rounded values, so a row fed back as an argument stays a sensible value. Written WITHOUT
            // the "#" the assembled string uses, so rows[i].index and the index the prose names agree.
            detail.Add(
                new
                {
                    index = i,
                    facePid = pid,
                    body = c.BodyIndex,
                    point = new
                    {
                        x = Math.Round(c.PointOnFaceXmm, 1),
                        y = Math.Round(c.PointOnFaceYmm, 1),
                        z = Math.Round(c.PointOnFaceZmm, 1),
                    },
                    normal = new
                    {
                        x = Math.Round(c.NormalX, 3),
                        y = Math.Round(c.NormalY, 3),
                        z = Math.Round(c.NormalZ, 3),
                    },
                    areaMm2 = Math.Round(c.AreaMm2, 0),
                    // The two axis-level reads that distinguish same-orientation faces.
                    cylinderDiameterMm = Rounded(c.CylinderDiameterMm, 2),
                    axialPositionMm = Rounded(c.AxialPositionMm, 1),
                }
            );
        }

        var distinctBodies = named.Select(c => c.BodyIndex).Distinct().Count();
        var crossBodyWarning =
            distinctBodies > 1
                ? " NOTE: these faces are on "
                    + distinctBodies
                    + " DIFFERENT SOLID BODIES, which is why one direction word "
                    + "cannot name a single face — pick the one you mean by facePid. A multi-body part "
                    + "is a legitimate design and this is NOT evidence the part is broken. If you did "
                    + "intend one solid, call get_mass_properties and read structure.islandCount (with "
                    + "contactEvidence) to see whether the bodies actually meet, then fuse them with "
                    + "combine_bodies(operation='add')."
                : "";

        // Counts tied faces beyond the three listed; with two or three ties this is zero or
        // negative and adds no text.
        var more = r.TiedCount - named.Count;
        var moreText = more > 0 ? $"; +{more} more not listed" : "";
        // Point at locate_face with the caller's own selector field.
        var locateHint =
            more > 0 ? $" To see the {more} not listed, call locate_face({fields.SelectorField}='{selector}')." : "";
        // Falls back to a count when the resolver gave no diagnostic, e.g. "5 comparable faces
        // tie".
        var reason = string.IsNullOrWhiteSpace(r.Diag) ? $"{r.TiedCount} comparable faces tie" : r.Diag.Trim();

        return OperationResult
            .PreconditionFailed(
                $"{toolLabel}: {fields.SelectorField}='{selector}' is ambiguous — {reason} "
                    + $"[{string.Join("; ", described)}{moreText}]. This is RECOVERABLE and never a reason to end the run: do not "
                    + $"guess blindly, pick the one you mean from `{CandidatesDetailKey}` and re-call this tool.{crossBodyWarning}",
                $"Re-call {toolLabel} with {fields.PidField} set to the facePid of the one you mean from "
                    + $"`{CandidatesDetailKey}` on this result, copied exactly. Or use "
                    + $"{fields.SelectorField}='largest'/'smallest', or a "
                    + $"different direction."
                    + locateHint
            )
            .WithDetail(CandidatesDetailKey, detail);
    }

    /// <summary>The "Ø diameter" addendum for a cylindrical candidate, empty for planar/unanalysed faces.</summary>
    /// <remarks>
    /// Formatted with the invariant culture, so a comma-decimal host still prints dot-decimal numbers
    /// inside otherwise dot-decimal prose.
    /// </remarks>
    private static string CylinderNote(FaceCandidate c) =>
        c.CylinderDiameterMm is not { } d
            ? ""
            : string.Create(
                CultureInfo.InvariantCulture,
                $" / Ø{d:F1} mm at axial {c.AxialPositionMm.GetValueOrDefault():F1} mm"
            );

    /// <summary>
    /// Keeps null for non-cylindrical candidates so the detail row shows no diameter rather than 0.
    /// </summary>
    private static double? Rounded(double? value, int digits) => value is { } v ? Math.Round(v, digits) : null;
}
