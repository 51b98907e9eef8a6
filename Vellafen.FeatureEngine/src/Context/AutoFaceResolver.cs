/*
 * Resolves one face of the active part, first from a persistent face id and, if that fails, from a
 * selector word sent to an area, direction or curved-surface picker. Each picker measures the
 * faces of all bodies into FaceCandidate records through MeasureFace: area in mm², bounding-box
 * centre, outward normal, projection on the target axis and cylinder data. It then ranks them,
 * decides ambiguity and may break a tie by a fixed rule (opposite slab sides, coaxial cylinders).
 * FromWinningCandidate packs the winner and the capped candidate list into a FaceResolution, and a
 * diagnostic from an unusable pid is prefixed onto the selector result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Resolves a face on the active part from a facePid or from a selector word: a named direction
/// (front/back/top/bottom/left/right or a signed axis such as +z / -x), largest / smallest (optionally _planar),
/// or a curved-face word (outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper).
/// When a word matches several comparable faces the result is flagged ambiguous and lists the candidates.
/// </summary>
public static class AutoFaceResolver
{
    /// <summary>
    /// Minimum dot product between a face normal and the target axis for the face to count as
    /// facing that way; a dot of 0.9 is about 25.8°.
    /// </summary>
    private const double NormalAlignDot = 0.9;
    /// <summary>
    /// 0.1 mm expressed in metres; used as the outermost-projection tolerance and as the
    /// plane-offset tolerance in CollectCoplanarCofacing.
    /// </summary>
    private const double ProjTolMeters = 0.0001;
    /// <summary>
    /// Two areas are comparable when the smaller is at least half the larger, e.g. 600 vs 1000 mm²
    /// is comparable, 400 vs 1000 mm² is not.
    /// </summary>
    private const double ComparableAreaRatio = 0.5;
    /// <summary>
    /// Dot threshold (about 8°) for treating normals or axes as parallel; TryResolveSlabTie negates
    /// it to test for opposite normals.
    /// </summary>
    private const double SlabParallelDot = 0.99;
    /// <summary>
    /// Allowed difference, in mm, between centroid offsets along the first normal in
    /// IsSingleCoplanarOpening.
    /// </summary>
    private const double CoplanarOffsetTolMm = 0.5;
    /// <summary>
    /// The outermost face counts as not the main face when its area is below this fraction of the
    /// largest aligned face.
    /// </summary>
    private const double DominantAreaRatio = 0.5;
    /// <summary>
    /// Slack in mm applied to both ends of a range in Covers.
    /// </summary>
    private const double SpanTolMm = 0.5;
    /// <summary>
    /// Largest perpendicular distance in mm between two cylinder axes that still counts as coaxial.
    /// </summary>
    private const double CoaxialAxisTolMm = 0.05;
    /// <summary>
    /// Radii closer than this (mm) stay tied, so no coaxial winner is chosen.
    /// </summary>
    private const double RadiusTieTolMm = 0.05;
    /// <summary>
    /// Cap on how many candidates are copied into a FaceResolution; CandidateCount and TiedCount
    /// still report full counts.
    /// </summary>
    internal const int MaxListedCandidates = 8;

    /// <summary>
    /// The order of this array sets the order of names in the DirectionsFacing output.
    /// </summary>
    private static readonly string[] NamedDirections = { "front", "back", "top", "bottom", "right", "left" };

    public static FaceResolution Resolve(IModelDoc2 doc, string facePid, string selector)
    {
        // The facePid argument may carry a selector part of its own, so it is split before any pid
        // lookup.
        var (pidPart, selectorPart) = FaceTargetToken.Split(facePid);
        facePid = pidPart;
        // An explicit selector argument takes precedence; only a blank one falls back to the
        // selector part split from facePid.
        selector = string.IsNullOrWhiteSpace(selector) ? selectorPart : selector;

        string pidMalformed = null;
        // A pid that resolves to a face ends the search here: the selector is only recorded, and
        // no candidates are measured.
        if (!string.IsNullOrWhiteSpace(facePid)
            && FacePidSelector.TryResolveFace(doc, facePid, out IFace2 pidFace, out pidMalformed)
            && pidFace != null)
        {
            return BuildSingle(pidFace, selector, facePid, 1, "resolved by facePid");
        }

        // Empty when no pid was given; otherwise it ends with ". " so it can be prefixed directly
        // onto later diagnostics.
        string pidDiag = string.IsNullOrWhiteSpace(facePid)
            ? ""
            : pidMalformed != null
                ? "facePid is not a usable persistent reference: " + pidMalformed + ". "
                : "facePid did not resolve to a face on this document. ";
        bool pidUnusable = pidDiag.Length > 0;

        // Local factory so every failure below carries the same pid flags and malformed reason.
        FaceResolution Failed(string diag) => new FaceResolution
        {
            Success = false,
            FacePidMalformedReason = pidMalformed,
            SuppliedPidUnusable = pidUnusable,
            Diag = diag
        };

        // With no selector, the pid diagnostic (trailing space removed) is the whole message when
        // a pid was supplied.
        if (string.IsNullOrWhiteSpace(selector))
            return Failed(pidUnusable ? pidDiag.TrimEnd() : "no facePid or face selector provided");

        // Faces are enumerated through IPartDoc bodies, so any other document type is rejected
        // before enumeration.
        if (doc is not IPartDoc)
            return Failed(pidDiag + "face selectors resolve against a PART document, and the active document is not one. Call open_component_part (assembly) or activate_document to make the part active, then retry — the selector itself is fine.");

        // Empty both when the part has no bodies and when enumeration threw, because
        // EnumerateSolidFaces swallows exceptions.
        var faces = EnumerateSolidFaces(doc);
        if (faces.Count == 0)
            return Failed(pidDiag + "this part holds no solid body, so it has no faces to target yet") with { DocumentHasNoSolid = true };

        // Matching is trimmed and case-insensitive; the caller's original selector text is kept
        // for reporting.
        string token = selector.Trim().ToLowerInvariant();
        FaceResolution result;
        // The planar spellings go to the same call as the bare words; PickByArea prefers planar
        // faces whenever any exist, so the result is the same.
        if (token is "largest" or "biggest" or "largest_planar" or "biggestplanar")
        {
            result = PickByArea(faces, true, selector, token);
        }
        else if (token is "smallest" or "smallest_planar")
        {
            result = PickByArea(faces, false, selector, token);
        }
        else if (TryDirection(token, out double tx, out double ty, out double tz))
        {
            result = PickDirectional(faces, tx, ty, tz, selector, token);
        }
        else if (CurvedFaceSelector.TryParse(token, out CurvedFaceKind kind))
        {
            result = PickCurved(faces, kind, selector, token);
        }
        else
        {
            return Failed($"{pidDiag}unrecognized face selector '{selector}'. Use one of {"front/back/top/bottom/left/right, +z/-z, +y/-y, +x/-x, largest/smallest, outer/od/outside, bore/id/inner/hole, cylindrical/cylinder, conical/cone/taper"}.");
        }

        // A selector result reached after an unusable pid gets the pid diagnostic prefixed and the
        // pid flags set.
        return pidUnusable ? WithPidFallbackDiag(result, pidDiag, pidMalformed) : result;
    }

    /// <summary>
    /// Any exception during enumeration is reported as false, not raised.
    /// </summary>
    public static bool HasSolidFaces(IModelDoc2 doc)
    {
        try
        {
            return EnumerateSolidFaces(doc).Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Public wrapper that trims and lowercases the selector; all three outputs are zero when it
    /// returns false.
    /// </summary>
    public static bool TryDirectionAxis(string selector, out double x, out double y, out double z)
    {
        x = y = z = 0d;
        return !string.IsNullOrWhiteSpace(selector) && TryDirection(selector.Trim().ToLowerInvariant(), out x, out y, out z);
    }

    /// <summary>
    /// SubstitutedForUnusablePid is true only when the selector path succeeded in place of the pid.
    /// </summary>
    private static FaceResolution WithPidFallbackDiag(FaceResolution r, string pidDiag, string pidMalformed)
    {
        return r with
        {
            FacePidMalformedReason = pidMalformed,
            SuppliedPidUnusable = true,
            SubstitutedForUnusablePid = r.Success,
            Diag = pidDiag + r.Diag
        };
    }

    /// <summary>
    /// Returns true only when resolution succeeded and produced a non-null face; diag is passed
    /// through in both cases.
    /// </summary>
    public static bool TryResolveFace(IModelDoc2 doc, string facePid, string selector, out IFace2 face, out string diag)
    {
        var resolution = Resolve(doc, facePid, selector);
        face = resolution.Face;
        diag = resolution.Diag;
        return resolution.Success && face != null;
    }

    /// <summary>
    /// Returns null on any failure; when resolution succeeds but no persistent reference can be
    /// read, it still returns null and extends diag to say so.
    /// </summary>
    public static string TryResolveFacePid(IModelDoc2 doc, string facePid, string selector, out string diag)
    {
        var resolution = Resolve(doc, facePid, selector);
        diag = resolution.Diag;
        if (!resolution.Success || resolution.Face == null)
            return null;

        string pid = TryGetPid(doc, resolution.Face);
        if (pid == null)
            diag = resolution.Diag + ", but could not derive a persistent reference for the face";
        return pid;
    }

    public static string TryGetPid(IModelDoc2 doc, IFace2 face)
    {
        return EntityPidReader.TryGetEntityPid(doc, face);
    }

    /// <summary>
    /// Collects the faces that lie in the primary face's plane and face the same way: normal dot at
    /// least 0.99 and plane offset within 0.1 mm. The primary is always first, and it is returned
    /// alone if its normal or plane cannot be read. A null bodyIndex searches every body.
    /// </summary>
    public static List<IFace2> CollectCoplanarCofacing(IModelDoc2 doc, IFace2 primary, int? bodyIndex)
    {
        var result = new List<IFace2> { primary };
        if (!FacePlaneHelper.TryGetOutwardNormal(primary, out double nx, out double ny, out double nz)
            || !FacePlaneHelper.TryGetFacePlane(primary, out double px, out double py, out double pz, out _, out _, out _))
        {
            return result;
        }

        // Signed offset of the primary plane along its normal, e.g. normal (0,0,1) with plane
        // point z = 0.02 gives 0.02; other faces must match it within ProjTolMeters.
        double offset = px * nx + py * ny + pz * nz;
        foreach (var (face, index) in EnumerateSolidFaces(doc))
        {
            if (ReferenceEquals(face, primary))
                continue;
            if (bodyIndex.HasValue && index != bodyIndex.Value)
                continue;

            if (FacePlaneHelper.TryGetOutwardNormal(face, out double ox, out double oy, out double oz)
                && !(ox * nx + oy * ny + oz * nz < SlabParallelDot)
                && FacePlaneHelper.TryGetFacePlane(face, out double qx, out double qy, out double qz, out _, out _, out _)
                && !(Math.Abs(qx * nx + qy * ny + qz * nz - offset) > ProjTolMeters))
            {
                result.Add(face);
            }
        }
        return result;
    }

    /// <summary>
    /// True when an ambiguous result's listed candidates all share one body, are parallel to the
    /// first within 0.99, and have centroid offsets along its normal within 0.5 mm. That describes
    /// several pieces of one plane. Only the listed candidates, capped at MaxListedCandidates, are
    /// checked.
    /// </summary>
    internal static bool IsSingleCoplanarOpening(FaceResolution r)
    {
        if (!r.Ambiguous || r.Candidates.Count < 2)
            return false;

        var first = r.Candidates[0];
        // Offset uses the box-centre centroid in mm, so the tolerance is CoplanarOffsetTolMm
        // rather than the metre-based ProjTolMeters.
        double offset = first.CentroidXmm * first.NormalX + first.CentroidYmm * first.NormalY + first.CentroidZmm * first.NormalZ;
        foreach (var c in r.Candidates)
        {
            if (c.BodyIndex != first.BodyIndex)
                return false;
            if (c.NormalX * first.NormalX + c.NormalY * first.NormalY + c.NormalZ * first.NormalZ < SlabParallelDot)
                return false;
            if (Math.Abs(c.CentroidXmm * first.NormalX + c.CentroidYmm * first.NormalY + c.CentroidZmm * first.NormalZ - offset) > CoplanarOffsetTolMm)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Lists, in NamedDirections order, each direction that at least one planar candidate faces
    /// within the 0.9 dot threshold. Each name is added once, and an empty string means no planar
    /// face aligns with any of them. An axis-aligned block yields all six names.
    /// </summary>
    internal static string DirectionsFacing(IReadOnlyList<FaceCandidate> measured)
    {
        var names = new List<string>();
        foreach (string name in NamedDirections)
        {
            if (!TryDirection(name, out double dx, out double dy, out double dz))
                continue;
            foreach (var c in measured)
            {
                if (c.IsPlanar && !(c.NormalX * dx + c.NormalY * dy + c.NormalZ * dz < NormalAlignDot))
                {
                    names.Add(name);
                    break;
                }
            }
        }
        return string.Join(", ", names);
    }

    /// <summary>
    /// Delegates parsing to AxisToken.TrySigned and zeroes the outputs on failure.
    /// </summary>
    private static bool TryDirection(string token, out double tx, out double ty, out double tz)
    {
        if (!AxisToken.TrySigned(token, out Vec3 axis))
        {
            tx = ty = tz = 0d;
            return false;
        }
        tx = axis.X;
        ty = axis.Y;
        tz = axis.Z;
        return true;
    }

    /// <summary>
    /// Flattens the faces of every body, tagging each with its index in the GetBodies2 array; that
    /// index is the BodyIndex used by every same-body test. The 0 argument requests solid bodies in
    /// the SolidWorks API.
    /// </summary>
    private static List<(IFace2 Face, int BodyIndex)> EnumerateSolidFaces(IModelDoc2 doc)
    {
        var result = new List<(IFace2, int)>();
        try
        {
            if (doc is IPartDoc part && part.GetBodies2(0, false) is object[] bodies)
            {
                for (int bodyIndex = 0; bodyIndex < bodies.Length; bodyIndex++)
                {
                    if (bodies[bodyIndex] is not IBody2 body)
                        continue;
                    if (body.GetFaces() is not object[] faces)
                        continue;
                    foreach (object item in faces)
                    {
                        if (item is IFace2 face)
                            result.Add((face, bodyIndex));
                    }
                }
            }
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// Keeps faces whose representative normal is within the 0.9 dot threshold of the axis, then
    /// narrows to planar ones if any exist. Curved faces therefore compete only when no planar face
    /// aligns. ClassifyDirectionalPick then chooses among them.
    /// </summary>
    private static FaceResolution PickDirectional(List<(IFace2 Face, int BodyIndex)> faces, double tx, double ty, double tz, string selector, string token)
    {
        var aligned = new List<FaceCandidate>();
        foreach (var (face, bodyIndex) in faces)
        {
            // Measuring against the target axis makes ProjectionMm the distance the face's box
            // centre lies out along that direction.
            if (TryMeasureOutward(face, tx, ty, tz, out var candidate, bodyIndex) && candidate != null
                && !(candidate.NormalX * tx + candidate.NormalY * ty + candidate.NormalZ * tz < NormalAlignDot))
            {
                aligned.Add(candidate);
            }
        }
        aligned = PreferPlanar(aligned);

        // When nothing aligns, every face is measured again with a zero axis only to report which
        // named directions do have planar faces.
        if (aligned.Count == 0)
        {
            var all = new List<FaceCandidate>();
            foreach (var (face, bodyIndex) in faces)
            {
                if (TryMeasureOutward(face, 0d, 0d, 0d, out var candidate, bodyIndex) && candidate != null)
                    all.Add(candidate);
            }
            string facing = DirectionsFacing(all);
            return FaceResolution.Fail("no planar face faces '" + token + "' (no outward normal within ~25° of that axis). "
                + (facing.Length > 0
                    ? "Planar faces do face: " + facing + " — use one of those, or pass a facePid."
                    : "This body has no planar face in any named direction, so it is all chamfered or curved there — pass a facePid from locate_face or get_body_topology."));
        }

        var pick = ClassifyDirectionalPick(aligned, token);
        // candidateCount is every aligned face, while the listed candidates come from the
        // classification.
        return FromWinningCandidate(pick.Best, selector, aligned.Count, pick.TiedCount, pick.Ambiguous, pick.Listed, pick.Diag);
    }

    /// <summary>
    /// Copies the winner's geometry and reports its point on the face. Only the first
    /// MaxListedCandidates of the list are kept, and FacePid is left unset on this path.
    /// </summary>
    private static FaceResolution FromWinningCandidate(FaceCandidate best, string selector, int candidateCount, int tiedCount, bool ambiguous, IReadOnlyList<FaceCandidate> candidates, string diag)
    {
        return new FaceResolution
        {
            Success = true,
            Face = best.Face,
            Selector = selector,
            NormalX = best.NormalX,
            NormalY = best.NormalY,
            NormalZ = best.NormalZ,
            CentroidXmm = best.CentroidXmm,
            CentroidYmm = best.CentroidYmm,
            CentroidZmm = best.CentroidZmm,
            ReportablePointMm = (best.PointOnFaceXmm, best.PointOnFaceYmm, best.PointOnFaceZmm),
            AreaMm2 = best.AreaMm2,
            CandidateCount = candidateCount,
            TiedCount = tiedCount,
            Ambiguous = ambiguous,
            Candidates = candidates.Take(MaxListedCandidates).ToList(),
            BodyIndex = best.BodyIndex,
            Diag = diag
        };
    }

    /// <summary>
    /// Needs a non-empty list, since Max and [0] throw on empty input. Outermost faces are those
    /// within 0.1 mm of the greatest projection, largest area first. Outcomes are checked in order:
    /// several bodies, a co-outermost tie, the main face differing from the outermost, and
    /// otherwise a unique pick.
    /// </summary>
    internal static DirectionalPick ClassifyDirectionalPick(List<FaceCandidate> aligned, string token)
    {
        double maxProj = aligned.Max(c => c.ProjectionMm);
        var outermost = aligned
            .Where(c => maxProj - c.ProjectionMm <= UnitConvert.MetersToMm(ProjTolMeters))
            .OrderByDescending(c => c.AreaMm2)
            .ToList();
        var best = outermost[0];

        // The body check comes before any area test, so aligned faces on two or more bodies are
        // always ambiguous, whatever their sizes.
        var byBody = aligned.GroupBy(c => c.BodyIndex).ToList();
        if (byBody.Count > 1)
        {
            var listed = new List<FaceCandidate> { best };
            // Each other body is represented by its outermost aligned face, larger area first on
            // equal projection, so the list holds one face per body.
            listed.AddRange(byBody
                .Where(g => g.Key != best.BodyIndex)
                .Select(g => g.OrderByDescending(c => c.ProjectionMm).ThenByDescending(c => c.AreaMm2).First()));
            return new DirectionalPick(best, true, byBody.Count, listed,
                $"'{token}' is ambiguous: {byBody.Count} separate solid bodies each have a face pointing "
                + $"'{token}', so the word names one face per body and none of them uniquely — pick by facePid "
                + "from the candidates. A multi-body part is a legitimate design (weldments, and any build that keeps pieces distinct with merge=false), so the body count is NOT the problem here; the selector is. Only treat the body count as a fault if you meant these pieces to be one solid.");
        }

        // Example: outermost faces of 800 and 500 mm² tie because 500 ≥ 400. The tie is dropped
        // when the group is on one body and its merged box covers every deeper aligned face.
        bool coOutermostTie = outermost.Count >= 2
            && outermost[1].AreaMm2 >= best.AreaMm2 * ComparableAreaRatio
            && !CoOutermostGroupSpansTheRest(outermost, aligned);
        // Largest aligned face by area at any depth, used to detect a small outermost boss
        // standing above a bigger main face.
        var largest = aligned.OrderByDescending(c => c.AreaMm2).First();
        // Example: a 100 mm² outermost face with a 2000 mm² face 5 mm deeper is ambiguous, since
        // 100 < 1000, unless the small face's box spans the large one.
        bool mainFaceDiffers = !coOutermostTie
            && !ReferenceEquals(largest, best)
            && best.AreaMm2 < largest.AreaMm2 * DominantAreaRatio
            && !SpansAcross(best, largest);

        if (coOutermostTie)
        {
            return new DirectionalPick(best, true, outermost.Count, outermost,
                $"'{token}' matched {outermost.Count} co-outermost planar faces of comparable size — ambiguous");
        }

        if (mainFaceDiffers)
        {
            return new DirectionalPick(best, true, 2, new List<FaceCandidate> { best, largest },
                $"'{token}' is ambiguous: the outermost face facing '{token}' is only {best.AreaMm2:F0} mm², "
                + $"but a {largest.AreaMm2:F0} mm² face also faces '{token}' {Math.Abs(largest.ProjectionMm - best.ProjectionMm):F1} mm further in — "
                + "'the outermost face' and 'the main face' are different faces here");
        }

        // Unique pick: TiedCount is 1, and the outermost group is still listed.
        return new DirectionalPick(best, false, 1, outermost,
            $"selected the outermost of {aligned.Count} planar face(s) facing '{token}'");
    }

    /// <summary>
    /// False when any outermost face lacks a box, when the group spans several bodies, or when no
    /// other aligned face exists. Otherwise a probe with the first normal and the union box must
    /// cover every remaining aligned face.
    /// </summary>
    private static bool CoOutermostGroupSpansTheRest(List<FaceCandidate> outermost, List<FaceCandidate> aligned)
    {
        if (outermost.Any(c => !c.BoxMm.HasValue))
            return false;
        if (outermost.Select(c => c.BodyIndex).Distinct().Count() != 1)
            return false;

        var rest = aligned.Where(c => !outermost.Contains(c)).ToList();
        if (rest.Count == 0)
            return false;

        // The probe has a null Face and is only passed to SpansAcross, which reads just its normal
        // and box.
        var probe = new FaceCandidate
        {
            Face = null!,
            NormalX = outermost[0].NormalX,
            NormalY = outermost[0].NormalY,
            NormalZ = outermost[0].NormalZ,
            BoxMm = MergeBoxes(outermost)
        };
        return rest.All(c => SpansAcross(probe, c));
    }

    /// <summary>
    /// Requires a non-empty list whose boxes all have values; the caller checks both before
    /// calling.
    /// </summary>
    private static FaceBoxMm MergeBoxes(List<FaceCandidate> faces)
    {
        FaceBoxMm merged = faces[0].BoxMm.Value;
        foreach (var face in faces.Skip(1))
        {
            FaceBoxMm box = face.BoxMm.Value;
            merged = new FaceBoxMm(
                Math.Min(merged.MinX, box.MinX), Math.Min(merged.MinY, box.MinY), Math.Min(merged.MinZ, box.MinZ),
                Math.Max(merged.MaxX, box.MaxX), Math.Max(merged.MaxY, box.MaxY), Math.Max(merged.MaxZ, box.MaxZ));
        }
        return merged;
    }

    /// <summary>
    /// Compares the two box ranges perpendicular to the outer face's dominant normal axis, e.g.
    /// normal (0,0,1) compares X and Y. A missing box on either face gives false.
    /// </summary>
    private static bool SpansAcross(FaceCandidate outer, FaceCandidate inner)
    {
        if (outer.BoxMm is not FaceBoxMm o || inner.BoxMm is not FaceBoxMm i)
            return false;

        return DominantAxis(outer) switch
        {
            0 => Covers(o.MinY, o.MaxY, i.MinY, i.MaxY) && Covers(o.MinZ, o.MaxZ, i.MinZ, i.MaxZ),
            1 => Covers(o.MinX, o.MaxX, i.MinX, i.MaxX) && Covers(o.MinZ, o.MaxZ, i.MinZ, i.MaxZ),
            _ => Covers(o.MinX, o.MaxX, i.MinX, i.MaxX) && Covers(o.MinY, o.MaxY, i.MinY, i.MaxY),
        };
    }

    /// <summary>
    /// Example with 0.5 mm slack: outer [0, 100] covers inner [-0.3, 100.4] but not [-0.6, 100].
    /// </summary>
    private static bool Covers(double outerMin, double outerMax, double innerMin, double innerMax)
    {
        return outerMin <= innerMin + SpanTolMm && outerMax >= innerMax - SpanTolMm;
    }

    /// <summary>
    /// Returns 0, 1 or 2 for X, Y or Z; on equal components X wins over Y and Y over Z.
    /// </summary>
    private static int DominantAxis(FaceCandidate c)
    {
        double ax = Math.Abs(c.NormalX);
        double ay = Math.Abs(c.NormalY);
        double az = Math.Abs(c.NormalZ);
        if (ax >= ay && ax >= az)
            return 0;
        if (!(ay >= az))
            return 2;
        return 1;
    }

    /// <summary>
    /// Fails when no representative normal can be read or when MeasureFace rejects the face.
    /// </summary>
    private static bool TryMeasureOutward(IFace2 f, double tx, double ty, double tz, out FaceCandidate candidate, int bodyIndex = 0)
    {
        candidate = null;
        if (!FacePlaneHelper.TryGetRepresentativeNormal(f, out double nx, out double ny, out double nz, out bool isPlanar))
            return false;
        candidate = MeasureFace(f, nx, ny, nz, tx, ty, tz, bodyIndex, isPlanar);
        return candidate != null;
    }

    /// <summary>
    /// Keeps faces that CurvedFaceSelector.Matches accepts for the kind, using the surface type and
    /// bore test, and that have positive area. They are ranked largest first, and every face
    /// comparable to the largest (itself included) joins the tie set. A coaxial-cylinder rule may
    /// then clear the ambiguity.
    /// </summary>
    private static FaceResolution PickCurved(List<(IFace2 Face, int BodyIndex)> faces, CurvedFaceKind kind, string selector, string token)
    {
        var matches = new List<FaceCandidate>();
        foreach (var (face, bodyIndex) in faces)
        {
            string surfaceType = SurfaceClassificationReader.TryReadSurfaceType(face);
            if (CurvedFaceSelector.Matches(kind, surfaceType, CylinderConcavity.IsBore(face))
                && TryMeasureOutward(face, 0d, 0d, 0d, out var candidate, bodyIndex)
                && candidate != null && candidate.AreaMm2 > 0d)
            {
                matches.Add(candidate);
            }
        }

        if (matches.Count == 0)
            return FaceResolution.Fail("no face on this body is " + CurvedFaceSelector.Describe(kind));

        var ordered = matches.OrderByDescending(c => c.AreaMm2).ToList();
        var best = ordered[0];
        // Unlike PickByArea, which tests only the runner-up, this counts every face comparable to
        // the largest.
        var comparable = ordered.Where(c => IsAreaPickAmbiguous(best.AreaMm2, c.AreaMm2)).ToList();
        bool ambiguous = comparable.Count > 1;
        bool coaxialTie = false;
        if (ambiguous)
        {
            var tieWinner = TryResolveCoaxialCylinderTie(kind, comparable);
            if (tieWinner != null)
            {
                best = tieWinner;
                ambiguous = false;
                coaxialTie = true;
            }
        }

        string diag;
        if (ambiguous)
        {
            diag = $"'{token}' matched {ordered.Count} face(s) that are {CurvedFaceSelector.Describe(kind)}, "
                + $"and {comparable.Count} of them are of comparable size ({string.Join(", ", comparable.Take(4).Select(DescribeCurvedCandidate))}) — ambiguous";
        }
        else if (coaxialTie)
        {
            diag = $"'{token}': the {comparable.Count} comparable faces are COAXIAL cylinders on body {best.BodyIndex}, "
                + $"so area cannot separate them — picked the {(kind == CurvedFaceKind.Bore ? "smallest" : "largest")} diameter by convention "
                + $"({DescribeCurvedCandidate(best)}; rivals {string.Join(", ", comparable.Where(c => !ReferenceEquals(c, best)).Take(3).Select(DescribeCurvedCandidate))})";
        }
        else
        {
            diag = $"'{token}' matched {ordered.Count} face(s) that are {CurvedFaceSelector.Describe(kind)}; "
                + $"picked the largest by area ({best.AreaMm2:F0} mm² on body {best.BodyIndex})";
        }

        // When ambiguous, the comparable set is listed and counted as tied; otherwise every match
        // is listed and TiedCount is 1.
        return FromWinningCandidate(best, selector, ordered.Count, ambiguous ? comparable.Count : 1, ambiguous, ambiguous ? comparable : ordered, diag);
    }

    /// <summary>
    /// Prints a cylinder as its diameter, twice the radius; a missing axial position prints as 0.
    /// </summary>
    private static string DescribeCurvedCandidate(FaceCandidate c)
    {
        if (c.CylinderRadiusMm is not double radius)
            return $"{c.AreaMm2:F0} mm² on body {c.BodyIndex}";
        return $"Ø{2d * radius:F1} mm at axial {c.AxialPositionMm.GetValueOrDefault():F1} mm on body {c.BodyIndex}";
    }

    /// <summary>
    /// Applies only to OuterCylinder and Bore with two or more tied faces, all with positive radius
    /// on one body and coaxial with the first. Bore picks the smallest radius and outer the
    /// largest; it returns null when the top two radii are within 0.05 mm. Example: bores of radius
    /// 5 and 6 mm pick the 5 mm one.
    /// </summary>
    internal static FaceCandidate TryResolveCoaxialCylinderTie(CurvedFaceKind kind, IReadOnlyList<FaceCandidate> tied)
    {
        if (tied.Count < 2)
            return null;
        if (kind is not (CurvedFaceKind.OuterCylinder or CurvedFaceKind.Bore))
            return null;

        var first = tied[0];
        foreach (var c in tied)
        {
            if (!c.CylinderRadiusMm.HasValue || c.CylinderRadiusMm.Value <= 0d)
                return null;
            if (c.BodyIndex != first.BodyIndex)
                return null;
            if (!ReferenceEquals(c, first) && !IsCoaxialWith(first, c))
                return null;
        }

        var byRadius = kind == CurvedFaceKind.Bore
            ? tied.OrderBy(c => c.CylinderRadiusMm.Value).ToList()
            : tied.OrderByDescending(c => c.CylinderRadiusMm.Value).ToList();
        if (!(Math.Abs(byRadius[0].CylinderRadiusMm.Value - byRadius[1].CylinderRadiusMm.Value) <= RadiusTieTolMm))
            return byRadius[0];
        return null;
    }

    private static bool IsCoaxialWith(FaceCandidate a, FaceCandidate b)
    {
        // Axes may point either way, so the absolute dot is compared against 0.99.
        if (Math.Abs(a.AxisX * b.AxisX + a.AxisY * b.AxisY + a.AxisZ * b.AxisZ) < SlabParallelDot)
            return false;

        double dx = b.AxisPointXmm - a.AxisPointXmm;
        double dy = b.AxisPointYmm - a.AxisPointYmm;
        double dz = b.AxisPointZmm - a.AxisPointZmm;
        // Example: axis (0,0,1) with an axis-point difference of (0.03, 0, 7) gives along = 7 and
        // a perpendicular offset of 0.03 mm, which counts as coaxial.
        double along = dx * a.AxisX + dy * a.AxisY + dz * a.AxisZ;
        double px = dx - along * a.AxisX;
        double py = dy - along * a.AxisY;
        double pz = dz - along * a.AxisZ;
        return Math.Sqrt(px * px + py * py + pz * pz) <= CoaxialAxisTolMm;
    }

    /// <summary>
    /// Returns the planar subset when it is non-empty, otherwise the input list unchanged.
    /// </summary>
    private static List<FaceCandidate> PreferPlanar(List<FaceCandidate> candidates)
    {
        var planar = candidates.Where(c => c.IsPlanar).ToList();
        return planar.Count <= 0 ? candidates : planar;
    }

    /// <summary>
    /// Measures every face with positive area, prefers planar ones and sorts by area in the
    /// requested direction. Only the runner-up is compared with the winner for ambiguity, and a
    /// slab tie may clear it.
    /// </summary>
    private static FaceResolution PickByArea(List<(IFace2 Face, int BodyIndex)> faces, bool largest, string selector, string token)
    {
        var measured = new List<FaceCandidate>();
        foreach (var (face, bodyIndex) in faces)
        {
            if (TryMeasureOutward(face, 0d, 0d, 0d, out var candidate, bodyIndex) && candidate != null && candidate.AreaMm2 > 0d)
                measured.Add(candidate);
        }

        var pool = PreferPlanar(measured);
        if (pool.Count == 0)
            return FaceResolution.Fail("no face with a measurable area was found");

        var ordered = largest
            ? pool.OrderByDescending(c => c.AreaMm2).ToList()
            : pool.OrderBy(c => c.AreaMm2).ToList();
        var best = ordered[0];
        // Example: for largest, 1000 and 480 mm² are not ambiguous; for smallest, 10 and 19 mm²
        // are, since 10 ≥ 9.5.
        bool ambiguous = ordered.Count >= 2 && IsAreaPickAmbiguous(best.AreaMm2, ordered[1].AreaMm2);
        bool slabTie = false;
        if (ambiguous)
        {
            var tieWinner = TryResolveSlabTie(best, ordered);
            if (tieWinner != null)
            {
                best = tieWinner;
                ambiguous = false;
                slabTie = true;
            }
        }

        // Recomputed against the final winner and used only when the pick is still ambiguous.
        var comparable = ordered.Where(c => IsAreaPickAmbiguous(best.AreaMm2, c.AreaMm2)).ToList();
        string diag = ambiguous
            ? $"'{token}' matched {pool.Count} planar faces with two of comparable area "
              + $"({best.AreaMm2:F0} mm² vs {ordered[1].AreaMm2:F0} mm²) — ambiguous"
            : slabTie
                ? $"'{token}': the 2 comparable planar faces are the opposite sides of one slab on body {best.BodyIndex} — both are equally outer, so picked the +Z-most-facing side by a fixed "
                  + $"axis convention (+Z, then +Y, then +X): {best.AreaMm2:F0} mm², normal "
                  + $"({best.NormalX:F2}, {best.NormalY:F2}, {best.NormalZ:F2})"
                : $"selected the {token} of {pool.Count} planar face(s) ({best.AreaMm2:F0} mm²)";

        return FromWinningCandidate(best, selector, pool.Count, ambiguous ? comparable.Count : 1, ambiguous, ambiguous ? comparable : ordered, diag);
    }

    /// <summary>
    /// Symmetric in its arguments; returns false when the larger area is not positive.
    /// </summary>
    internal static bool IsAreaPickAmbiguous(double bestAreaMm2, double runnerUpAreaMm2)
    {
        double smaller = Math.Min(bestAreaMm2, runnerUpAreaMm2);
        double larger = Math.Max(bestAreaMm2, runnerUpAreaMm2);
        return larger > 0d && smaller >= larger * ComparableAreaRatio;
    }

    /// <summary>
    /// Breaks a tie only for exactly two comparable faces (the winner included) on one body with
    /// opposite normals (dot ≤ -0.99) that face away from each other. It then prefers the larger
    /// normal Z, then Y, then X. Example: top (0,0,1) at z = 10 and bottom (0,0,-1) at z = 0 pick
    /// the top.
    /// </summary>
    internal static FaceCandidate TryResolveSlabTie(FaceCandidate best, List<FaceCandidate> ordered)
    {
        var tied = ordered.Where(c => IsAreaPickAmbiguous(best.AreaMm2, c.AreaMm2)).ToList();
        if (tied.Count != 2)
            return null;

        var first = tied[0];
        var second = tied[1];
        if (first.BodyIndex != second.BodyIndex)
            return null;
        if (first.NormalX * second.NormalX + first.NormalY * second.NormalY + first.NormalZ * second.NormalZ > -SlabParallelDot)
            return null;
        // Rejects a pair whose normals point toward each other across a gap, where the centroid
        // separation along the first normal is not positive.
        if ((first.CentroidXmm - second.CentroidXmm) * first.NormalX
            + (first.CentroidYmm - second.CentroidYmm) * first.NormalY
            + (first.CentroidZmm - second.CentroidZmm) * first.NormalZ <= 0d)
        {
            return null;
        }

        return tied
            .OrderByDescending(c => c.NormalZ)
            .ThenByDescending(c => c.NormalY)
            .ThenByDescending(c => c.NormalX)
            .First();
    }

    /// <summary>
    /// Returns null when the area cannot be read or is not positive, or when no box centre is
    /// available. The centroid is the bounding-box centre, not the area centroid. Lengths convert
    /// from metres to mm and area by 1e6, e.g. 0.0004 m² is 400 mm². Cylinder radius and axis are
    /// read only for non-planar faces; otherwise the radius is null and the axis fields are zero.
    /// </summary>
    private static FaceCandidate MeasureFace(IFace2 f, double nx, double ny, double nz, double tx, double ty, double tz, int bodyIndex = 0, bool isPlanar = true)
    {
        double area;
        try
        {
            area = f.GetArea();
        }
        catch
        {
            return null;
        }
        if (area <= 0d)
            return null;

        if (!FacePlaneHelper.TryGetFaceBoxCenter(f, out double cx, out double cy, out double cz))
            return null;

        double? radiusMm = null;
        Vec3 axis = default;
        Vec3 axisPoint = default;
        if (!isPlanar)
        {
            object surface = null;
            try
            {
                surface = f.GetSurface();
            }
            catch
            {
            }
            if (CylinderGeometry.TryRead(surface, out axis, out axisPoint, out double radius))
                radiusMm = UnitConvert.MetersToMm(radius);
        }

        // The success flag is ignored, so the reported point is whatever the helper wrote to the
        // outputs.
        FacePlaneHelper.TryGetPointOnFace(f, out double px, out double py, out double pz);

        FaceBoxMm? box = FacePlaneHelper.TryGetFaceBox(f, out var min, out var max)
            ? new FaceBoxMm(
                UnitConvert.MetersToMm(min.Item1), UnitConvert.MetersToMm(min.Item2), UnitConvert.MetersToMm(min.Item3),
                UnitConvert.MetersToMm(max.Item1), UnitConvert.MetersToMm(max.Item2), UnitConvert.MetersToMm(max.Item3))
            : null;

        return new FaceCandidate
        {
            BoxMm = box,
            Face = f,
            BodyIndex = bodyIndex,
            IsPlanar = isPlanar,
            NormalX = nx,
            NormalY = ny,
            NormalZ = nz,
            CentroidXmm = UnitConvert.MetersToMm(cx),
            CentroidYmm = UnitConvert.MetersToMm(cy),
            CentroidZmm = UnitConvert.MetersToMm(cz),
            PointOnFaceXmm = UnitConvert.MetersToMm(px),
            PointOnFaceYmm = UnitConvert.MetersToMm(py),
            PointOnFaceZmm = UnitConvert.MetersToMm(pz),
            AreaMm2 = area * 1e6,
            ProjectionMm = UnitConvert.MetersToMm(cx * tx + cy * ty + cz * tz),
            CylinderRadiusMm = radiusMm,
            AxisX = axis.X,
            AxisY = axis.Y,
            AxisZ = axis.Z,
            AxisPointXmm = UnitConvert.MetersToMm(axisPoint.X),
            AxisPointYmm = UnitConvert.MetersToMm(axisPoint.Y),
            AxisPointZmm = UnitConvert.MetersToMm(axisPoint.Z)
        };
    }

    /// <summary>
    /// Measures a pid-resolved face, recording for each of normal, centroid and area whether it was
    /// read. An area read that throws leaves 0 and AreaMeasured false. ReportablePointMm is set
    /// only when a point on the face was read.
    /// </summary>
    private static FaceResolution BuildSingle(IFace2 face, string selector, string facePid, int candidateCount, string diag)
    {
        bool normalMeasured = FacePlaneHelper.TryGetOutwardNormal(face, out double nx, out double ny, out double nz);
        bool centroidMeasured = FacePlaneHelper.TryGetFaceBoxCenter(face, out double cx, out double cy, out double cz);
        bool pointMeasured = FacePlaneHelper.TryGetPointOnFace(face, out double px, out double py, out double pz);

        double area = 0d;
        try
        {
            area = face.GetArea();
        }
        catch
        {
        }
        bool areaMeasured = area > 0d;

        var resolution = new FaceResolution
        {
            Success = true,
            Face = face,
            Selector = selector,
            FacePid = facePid,
            NormalX = nx,
            NormalY = ny,
            NormalZ = nz,
            NormalMeasured = normalMeasured,
            CentroidXmm = UnitConvert.MetersToMm(cx),
            CentroidYmm = UnitConvert.MetersToMm(cy),
            CentroidZmm = UnitConvert.MetersToMm(cz),
            CentroidMeasured = centroidMeasured,
            AreaMm2 = area * 1e6,
            AreaMeasured = areaMeasured,
            CandidateCount = candidateCount,
            TiedCount = 1,
            Ambiguous = false,
            Diag = diag
        };

        if (!pointMeasured)
            return resolution;

        return resolution with
        {
            ReportablePointMm = (UnitConvert.MetersToMm(px), UnitConvert.MetersToMm(py), UnitConvert.MetersToMm(pz))
        };
    }

    /// <summary>
    /// Result of ClassifyDirectionalPick: the winner, whether the word is ambiguous, the tied
    /// count, the candidates to list and the diagnostic.
    /// </summary>
    internal sealed record DirectionalPick(FaceCandidate Best, bool Ambiguous, int TiedCount, IReadOnlyList<FaceCandidate> Listed, string Diag);
}
